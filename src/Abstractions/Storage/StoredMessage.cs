namespace ProtocolConversion.Abstractions.Storage;

/// <summary>消息存储中的一条记录：某条路由在某个阶段处理的某条消息。</summary>
public sealed class StoredMessage {
    /// <summary>
    /// Assigned by the store when the record is saved.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Assigned by the store when the record is saved.
    /// </summary>
    public DateTimeOffset StoredAt { get; set; }

    public string InstanceName { get; set; } = string.Empty;

    public string RouteName { get; set; } = string.Empty;

    public string MessageId { get; set; } = string.Empty;

    public string? CorrelationId { get; set; }

    public MessageStage Stage { get; set; }

    public string? SourceProtocol { get; set; }

    /// <summary>
    /// The message's own timestamp.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }
}
