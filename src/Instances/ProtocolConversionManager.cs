/*
 * Keeps a registry of conversion instances keyed by name, ignoring case. CreateAsync runs the
 * caller's configure callback on a fresh ConversionInstanceBuilder, builds the instance with a
 * logger named after it, and then registers it. DestroyAsync takes an instance out of the registry
 * before disposing it. StartAllAsync and StopAllAsync run their operation on every registered
 * instance concurrently. Disposing the manager destroys the instances one at a time and makes
 * later CreateAsync calls throw.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 转换实例生命周期管理器。创建、查询、销毁和统一启停所有通用转换实例。
/// </summary>
public sealed class ProtocolConversionManager : IProtocolConversionManager {
    private readonly ILoggerFactory _loggerFactory;
    private readonly ConcurrentDictionary<string, IProtocolConversionInstance> _instances = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by DisposeAsync. CreateAsync checks it, and DisposeAsync uses it to return early on a
    /// second call.
    /// </summary>
    private bool _disposed;

    public ProtocolConversionManager(ILoggerFactory? loggerFactory = null) {
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    /// <summary>
    /// Returns an array copy, a snapshot that later creates and destroys do not change.
    /// </summary>
    public IReadOnlyCollection<IProtocolConversionInstance> Instances => _instances.Values.ToArray();

    public Task<IProtocolConversionInstance> CreateAsync(string name, System.Action<ConversionInstanceBuilder> configure, CancellationToken cancellationToken = default) {
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(name);
        System.ArgumentNullException.ThrowIfNull(configure);

        var builder = new ConversionInstanceBuilder(name);
        configure(builder);

        // The configure callback and Build both run before the name is checked. Creating "Line1"
        // while "line1" exists builds an instance, then throws because the keys ignore case.
        var instance = builder.Build(_loggerFactory.CreateLogger($"ProtocolConversion.Instance.{name}"));
        if (!_instances.TryAdd(name, instance)) {
            throw new System.InvalidOperationException($"已存在名为 \"{name}\" 的转换实例。");
        }

        return Task.FromResult<IProtocolConversionInstance>(instance);
    }

    /// <summary>获取指定名称的转换实例；不存在时返回 null。</summary>
    public IProtocolConversionInstance? GetInstance(string name) {
        return _instances.TryGetValue(name, out var instance) ? instance : null;
    }

    /// <summary>销毁（停止并释放）指定名称的转换实例。</summary>
    public async Task DestroyAsync(string name, CancellationToken cancellationToken = default) {
        // Removing the entry before disposing means two concurrent destroys of the same name
        // dispose the instance only once. An unknown name simply returns.
        if (!_instances.TryRemove(name, out var instance)) {
            return;
        }

        await instance.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>启动所有转换实例。</summary>
    public Task StartAllAsync(CancellationToken cancellationToken = default) {
        // Instances start concurrently. The returned task faults once all of them have finished if
        // any start failed.
        return Task.WhenAll(_instances.Values.Select(i => i.StartAsync(cancellationToken)));
    }

    /// <summary>停止所有转换实例。</summary>
    public Task StopAllAsync(CancellationToken cancellationToken = default) {
        return Task.WhenAll(_instances.Values.Select(i => i.StopAsync(cancellationToken)));
    }

    public async ValueTask DisposeAsync() {
        if (_disposed) {
            return;
        }

        _disposed = true;
        // The keys are copied first because DestroyAsync removes entries during the loop.
        // Instances are disposed in sequence, not concurrently.
        foreach (var name in _instances.Keys.ToArray()) {
            await DestroyAsync(name).ConfigureAwait(false);
        }
    }
}
