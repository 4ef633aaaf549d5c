/*
 * Checks the in-memory store: saved records receive increasing ids and queries return them newest
 * first. Filters combine with AND, name filters ignore case, time bounds include both ends, and
 * Skip and Take page the sorted result.
 */
namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Abstractions.Storage;
using ProtocolConversion.Core.Storage;

public sealed class InMemoryMessageStoreTests
{
    /// <summary>
    /// A fixed base time; each record is stamped T0 plus a number of minutes, so the time filters
    /// can be traced.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly InMemoryMessageStore _store = new();

    private async Task SaveAsync(string instance, string route, MessageStage stage, string messageId, int minutes)
    {
        await _store.SaveAsync(new StoredMessage
        {
            InstanceName = instance,
            RouteName = route,
            Stage = stage,
            MessageId = messageId,
            Timestamp = T0.AddMinutes(minutes),
        });
    }

    private async Task AssertIdsAsync(MessageQuery query, params long[] expected)
    {
        Assert.Equal(expected, (await _store.QueryAsync(query)).Select(r => r.Id));
    }

    [Fact]
    public async Task Saved_records_get_increasing_ids_and_come_back_newest_first()
    {
        await SaveAsync("line1", "r1", MessageStage.Received, "m1", 0);
        await SaveAsync("line1", "r1", MessageStage.Sent, "m1", 1);

        await AssertIdsAsync(new MessageQuery(), 2, 1);
    }

    [Fact]
    public async Task Filters_combine()
    {
        await SaveAsync("line1", "r1", MessageStage.Received, "m1", 0);
        await SaveAsync("line1", "r1", MessageStage.Sent, "m1", 1);
        await SaveAsync("line1", "r2", MessageStage.Sent, "m2", 2);
        await SaveAsync("line2", "r1", MessageStage.Sent, "m3", 3);

        await AssertIdsAsync(new MessageQuery { InstanceName = "LINE1", RouteName = "R1", Stage = MessageStage.Sent }, 2);
        await AssertIdsAsync(new MessageQuery { MessageId = "m1" }, 2, 1);
        // The records at minutes 1 and 2 both match because From and To are inclusive; ids 3 and 2
        // come back newest first.
        await AssertIdsAsync(new MessageQuery { From = T0.AddMinutes(1), To = T0.AddMinutes(2) }, 3, 2);
        await AssertIdsAsync(new MessageQuery { RouteName = "r2", From = T0.AddMinutes(1) }, 3);
    }

    [Fact]
    public async Task Skip_and_Take_page_the_result()
    {
        for (var i = 0; i < 5; i++)
        {
            await SaveAsync("line1", "r1", MessageStage.Received, $"m{i}", i);
        }

        // Five records get ids 1 to 5, and newest first is 5,4,3,2,1; skipping one and taking two
        // leaves 4 and 3.
        await AssertIdsAsync(new MessageQuery { Skip = 1, Take = 2 }, 4, 3);
    }
}
