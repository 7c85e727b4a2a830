/*
 * Checks a Velopack feed for a newer release on the channel the app is set to, then downloads it
 * and restarts into it. CheckAsync reads the channel, gets an update manager for it from
 * ManagerOf, asks that manager for a release and remembers the manager and the release together.
 * ApplyAsync finds that remembered pair by version. If the pair is missing it first runs
 * CheckAsync itself, then downloads the release and restarts only if the caller agrees. The cached
 * manager and the found release are shared state, and every read and write of them happens under
 * one lock.
 */
using Jalronor.Sdk.Desktop.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Jalronor.Sdk.Desktop.Velopack.Updates;

/// <summary>
/// Updates of a desktop app updated through Velopack, reading the releases off a static
/// HTTP feed (<see cref="DesktopUpdatesOptions.Feed"/>).
/// </summary>
public sealed class VelopackDesktopUpdates : IDesktopUpdates
{
    public const string WindowsFeedPath = "windows/";
    public const string MacFeedPath = "macos/";

    public const string WindowsStableChannel = "win";
    public const string MacStableChannel = "osx";

    public const string BetaChannel = "beta";

    /// <summary>
    /// On Windows this is "windows/". On any other system, including macOS, it is "macos/".
    /// </summary>
    public static string FeedPath => OperatingSystem.IsWindows() ? WindowsFeedPath : MacFeedPath;
    public static string StableChannel => OperatingSystem.IsWindows() ? WindowsStableChannel : MacStableChannel;
    

    /// <summary>
    /// The Beta channel maps to "beta". Any other channel maps to the stable channel name for the
    /// current OS. Downgrades are always refused.
    /// </summary>
    internal static UpdateOptions OptionsOf(DesktopUpdateChannel channel)
        => new()
        {
            ExplicitChannel = channel == DesktopUpdateChannel.Beta ? BetaChannel : StableChannel,
            AllowVersionDowngrade = false
        };

    private readonly Uri _feed;

    /// <summary>
    /// Manager for the updates: composed from the feed of the options unless replaced (so the
    /// checking and the applying of an update can be used without a static feed).
    /// </summary>
    private readonly Func<UpdateOptions, UpdateManager> _create;

    /// <summary>
    /// Sets the update in motion once it is downloaded: restarting the app unless replaced.
    /// </summary>
    private readonly Action<UpdateManager, VelopackAsset> _restart;

    /// <summary>
    /// Channel at which updates are being or to be offered. 
    /// </summary>
    private readonly IDesktopUpdateChannelSource _channel;
    private readonly ILogger<VelopackDesktopUpdates> _logger;
    private readonly DesktopUpdatePolicy _policy;

    /// <summary>
    /// Guards both _current and _found, which CheckAsync, ApplyAsync and their helpers may touch
    /// concurrently.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Lazy instance of <see cref="UpdateManager"/>
    /// </summary>
    private (DesktopUpdateChannel Channel, UpdateManager Manager)? _current;

    /// <summary>
    /// The last release a check found, paired with the manager that found it. A check that finds
    /// nothing resets it to null, so an older release cannot be applied later.
    /// </summary>
    private (UpdateManager Manager, UpdateInfo Update)? _found;

    /// <inheritdoc/>
    public VelopackDesktopUpdates(
        IHttpClientFactory clients,
        IOptions<DesktopUpdatesOptions> options,
        ILogger<VelopackDesktopUpdates> logger,
        IDesktopUpdateChannelSource channel) : this(clients, options, logger, channel, null, null)
    { }

    /// <summary>
    /// The locator is only used by the default manager factory. Passing a custom create ignores it.
    /// </summary>
    internal VelopackDesktopUpdates(
        IHttpClientFactory clients,
        IOptions<DesktopUpdatesOptions> options,
        ILogger<VelopackDesktopUpdates> logger,
        IDesktopUpdateChannelSource channel,
        Func<UpdateOptions, UpdateManager>? create,
        Action<UpdateManager, VelopackAsset>? restart = null,
        IVelopackLocator? locator = null)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(channel);

        var address = options.Value.FeedAddress()
            ?? throw new InvalidOperationException("The updates of Velopack were composed without a DesktopUpdates:Feed to read the releases from.");

        // Uri resolution decides the feed path. A base path "/updates/" gives "/updates/windows/",
        // while "/updates" without the trailing slash gives "/windows/".
        _feed = new Uri(address, FeedPath);
        // The default factory reads _feed, so _feed must be assigned before this runs.
        _create = create ?? (updateOptions
            => new UpdateManager(
                new SimpleWebSource(_feed, new VelopackFeedDownloader()),
                updateOptions,
                locator));

        _restart = restart ?? ((updates, release) => updates.ApplyUpdatesAndRestart(release));
        _channel = channel;
        _logger = logger;
        _policy = new DesktopUpdatePolicy(clients, options.Value, logger);
    }

    /// <inheritdoc/>
    public async Task<DesktopUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var channel = await _channel.ReadAsync(cancellationToken);
        var manager = ManagerOf(channel);

        // An app Velopack did not install gets no update, and the feed is never read.
        if (!manager.IsInstalled)
            return null;

        UpdateInfo? found;
        try
        {
            // Velopack pierde la cancelacion al leer el feed, asi que el api de check se abandona aparte.
            found = await manager.CheckForUpdatesAsync()
                .WaitAsync(cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(error, "The feed of Velopack at {Feed} could not be read, so the desktop app is not offered an update.", _feed);
            return null;
        }

        // The cache is written before Mandatory is computed, so ApplyAsync can use the release
        // even if the policy call fails.
        using (_gate.EnterScope())
            _found = found is null
                ? null
                : (manager, found);

        if (found is null)
            return null;

        return new DesktopUpdate
        {
            Version = found.TargetFullRelease.Version.ToString(),
            Mode = DesktopUpdateMode.InPlace,
            Notes = ReleaseNotes.Of(found.TargetFullRelease.NotesMarkdown),
            Mandatory = await _policy.RequiresUpdateAsync(cancellationToken)
        };
    }

    /// <inheritdoc/>
    public async Task ApplyAsync(
        DesktopUpdate update,
        IProgress<int> progress,
        Func<CancellationToken, Task<bool>> mayRestart,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(mayRestart);

        if (update.Mode != DesktopUpdateMode.InPlace)
            throw new InvalidOperationException(
                $"The update {update.Version} is of {update.Mode}, which the person installs from its {nameof(DesktopUpdate.PackageUri)}: Velopack only applies an update of {DesktopUpdateMode.InPlace}.");

        // Both outcomes throw here: an uninstalled app, and a feed that now offers a different
        // version.
        var found = await FoundAsync(update, cancellationToken)
            ?? throw new InvalidOperationException($"Velopack has no update {update.Version} to apply: the app was not installed by it, or the feed no longer offers that version.");

        var (manager, info) = found;
        // The progress callback uses the null-conditional operator, so a null progress is
        // tolerated.
        await manager.DownloadUpdatesAsync(info, percent => progress?.Report(percent), cancellationToken);

        // When the caller declines, the release stays downloaded but is not applied.
        if (!await mayRestart(cancellationToken))
            return;

        _restart(manager, info.TargetFullRelease);
    }

    private UpdateManager ManagerOf(DesktopUpdateChannel channel)
    {
        using var _ = _gate.EnterScope();

        // The manager is rebuilt whenever the channel differs from the cached one. Going Stable to
        // Beta to Stable creates three managers.
        if (_current is not (var current, var manager) || current != channel)
        {
            manager = _create(OptionsOf(channel));
            _current = (channel, manager);
        }

        return manager;
    }

    private async Task<(UpdateManager Manager, UpdateInfo Update)?> FoundAsync(DesktopUpdate update, CancellationToken cancellationToken)
    {
        // A cached release is used first. Without one, a fresh check runs on the current channel
        // and the cache is matched again.
        if (FoundOf(update) is { } found)
            return found;

        // Sin la comprobacion previa no hay nada que aplicar.
        await CheckAsync(cancellationToken);

        return FoundOf(update);
    }

    private (UpdateManager Manager, UpdateInfo Update)? FoundOf(DesktopUpdate update)
    {
        using var _ = _gate.EnterScope();

        // The match compares versions as strings. With a cached 1.3.0, a request for 1.2.0 gets
        // null.
        return _found is { } found && found.Update.TargetFullRelease.Version.ToString() == update.Version
            ? found
            : null;
    }
}
