// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Policy of the updates, read from policy.json at the feed, such as {"minimumVersion": "1.2.0"}.
/// </summary>
public sealed class DesktopUpdatePolicy(IHttpClientFactory clients, DesktopUpdatesOptions options, ILogger logger)
{
    private sealed record Policy(string MinimumVersion);

    /// <summary>
    /// Whether the running app is below the policy's minimum version, so the update is mandatory;
    /// false when the policy is missing or can't be read.
    /// </summary>
    public async Task<bool> RequiresUpdateAsync(CancellationToken cancellationToken)
    {
        if (options.FeedAddress() is not { } feed)
            return false;

        var address = new Uri(feed, "policy.json");
        try
        {
            var policy = await clients.CreateClient().GetFromJsonAsync<Policy>(address, cancellationToken);
            var running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            return running < Version.Parse(policy!.MinimumVersion);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(error, "The policy of the updates at {Policy} could not be read, so the update is not mandatory.", address);
            return false;
        }
    }
}
