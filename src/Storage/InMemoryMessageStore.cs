/*
 * Keeps saved messages in a list guarded by a single lock, and stamps each one with a sequential
 * id and a storage time when it is saved. A query applies each filter that is set, sorts newest id
 * first, and then pages the result. Take falls back to 100 when it is zero or negative. Count
 * reads under the same lock.
 */
namespace ProtocolConversion.Core.Storage;

using ProtocolConversion.Abstractions.Storage;

/// <summary>
/// <see cref="IMessageStore"/> 的纯内存实现，用于测试与示例。
/// </summary>
public sealed class InMemoryMessageStore : IMessageStore
{
    private readonly object _sync = new();
    private readonly List<StoredMessage> _records = [];
    private long _nextId;

    public Task SaveAsync(StoredMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        lock (_sync)
        {
            // Pre-incrementing under the lock makes ids start at 1 and stay unique and increasing
            // across concurrent saves; the caller's message object itself is changed and stored.
            message.Id = ++_nextId;
            message.StoredAt = DateTimeOffset.UtcNow;
            _records.Add(message);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<StoredMessage>> QueryAsync(
        MessageQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        lock (_sync)
        {
            IEnumerable<StoredMessage> result = _records;

            if (query.InstanceName is not null)
            {
                result = result.Where(
                    r => string.Equals(r.InstanceName, query.InstanceName, StringComparison.OrdinalIgnoreCase));
            }

            if (query.RouteName is not null)
            {
                result = result.Where(
                    r => string.Equals(r.RouteName, query.RouteName, StringComparison.OrdinalIgnoreCase));
            }

            if (query.MessageId is { } messageId)
            {
                result = result.Where(r => r.MessageId == messageId);
            }

            if (query.CorrelationId is { } correlationId)
            {
                result = result.Where(r => r.CorrelationId == correlationId);
            }

            if (query.Stage is { } stage)
            {
                result = result.Where(r => r.Stage == stage);
            }

            if (query.SourceProtocol is not null)
            {
                result = result.Where(
                    r => string.Equals(r.SourceProtocol, query.SourceProtocol, StringComparison.OrdinalIgnoreCase));
            }

            // From and To are both inclusive bounds on the message Timestamp, not on StoredAt.
            if (query.From is { } from)
            {
                result = result.Where(r => r.Timestamp >= from);
            }

            if (query.To is { } to)
            {
                result = result.Where(r => r.Timestamp <= to);
            }

            // ToList runs inside the lock, so the deferred filters run while no save can change
            // the list; for example, Skip 10 with Take 0 returns the 11th to 110th newest matches.
            var list = result
                .OrderByDescending(r => r.Id)
                .Skip(query.Skip)
                .Take(query.Take <= 0 ? 100 : query.Take)
                .ToList();

            return Task.FromResult<IReadOnlyList<StoredMessage>>(list);
        }
    }

    /// <summary>当前存储的记录总数。</summary>
    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _records.Count;
            }
        }
    }
}
