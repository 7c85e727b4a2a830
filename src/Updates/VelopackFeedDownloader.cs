using System.Net;
using Velopack.Sources;

namespace Jalronor.Sdk.Desktop.Velopack.Updates;

/// <summary>
/// Descargador del feed de Velopack que sigue los redireccionados y descomprime las respuestas
/// en GZip o Deflate.
/// </summary>
internal sealed class VelopackFeedDownloader : HttpClientFileDownloader
{
    /// <summary>
    /// Separate from the override so the handler's settings can be used on their own.
    /// </summary>
    internal static HttpClientHandler CreateHandler()
        => new()
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

    /// <summary>
    /// Velopack calls this to build its HTTP client, so the feed's redirects and compressed
    /// responses are handled here.
    /// </summary>
    protected override HttpClientHandler CreateHttpClientHandler()
        => CreateHandler();
}
