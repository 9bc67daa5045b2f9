/*
 * Holds the preferences schema version as a string constant; MVP is "1".
 */
namespace VELLAREN.Core.Preferences
{
    public static class PreferencesSchemaVersion
    {
        public const string MVP = "1";
    }
}
