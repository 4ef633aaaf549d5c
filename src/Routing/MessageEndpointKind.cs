/*
 * Distinguishes route endpoints that are adapters from those that are topics.
 */
namespace ProtocolConversion.Core.Routing;

/// <summary>路由端点类型。</summary>
public enum MessageEndpointKind {
    Adapter,
    Topic
}
