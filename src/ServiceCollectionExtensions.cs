/*
 * Registers the protocol conversion manager as a singleton and returns the same collection for
 * chaining; an existing registration of the interface is kept rather than replaced.
 */
namespace ProtocolConversion.Core;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using ProtocolConversion.Core.Instances;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddProtocolConversion(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IProtocolConversionManager, ProtocolConversionManager>();
        return services;
    }
}
