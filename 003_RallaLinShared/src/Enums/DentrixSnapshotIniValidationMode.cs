/*
 * How DSF.ini is checked after a snapshot: the request's own section only, or the newest Date/Time
 * across any section.
 */
namespace RallaLin.Shared.Enums
{
    public enum DentrixSnapshotIniValidationMode
    {
        SpecificSection,
        LatestAnySection
    }
}
