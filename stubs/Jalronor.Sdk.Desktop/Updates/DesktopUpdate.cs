// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Una actualización ofrecida al app de escritorio.
/// </summary>
public sealed class DesktopUpdate
{
    public required string Version { get; init; }
    public DesktopUpdateMode Mode { get; init; }
    public string? Notes { get; init; }
    public bool Mandatory { get; init; }

    /// <summary>
    /// Package that the person installs, for an update of <see cref="DesktopUpdateMode.Manual"/>.
    /// </summary>
    public Uri? PackageUri { get; init; }
}

/// <summary>
/// How an update reaches the app.
/// </summary>
public enum DesktopUpdateMode
{
    /// <summary>The app downloads and applies it itself.</summary>
    InPlace,

    /// <summary>The person installs it from its <see cref="DesktopUpdate.PackageUri"/>.</summary>
    Manual
}
