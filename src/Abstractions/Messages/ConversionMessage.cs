namespace ProtocolConversion.Abstractions.Messages;

/// <summary>
/// 在适配器、总线与路由之间流转的协议无关消息：消息头加原始负载。
/// </summary>
public sealed class ConversionMessage {
    public string MessageId { get; set; } = Guid.NewGuid().ToString("N");

    public string? CorrelationId { get; set; }

    /// <summary>
    /// Protocol the message was received over, such as "modbus".
    /// </summary>
    public string? SourceProtocol { get; set; }

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    public string? ContentType { get; set; }

    public byte[] Payload { get; set; } = [];

    /// <summary>
    /// Header names are matched case-insensitively.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the header or replaces its value.
    /// </summary>
    public void SetHeader(string name, string value) {
        Headers[name] = value;
    }

    /// <summary>
    /// Returns a copy with its own headers and its own copy of the payload.
    /// </summary>
    public ConversionMessage Clone() {
        var clone = new ConversionMessage {
            MessageId = MessageId,
            CorrelationId = CorrelationId,
            SourceProtocol = SourceProtocol,
            Timestamp = Timestamp,
            ContentType = ContentType,
            Payload = (byte[])Payload.Clone(),
        };
        foreach (var (name, value) in Headers) {
            clone.Headers[name] = value;
        }

        return clone;
    }
}
