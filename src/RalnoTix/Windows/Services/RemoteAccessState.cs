namespace RalnoTix.Windows.Services;

/// <summary>
/// The user-visible truth about Remote Access.
/// </summary>
public sealed record RemoteAccessState(
    bool Connected,
    string Device,
    string Target,
    bool AllowsControl,
    bool Privacy,
    bool Paused);
