using Jalronor.Sdk.Desktop.DependencyInjection;
using Jalronor.Sdk.Desktop.Updates;
using Jalronor.Sdk.Desktop.Velopack.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Jalronor.Sdk.Desktop.Velopack.DependencyInjection;

/// <summary>
/// Activación de la implementación de Velopack de las actualizaciones del app de escritorio.
/// </summary>
public static class DesktopUpdatesBuilderExtensions
{
    /// <summary>
    /// Actualiza el app de escritorio con Velopack, leyendo los updates de su feed
    /// estático <see cref="VelopackDesktopUpdates.FeedPath"/> a través de
    /// <see cref="DesktopUpdatesOptions.Feed"/>; sin un feed en su <see cref="DesktopUpdatesOptions"/>,
    /// no lo sobreescribe.
    /// </summary>
    public static DesktopUpdatesBuilder UsingVelopack(this DesktopUpdatesBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Without a feed the existing IDesktopUpdates registration stays, since the constructor
        // would throw without one.
        if (builder.Options.FeedAddress() is not null)
            builder.Services.Replace(ServiceDescriptor.Singleton<IDesktopUpdates, VelopackDesktopUpdates>());

        return builder;
    }
}
