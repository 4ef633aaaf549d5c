/*
 * Contract for saving one record per routing stage and querying records back by filter.
 */
namespace ProtocolConversion.Abstractions.Storage;

/// <summary>记录路由处理消息各阶段的消息存储。</summary>
public interface IMessageStore {
    Task SaveAsync(StoredMessage message, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredMessage>> QueryAsync(MessageQuery query, CancellationToken cancellationToken = default);
}
