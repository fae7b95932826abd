/*
 * Read-only contract for worker task targets: the room involved and an integer owner.
 */
namespace FieldHospital
{
    public interface IWorkerTaskTarget
    {
        public BuildingRoom TargetRoom 
        {
            get; 
        }
        public int Owner 
        {
            get; 
        }
    }
}
