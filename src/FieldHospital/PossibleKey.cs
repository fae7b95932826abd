/*
 * Plain value holder grouping two strings with an integer value and a weight.
 */
namespace FieldHospital
{
    internal struct PossibleKey
    {
        public string key;
        public int value;
        public int weight;
        public string possibleKey;
    }
}
