namespace ProtocolConversion.Abstractions.Storage;

/// <summary>查询消息记录的条件；为 null 的条件不参与过滤。</summary>
public sealed class MessageQuery {
    public string? InstanceName { get; set; }

    public string? RouteName { get; set; }

    public string? MessageId { get; set; }

    public string? CorrelationId { get; set; }

    public MessageStage? Stage { get; set; }

    public string? SourceProtocol { get; set; }

    /// <summary>
    /// Inclusive lower bound on <see cref="StoredMessage.Timestamp"/>.
    /// </summary>
    public DateTimeOffset? From { get; set; }

    /// <summary>
    /// Inclusive upper bound on <see cref="StoredMessage.Timestamp"/>.
    /// </summary>
    public DateTimeOffset? To { get; set; }

    public int Skip { get; set; }

    public int Take { get; set; }
}
