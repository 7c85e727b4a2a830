// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Notas de una versión.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// The notes of <paramref name="markdown"/>; null when it holds none.
    /// </summary>
    public static string? Of(string? markdown)
        => string.IsNullOrWhiteSpace(markdown) ? null : markdown.Trim();
}
