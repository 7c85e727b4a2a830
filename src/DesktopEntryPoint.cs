using Velopack;

namespace Jalronor.Sdk.Desktop.Velopack;

/// <summary>
/// Entry point del app de escritorio cuando se actualiza con Velopack: corre los hooks de Velopack.
/// </summary>
public static class DesktopEntryPoint
{
    /// <summary>
    /// Runs Velopack's install and update hooks; Velopack expects this as early as possible in
    /// startup, before other application work.
    /// </summary>
    public static void RunVelopackHooks()
    {
        VelopackApp.Build().Run();
    }
}
