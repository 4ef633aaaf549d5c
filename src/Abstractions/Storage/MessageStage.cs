/*
 * Stages a route records: arrival, delivery, drop, or failure.
 */
namespace ProtocolConversion.Abstractions.Storage;

/// <summary>路由处理消息时记录的阶段。</summary>
public enum MessageStage {
    Received,
    Sent,
    Dropped,
    Failed
}
