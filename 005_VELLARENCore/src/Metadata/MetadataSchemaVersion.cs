/*
 * String tag of the metadata schema version; MVP, "1", is the only one defined.
 */
namespace VELLAREN.Core.Metadata
{
    public static class MetadataSchemaVersion
    {
        public const string MVP = "1";
    }
}
