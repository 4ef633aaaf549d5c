/*
 * Contract for one conversion instance: its name, lifecycle status, adapter and route names, and
 * start and stop operations. Instances are also asynchronously disposable, and the manager uses
 * that to destroy them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 一个完整的通用协议转换实例：若干适配器（每个适配器在 <see cref="ProtocolConversion.Abstractions.Bus.IMessageBus"/> 上拥有独立"通道"，适配器端点之间互相隔离），
/// 加一个或多个路由规则，将端点收到的消息转换路由到一组目标端点。
/// </summary>
public interface IProtocolConversionInstance : System.IAsyncDisposable {
    string Name { get; }

    ConversionInstanceStatus Status { get; }

    /// <summary>该转换实例拥有的所有适配器名称（= 该转换实例独占的 Bus 通道名称）。</summary>
    IReadOnlyCollection<string> AdapterNames { get; }

    /// <summary>该转换实例中所有路由规则名称。</summary>
    IReadOnlyCollection<string> RouteNames { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
