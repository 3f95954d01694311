/*
 * One published release found by the update check. Version is shown to the user as "v" + Version,
 * MinimumVersion is set only when the release makes updating required, and HtmlUrl is the release
 * page opened from the settings. The type is saved as JSON while an update is required.
 */

namespace RalnoTix.Windows.Models;

public sealed class UpdateReleaseInfo
{
    public string Version { get; set; } = string.Empty;
    public string? MinimumVersion { get; set; }
    public string? HtmlUrl { get; set; }
}
