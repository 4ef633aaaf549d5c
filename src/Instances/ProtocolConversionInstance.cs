/*
 * Runs one instance over a bus. Starting subscribes each route's handler to its source name, then
 * starts every adapter with a callback that publishes what it receives under the adapter's own
 * name. A route handler records Received, translates through the route's engine, applies the
 * route's no-match setting, delivers to each target adapter or topic, and records Sent, Dropped or
 * Failed. Status moves Created, Running, Stopped, Disposed, and stopping undoes the start in
 * reverse order.
 */
using Microsoft.Extensions.Logging;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Storage;
using ProtocolConversion.Core.Routing;
using ProtocolConversion.Core.Translation;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 通用协议转换实例：每个适配器把收到的消息发布到自己在总线上的通道（以适配器名为 Topic），
/// 每条路由订阅其源端点，翻译后发送到各目标端点，并在消息存储中记录每个阶段。
/// </summary>
internal sealed class ProtocolConversionInstance : IProtocolConversionInstance {
    private readonly IMessageBus _bus;
    private readonly IMessageStore? _store;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by name ignoring case; two adapters with the same name make the constructor throw via
    /// ToDictionary.
    /// </summary>
    private readonly Dictionary<string, IProtocolAdapter> _adapters;
    /// <summary>
    /// Each route is paired once with an engine built from its rules, and that engine is reused for
    /// every message.
    /// </summary>
    private readonly (MessageRoute Route, TranslationEngine Engine)[] _routes;
    private readonly List<IAsyncDisposable> _subscriptions = [];

    public ProtocolConversionInstance(
        string name,
        IMessageBus bus,
        IMessageStore? store,
        IEnumerable<IProtocolAdapter> adapters,
        IEnumerable<MessageRoute> routes,
        ILogger logger) {
        Name = name;
        _bus = bus;
        _store = store;
        _logger = logger;
        // Adapter names are bus topics, which ignore case.
        _adapters = adapters.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
        _routes = [.. routes.Select(r => (r, new TranslationEngine(r.Rules)))];
    }

    public string Name { get; }

    public ConversionInstanceStatus Status { get; private set; } = ConversionInstanceStatus.Created;

    public IReadOnlyCollection<string> AdapterNames => _adapters.Keys;

    public IReadOnlyCollection<string> RouteNames => [.. _routes.Select(r => r.Route.Name)];

    public async Task StartAsync(CancellationToken cancellationToken = default) {
        // A disposed instance cannot be restarted; starting while already running does nothing.
        ObjectDisposedException.ThrowIf(Status == ConversionInstanceStatus.Disposed, this);
        if (Status == ConversionInstanceStatus.Running) {
            return;
        }

        // Routes subscribe before the adapters start, so nothing an adapter receives is missed.
        foreach (var (route, engine) in _routes) {
            // The source name is the topic for both endpoint kinds, because adapters publish under
            // their own name.
            _subscriptions.Add(await _bus.SubscribeAsync(
                route.Source.Name,
                (message, ct) => RouteAsync(route, engine, message, ct),
                cancellationToken).ConfigureAwait(false));
        }

        foreach (var adapter in _adapters.Values) {
            await adapter.StartAsync(
                (message, ct) => _bus.PublishAsync(adapter.Name, message, ct),
                cancellationToken).ConfigureAwait(false);
        }

        Status = ConversionInstanceStatus.Running;
        _logger.LogInformation("转换实例 {Instance} 已启动。", Name);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default) {
        // Stopping an instance that isn't running does nothing, so DisposeAsync after StopAsync
        // only changes the status.
        if (Status != ConversionInstanceStatus.Running) {
            return;
        }

        // Adapters stop first so no new message is published while subscriptions are being
        // disposed.
        foreach (var adapter in _adapters.Values) {
            await adapter.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var subscription in _subscriptions) {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }

        _subscriptions.Clear();
        Status = ConversionInstanceStatus.Stopped;
        _logger.LogInformation("转换实例 {Instance} 已停止。", Name);
    }

    public async ValueTask DisposeAsync() {
        await StopAsync().ConfigureAwait(false);
        Status = ConversionInstanceStatus.Disposed;
    }

    /// <summary>
    /// Called by the bus for each message on the source topic; rethrown exceptions reach the
    /// publisher, as the Error test shows.
    /// </summary>
    private async Task RouteAsync(MessageRoute route, TranslationEngine engine, ConversionMessage message, CancellationToken cancellationToken) {
        try {
            await RecordAsync(route, message, MessageStage.Received, cancellationToken).ConfigureAwait(false);

            var translated = await engine.TranslateAsync(message, cancellationToken).ConfigureAwait(false);
            // Null means no rule matched; e.g. an "opcua" message under a modbus-only rule is
            // dropped, thrown on, or passed on unchanged.
            if (translated is null) {
                switch (route.Unmatched) {
                    case UnmatchedMessageBehavior.Drop:
                        await RecordAsync(route, message, MessageStage.Dropped, cancellationToken).ConfigureAwait(false);
                        return;
                    case UnmatchedMessageBehavior.Error:
                        throw new InvalidOperationException($"路由 \"{route.Name}\" 没有规则匹配消息 \"{message.MessageId}\"。");
                    default:
                        translated = message;
                        break;
                }
            }

            foreach (var target in route.Targets) {
                if (target.Kind == MessageEndpointKind.Adapter) {
                    // The indexer throws KeyNotFoundException if the target names no adapter of
                    // this instance; the catch then records Failed.
                    await _adapters[target.Name].SendAsync(translated, cancellationToken).ConfigureAwait(false);
                } else {
                    await _bus.PublishAsync(target.Name, translated, cancellationToken).ConfigureAwait(false);
                }
            }

            await RecordAsync(route, translated, MessageStage.Sent, cancellationToken).ConfigureAwait(false);
        } catch (Exception ex) {
            _logger.LogError(ex, "转换实例 {Instance} 的路由 {Route} 处理消息 {MessageId} 失败。", Name, route.Name, message.MessageId);
            // The Error case lands here too, so an unmatched message under Error leaves Received
            // then Failed before the rethrow.
            await RecordAsync(route, message, MessageStage.Failed, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Without a store, recording is skipped entirely.
    /// </summary>
    private Task RecordAsync(MessageRoute route, ConversionMessage message, MessageStage stage, CancellationToken cancellationToken) {
        if (_store is null) {
            return Task.CompletedTask;
        }

        return _store.SaveAsync(new StoredMessage {
            InstanceName = Name,
            RouteName = route.Name,
            MessageId = message.MessageId,
            CorrelationId = message.CorrelationId,
            Stage = stage,
            SourceProtocol = message.SourceProtocol,
            Timestamp = message.Timestamp,
        }, cancellationToken);
    }
}
