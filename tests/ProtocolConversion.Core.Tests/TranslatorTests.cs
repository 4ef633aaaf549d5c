/*
 * Checks two translators against fixed inputs: header renaming on a ConversionMessage and JSON
 * field moving by dotted and indexed paths. Each test builds a source message, runs TranslateAsync
 * and compares the result with exact expectations, so the JSON strings also pin property order.
 */
namespace ProtocolConversion.Core.Tests;

using System.Text;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Core.Translation.Translators;

public sealed class TranslatorTests
{
    [Fact]
    public async Task HeaderMappingTranslator_copies_or_moves_mapped_headers()
    {
        var source = new ConversionMessage();
        source.SetHeader("unit", "u1");
        source.SetHeader("id", "7");
        var mappings = new Dictionary<string, string> { ["unit"] = "device", ["id"] = "ID" };

        var copied = await new HeaderMappingTranslator(mappings).TranslateAsync(source);
        Assert.Equal("u1", copied.Headers["device"]);
        Assert.Equal("u1", copied.Headers["unit"]);

        // With removeSourceHeaders the old names disappear, yet the source keeps both headers, so
        // translation leaves its input unchanged.
        var moved = await new HeaderMappingTranslator(mappings, removeSourceHeaders: true).TranslateAsync(source);
        Assert.Equal("u1", moved.Headers["device"]);
        Assert.False(moved.Headers.ContainsKey("unit"));
        Assert.Equal("7", moved.Headers["ID"]);
        Assert.Equal(2, source.Headers.Count);

        // The swap only yields 7 and u1 if each value is read from the original headers, not from
        // names already rewritten.
        var swapped = await new HeaderMappingTranslator(
            new Dictionary<string, string> { ["unit"] = "id", ["id"] = "unit" }, removeSourceHeaders: true).TranslateAsync(source);
        Assert.Equal("7", swapped.Headers["unit"]);
        Assert.Equal("u1", swapped.Headers["id"]);
    }

    [Theory]
    [InlineData(false, """{"a":{"b":1},"items":[{"id":"x"},{"id":"y"}],"tags":["t",null,"y"],"p":"Q","q":"P","flat":1,"grid":[null,["x"]]}""")]
    [InlineData(true, """{"a":{},"items":[{},{}],"tags":["t",null,"y"],"q":"P","flat":1,"grid":[null,["x"]],"p":"Q"}""")]
    public async Task JsonFieldMappingTranslator_moves_nested_and_indexed_paths(bool removeSourceFields, string expected)
    {
        var translator = new JsonFieldMappingTranslator(
            new Dictionary<string, string>
            {
                ["a.b"] = "flat", ["items[1].id"] = "tags[2]", ["items[0].id"] = "grid[1][0]", ["p"] = "q", ["q"] = "p",
            },
            removeSourceFields);
        var source = new ConversionMessage { Payload = """{"a":{"b":1},"items":[{"id":"x"},{"id":"y"}],"tags":["t"],"p":"P","q":"Q"}"""u8.ToArray() };

        var target = await translator.TranslateAsync(source);

        Assert.Equal(expected, Encoding.UTF8.GetString(target.Payload));
        Assert.Equal("application/json", target.ContentType);
    }

    [Fact]
    public async Task JsonFieldMappingTranslator_leaves_an_empty_payload_and_rejects_one_that_is_not_json()
    {
        var translator = new JsonFieldMappingTranslator(new Dictionary<string, string> { ["a"] = "b" });

        // An empty payload passes through untouched, keeping text/plain rather than switching to
        // application/json.
        var empty = await translator.TranslateAsync(new ConversionMessage { ContentType = "text/plain" });
        Assert.Empty(empty.Payload);
        Assert.Equal("text/plain", empty.ContentType);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => translator.TranslateAsync(new ConversionMessage { Payload = "not json"u8.ToArray() }));
    }
}
