/*
 * Contract for creating named conversion instances through a builder callback, finding them by
 * name, destroying them, and starting or stopping all of them together. Disposing the manager is
 * part of the same contract.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 转换实例生命周期管理器。创建、查询、销毁和统一启停所有通用转换实例。
/// </summary>
public interface IProtocolConversionManager : System.IAsyncDisposable {
    IReadOnlyCollection<IProtocolConversionInstance> Instances { get; }

    Task<IProtocolConversionInstance> CreateAsync(string name, System.Action<ConversionInstanceBuilder> configure, CancellationToken cancellationToken = default);

    IProtocolConversionInstance? GetInstance(string name);

    Task DestroyAsync(string name, CancellationToken cancellationToken = default);

    Task StartAllAsync(CancellationToken cancellationToken = default);

    Task StopAllAsync(CancellationToken cancellationToken = default);
}
