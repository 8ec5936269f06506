/*
 * Seven image database version states; an unset value reads NotInstalled, the first member.
 */
namespace WPFPasterEditor.Core
{
    public enum ImageDatabaseVersionState
    {
        NotInstalled,
        UnknownLocal,
        UpToDate,
        UpdateAvailable,
        Updating,
        LocalAhead,
        RemoteUnavailable
    }
}
