/*
 * Checks the startup wiring of Velopack. One test runs the hooks and expects a current Velopack
 * locator to be set; the other registers NoUpdates first, applies UsingVelopack, and resolves
 * IDesktopUpdates to see whether it was replaced. A real feed yields VelopackDesktopUpdates, while
 * a whitespace feed counts as none and NoUpdates stays.
 */
using Jalronor.Sdk.Desktop.DependencyInjection;
using Jalronor.Sdk.Desktop.Updates;
using Jalronor.Sdk.Desktop.Velopack.DependencyInjection;
using Jalronor.Sdk.Desktop.Velopack.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Velopack.Locators;

namespace Jalronor.Sdk.Desktop.Velopack.Tests;

public class StartupTests
{
    [Fact]
    public void RunVelopackHooksSetsVelopackUp()
    {
        DesktopEntryPoint.RunVelopackHooks();

        Assert.True(VelopackLocator.IsCurrentSet);
    }

    [Theory]
    [InlineData("http://localhost/feed", typeof(VelopackDesktopUpdates))]
    [InlineData(" ", typeof(NoUpdates))]
    public void UsingVelopackReplacesTheUpdatesOnlyWithAFeed(string feed, Type expected)
    {
        var options = new DesktopUpdatesOptions { Feed = feed };
        var services = new ServiceCollection()
            .AddLogging()
            .AddHttpClient()
            .AddSingleton(Options.Create(options))
            .AddSingleton<IDesktopUpdateChannelSource>(new Channel(DesktopUpdateChannel.Stable))
            .AddSingleton<IDesktopUpdates, NoUpdates>();

        new DesktopUpdatesBuilder(services, options).UsingVelopack();

        Assert.IsType(expected, services.BuildServiceProvider().GetRequiredService<IDesktopUpdates>());
    }
}

/// <summary>
/// Gives the same channel on every read.
/// </summary>
internal sealed class Channel(DesktopUpdateChannel channel) : IDesktopUpdateChannelSource
{
    public Task<DesktopUpdateChannel> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(channel);
}

/// <summary>
/// The app's own registration, before Velopack's.
/// </summary>
internal sealed class NoUpdates : IDesktopUpdates
{
    /// <summary>
    /// Never offers an update, so ApplyAsync is never reached with one.
    /// </summary>
    public Task<DesktopUpdate?> CheckAsync(CancellationToken cancellationToken) => Task.FromResult<DesktopUpdate?>(null);

    public Task ApplyAsync(DesktopUpdate update, IProgress<int> progress, Func<CancellationToken, Task<bool>> mayRestart, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
