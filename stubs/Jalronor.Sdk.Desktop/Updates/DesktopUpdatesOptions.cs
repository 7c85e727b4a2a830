// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Settings of the desktop app's updates (section DesktopUpdates).
/// </summary>
public sealed class DesktopUpdatesOptions
{
    /// <summary>
    /// Address of the static feed of the updates (DesktopUpdates:Feed); updates are off without one.
    /// </summary>
    public string? Feed { get; set; }

    /// <summary>
    /// The feed as an absolute address ending in '/', so relative paths are read below it; null
    /// when no feed is set.
    /// </summary>
    public Uri? FeedAddress()
        => string.IsNullOrWhiteSpace(Feed)
            ? null
            : new Uri(Feed.Trim().TrimEnd('/') + "/", UriKind.Absolute);
}
