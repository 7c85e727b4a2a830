/*
 * Tests VelopackDesktopUpdates against a FeedServer. The constructor publishes one 2.0.0 release
 * as a small zip with matching hashes, plus a policy that makes it mandatory; Updates builds an
 * instance for an app installed at 1.0.0 whose downloads go to a temporary directory and whose
 * restarts are only recorded in _restarted. Each test gets its own server, directory and list, and
 * Dispose removes them. The tests cover the channel's releases file, download and restart, a
 * redirected gzip feed, an unreachable feed and refused updates.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Jalronor.Sdk.Desktop.Updates;
using Jalronor.Sdk.Desktop.Velopack.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Locators;

namespace Jalronor.Sdk.Desktop.Velopack.Tests;

public sealed class VelopackDesktopUpdatesTests : IDisposable
{
    /// <summary>
    /// The package and the stable releases file are served under "/macos/".
    /// </summary>
    private const string PackageName = "App-2.0.0-osx-full.nupkg";

    private readonly FeedServer _server = new();
    private readonly string _packages = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Each restart appends its asset here instead of restarting the process.
    /// </summary>
    private readonly List<VelopackAsset> _restarted = [];

    /// <summary>
    /// Serves 2.0.0 on the stable channel, as a small zip with a .nuspec entry, and a policy
    /// whose minimum version the running tests are below.
    /// </summary>
    public VelopackDesktopUpdatesTests()
    {
        using var package = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable after the zip is disposed, and disposing the
        // zip first writes its directory so ToArray holds a complete archive.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        using (var nuspec = new StreamWriter(zip.CreateEntry("App.nuspec").Open()))
            nuspec.Write("<package><metadata><id>App</id><version>2.0.0</version></metadata></package>");
        var bytes = package.ToArray();

        _server.Files["/macos/" + PackageName] = bytes;
        // SHA1, SHA256 and Size come from the same bytes that are served, so the downloaded
        // package matches its asset entry.
        _server.Files["/macos/releases.osx.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Assets = new[]
            {
                new
                {
                    PackageId = "App", Version = "2.0.0", Type = "Full", FileName = PackageName,
                    SHA1 = Convert.ToHexString(SHA1.HashData(bytes)),
                    SHA256 = Convert.ToHexString(SHA256.HashData(bytes)),
                    Size = bytes.Length, NotesMarkdown = "Notas de 2.0.0"
                }
            }
        });
        // 999.0 is above the version of the running entry assembly, so the policy makes the
        // offered update mandatory.
        _server.Files["/policy.json"] = """{"minimumVersion": "999.0"}"""u8.ToArray();
    }

    [Theory]
    [InlineData(DesktopUpdateChannel.Stable, "releases.osx.json")]
    [InlineData(DesktopUpdateChannel.Beta, "releases.beta.json")]
    public async Task CheckFindsTheNewerReleaseOfTheChannel(DesktopUpdateChannel channel, string releases)
    {
        // Moves the releases file to the name the channel reads: unchanged for Stable,
        // "releases.beta.json" for Beta.
        _server.Files.Remove("/macos/releases.osx.json", out var feed);
        _server.Files["/macos/" + releases] = feed!;

        var update = await Updates(_server.Address, channel).CheckAsync(default);

        // Comparing one tuple checks version, mode, notes and mandatory together, and fails with
        // all four shown.
        Assert.Equal(("2.0.0", DesktopUpdateMode.InPlace, "Notas de 2.0.0", true), (update?.Version, update?.Mode, update?.Notes, update?.Mandatory));
    }

    [Fact]
    public async Task ApplyDownloadsTheCheckedUpdateAndRestartsOnlyOnYes()
    {
        var updates = Updates(_server.Address);
        var update = (await updates.CheckAsync(default))!;
        var percents = new Percents();

        // Declining the restart must still leave the package in the packages directory and a
        // report of 100 percent.
        await updates.ApplyAsync(update, percents, _ => Task.FromResult(false), default);

        Assert.True(File.Exists(Path.Combine(_packages, PackageName)));
        Assert.Contains(100, percents);
        Assert.Empty(_restarted);

        // The same checked update applied again with a yes restarts once, with the downloaded
        // package's asset.
        await updates.ApplyAsync(update, percents, _ => Task.FromResult(true), default);

        Assert.Equal(PackageName, Assert.Single(_restarted).FileName);
    }

    [Fact]
    public async Task CheckReadsAFeedBehindARedirectServedCompressed()
    {
        _server.Gzip = true;

        // The feed sits under "/moved/", so every read follows a redirect and gets a gzip body.
        Assert.NotNull(await Updates(new Uri(_server.Address, "moved/")).CheckAsync(default));
    }

    [Fact]
    public async Task CheckGivesNullWhenTheFeedIsUnreachable()
        => Assert.Null(await Updates(new Uri($"http://127.0.0.1:{FeedServer.FreePort()}/")).CheckAsync(default));

    [Fact]
    public async Task ApplyRefusesAnotherModeAndAVersionTheFeedDoesNotOffer()
    {
        var updates = Updates(_server.Address);

        // A Manual update for the offered version and an InPlace 3.0.0 absent from the feed must
        // both throw, and neither may restart.
        foreach (var update in new[] { new DesktopUpdate { Version = "2.0.0", Mode = DesktopUpdateMode.Manual }, new DesktopUpdate { Version = "3.0.0" } })
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => updates.ApplyAsync(update, new Percents(), _ => Task.FromResult(true), default));

        Assert.Empty(_restarted);
    }

    /// <summary>
    /// The updates of an app installed through Velopack at 1.0.0, whose restart is only recorded.
    /// </summary>
    private VelopackDesktopUpdates Updates(Uri feed, DesktopUpdateChannel channel = DesktopUpdateChannel.Stable)
        => new(
            new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            Options.Create(new DesktopUpdatesOptions { Feed = feed.ToString() }),
            NullLogger<VelopackDesktopUpdates>.Instance,
            new Channel(channel),
            null,
            (_, asset) => _restarted.Add(asset),
            new TestVelopackLocator("App", "1.0.0", _packages, null));

    public void Dispose()
    {
        _server.Dispose();
        // Removes the temporary packages directory with whatever was downloaded into it.
        Directory.Delete(_packages, recursive: true);
    }

    /// <summary>
    /// Records every reported percentage in order, so a test can look for 100.
    /// </summary>
    private sealed class Percents : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }
}
