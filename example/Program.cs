using Jalronor.Sdk.Desktop.DependencyInjection;
using Jalronor.Sdk.Desktop.Updates;
using Jalronor.Sdk.Desktop.Velopack;
using Jalronor.Sdk.Desktop.Velopack.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// The start of a desktop app: Velopack's hooks go first (an install or update hook exits here).
DesktopEntryPoint.RunVelopackHooks();

// Arguments: the feed, then the person's channel (stable or beta).
var options = new DesktopUpdatesOptions { Feed = args.FirstOrDefault() };
var channel = args.ElementAtOrDefault(1) == "beta" ? DesktopUpdateChannel.Beta : DesktopUpdateChannel.Stable;

var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning))
    .AddHttpClient()
    .AddSingleton(Options.Create(options))
    .AddSingleton<IDesktopUpdateChannelSource>(new ChannelSource(channel));
new DesktopUpdatesBuilder(services, options).UsingVelopack();

using var provider = services.BuildServiceProvider();
if (provider.GetService<IDesktopUpdates>() is not { } updates)
{
    Console.WriteLine("Updates are off: no feed was given.");
    return;
}

var update = await updates.CheckAsync(CancellationToken.None);
if (update is null)
{
    Console.WriteLine("No update is offered.");
    return;
}

Console.WriteLine($"Update {update.Version} is offered ({(update.Mandatory ? "mandatory" : "optional")}).");
Console.WriteLine(update.Notes ?? "(no notes)");
if (Ask("Download it?"))
    await updates.ApplyAsync(update, new ConsoleProgress(), _ => Task.FromResult(Ask("Restart now?")), CancellationToken.None);

static bool Ask(string question)
{
    Console.Write($"{question} [y/N] ");
    return Console.ReadLine()?.Trim() is "y" or "Y";
}

/// <summary>
/// The person's channel, as the app knows it.
/// </summary>
sealed class ChannelSource(DesktopUpdateChannel channel) : IDesktopUpdateChannelSource
{
    public Task<DesktopUpdateChannel> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(channel);
}

/// <summary>
/// Prints each percentage as it comes.
/// </summary>
sealed class ConsoleProgress : IProgress<int>
{
    public void Report(int value) => Console.WriteLine($"{value}%");
}
