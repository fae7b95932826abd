/*
 * Four marker kinds, with implicit values 0 (Location) through 3 (Looting).
 */
namespace FieldHospital
{
    public enum MarkerType
    {
        Location,   
        Mission,    
        Depot,      
        Looting,    
    }
}
