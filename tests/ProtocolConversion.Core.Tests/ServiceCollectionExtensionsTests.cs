/*
 * Checks that registering twice leaves one IProtocolConversionManager descriptor, resolved as
 * ProtocolConversionManager.
 */
namespace ProtocolConversion.Core.Tests;

using Microsoft.Extensions.DependencyInjection;

using ProtocolConversion.Core.Instances;

public sealed class ServiceCollectionExtensionsTests
{
    [Fact]
    public async Task AddProtocolConversion_registers_one_manager_however_often_called()
    {
        // The second call is the case under test: a duplicate descriptor would fail Assert.Single.
        var services = new ServiceCollection().AddProtocolConversion().AddProtocolConversion();

        Assert.Single(services, d => d.ServiceType == typeof(IProtocolConversionManager));
        await using var provider = services.BuildServiceProvider();
        Assert.IsType<ProtocolConversionManager>(provider.GetRequiredService<IProtocolConversionManager>());
    }
}
