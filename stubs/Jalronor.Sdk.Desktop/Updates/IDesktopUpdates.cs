// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Updates of the desktop app: checks for a newer version and applies it.
/// </summary>
public interface IDesktopUpdates
{
    /// <summary>
    /// The update offered to the app, or null when there is none.
    /// </summary>
    Task<DesktopUpdate?> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Downloads and applies <paramref name="update"/>, restarting the app when
    /// <paramref name="mayRestart"/> answers true.
    /// </summary>
    Task ApplyAsync(
        DesktopUpdate update,
        IProgress<int> progress,
        Func<CancellationToken, Task<bool>> mayRestart,
        CancellationToken cancellationToken);
}
