using Microsoft.Extensions.Logging;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Storage;
using ProtocolConversion.Core.Bus;
using ProtocolConversion.Core.Routing;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 配置一个转换实例的适配器、路由、总线与消息存储，由 <see cref="IProtocolConversionManager.CreateAsync"/> 交给调用方。
/// </summary>
public sealed class ConversionInstanceBuilder {
    private readonly string _name;
    private readonly List<IProtocolAdapter> _adapters = [];
    private readonly List<MessageRoute> _routes = [];
    private IMessageBus? _bus;
    private IMessageStore? _store;

    public ConversionInstanceBuilder(string name) {
        _name = name;
    }

    /// <summary>
    /// Shares a bus, and its topics, with other instances; without it each instance gets its own
    /// <see cref="InMemoryMessageBus"/>.
    /// </summary>
    public ConversionInstanceBuilder UseBus(IMessageBus bus) {
        ArgumentNullException.ThrowIfNull(bus);
        _bus = bus;
        return this;
    }

    /// <summary>
    /// Records each stage of every routed message; optional.
    /// </summary>
    public ConversionInstanceBuilder UseMessageStore(IMessageStore store) {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        return this;
    }

    public ConversionInstanceBuilder AddAdapter(IProtocolAdapter adapter) {
        ArgumentNullException.ThrowIfNull(adapter);
        _adapters.Add(adapter);
        return this;
    }

    public ConversionInstanceBuilder AddRoute(MessageRoute route) {
        ArgumentNullException.ThrowIfNull(route);
        _routes.Add(route);
        return this;
    }

    internal IProtocolConversionInstance Build(ILogger logger) {
        return new ProtocolConversionInstance(_name, _bus ?? new InMemoryMessageBus(), _store, _adapters, _routes, logger);
    }
}
