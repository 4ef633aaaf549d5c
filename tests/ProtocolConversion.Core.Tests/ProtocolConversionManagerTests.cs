/*
 * Checks the manager: names are unique ignoring case, and destroying an instance disposes and
 * forgets it. StartAll and StopAll move every instance, and a disposed manager refuses to create
 * new ones.
 */
namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Core.Instances;

public sealed class ProtocolConversionManagerTests
{
    [Fact]
    public async Task Create_get_and_destroy_an_instance_by_name_ignoring_case()
    {
        await using var manager = new ProtocolConversionManager();
        // An empty configure action still yields an instance, which stays Created until it is
        // started.
        var instance = await manager.CreateAsync("Line1", _ => { });

        Assert.Equal(ConversionInstanceStatus.Created, instance.Status);
        Assert.Same(instance, manager.GetInstance("line1"));
        // A second name that differs only in case is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateAsync("LINE1", _ => { }));

        await manager.DestroyAsync("line1");
        Assert.Equal(ConversionInstanceStatus.Disposed, instance.Status);
        Assert.Null(manager.GetInstance("Line1"));
        // A destroyed instance stays Disposed, so starting it throws instead of restarting it.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => instance.StartAsync());
    }

    [Fact]
    public async Task StartAll_and_StopAll_move_every_instance()
    {
        await using var manager = new ProtocolConversionManager();
        await manager.CreateAsync("line1", _ => { });
        await manager.CreateAsync("line2", _ => { });

        // Instances with no adapters or routes still reach Running.
        await manager.StartAllAsync();
        Assert.All(manager.Instances, i => Assert.Equal(ConversionInstanceStatus.Running, i.Status));

        await manager.StopAllAsync();
        Assert.All(manager.Instances, i => Assert.Equal(ConversionInstanceStatus.Stopped, i.Status));
    }

    [Fact]
    public async Task CreateAsync_after_dispose_throws()
    {
        var manager = new ProtocolConversionManager();
        await manager.DisposeAsync();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => manager.CreateAsync("line1", _ => { }));
    }
}
