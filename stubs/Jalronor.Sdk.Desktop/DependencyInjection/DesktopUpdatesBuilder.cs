// Stands in for the SDK package Jalronor.Sdk.Desktop, which no registry serves.
using Jalronor.Sdk.Desktop.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Desktop.DependencyInjection;

/// <summary>
/// Composición de las actualizaciones del app de escritorio sobre sus servicios.
/// </summary>
public sealed class DesktopUpdatesBuilder(IServiceCollection services, DesktopUpdatesOptions options)
{
    public IServiceCollection Services { get; } = services;
    public DesktopUpdatesOptions Options { get; } = options;
}
