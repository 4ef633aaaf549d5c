namespace ProtocolConversion.Core.Routing;

/// <summary>路由端点：某个适配器的独立通道，或总线上的共享 Topic。</summary>
public sealed record MessageEndpoint(MessageEndpointKind Kind, string Name);
