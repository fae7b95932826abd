using System;

namespace Base
{
    // Marks a serialized string as a key of a GameData sheet (the editor offered the sheet's keys).
    [AttributeUsage(AttributeTargets.Field)]
    public class GameDataSheetKeyAttribute : Attribute
    {
        public GameDataSheetKeyAttribute(string sheet, params string[] filter)
        {
        }
    }
}
