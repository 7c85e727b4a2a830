// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Canal de actualizaciones que la persona eligió; lo provee el app.
/// </summary>
public interface IDesktopUpdateChannelSource
{
    Task<DesktopUpdateChannel> ReadAsync(CancellationToken cancellationToken);
}

public enum DesktopUpdateChannel
{
    Stable,
    Beta
}
