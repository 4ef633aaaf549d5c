/*
 * Moves values between fields of a JSON payload by dotted path. The translator clones the message,
 * parses the payload, copies each mapped source value to its target path, optionally removes the
 * source, and re-serialises with a JSON content type. JsonPath does the path work: Parse splits a
 * path into segments, Get returns null on any mismatch, Set creates missing containers, and Remove
 * deletes a field or nulls an array slot.
 */
namespace ProtocolConversion.Core.Translation.Translators;

using System.Text.Json;
using System.Text.Json.Nodes;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 按字段名（点号路径）映射源 JSON 负载与目标 JSON 负载的翻译器。
/// </summary>
/// <remarks>
/// 负载按 UTF-8 解析为 JSON 文档，再按映射关系搬运字段。本翻译器不绑定任何协议，
/// 只要源消息的负载是 JSON 即可使用；负载为空时原样返回克隆出的消息。
/// </remarks>
public sealed class JsonFieldMappingTranslator : IMessageTranslator
{
    private readonly IReadOnlyDictionary<string, string> _fieldMappings;
    private readonly bool _removeSourceFields;
    private readonly string _name;

    /// <param name="fieldMappings">键为源 JSON 字段路径（点号分隔、数组用 "[i]"），值为目标字段路径。</param>
    /// <param name="removeSourceFields">是否在搬运后删除源字段。</param>
    /// <param name="name">翻译器名称（用于日志与标识）。</param>
    public JsonFieldMappingTranslator(
        IReadOnlyDictionary<string, string> fieldMappings,
        bool removeSourceFields = false,
        string name = "json-field-mapping")
    {
        _fieldMappings = fieldMappings ?? throw new ArgumentNullException(nameof(fieldMappings));
        _removeSourceFields = removeSourceFields;
        _name = name;
    }

    public string Name => _name;

    /// <summary>
    /// 先克隆源消息，再把源 JSON 中各字段按映射关系搬到目标 JSON，
    /// 并把结果重新编码回负载、内容类型设为 JSON；<c>Headers</c> 保持不变。
    /// </summary>
    public Task<ConversionMessage> TranslateAsync(
        ConversionMessage source,
        CancellationToken cancellationToken = default)
    {
        var target = source.Clone();

        if (source.Payload.Length == 0)
        {
            return Task.FromResult(target);
        }

        JsonNode root;
        try
        {
            // A payload that is the JSON literal null yields a null node, which is reported
            // through the same wrapped error as malformed JSON.
            root = JsonNode.Parse(source.Payload)
                   ?? throw new JsonException("消息负载不是有效的 JSON。");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"翻译器 \"{_name}\" 需要 JSON 负载，但解析失败：{ex.Message}", ex);
        }

        // Values are read from an untouched copy, so overlapping mappings such as a swap each see
        // the source value rather than one an earlier mapping wrote.
        var original = root.DeepClone();
        var written = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (sourcePath, targetPath) in _fieldMappings)
        {
            // The value is cloned because a JsonNode can have only one parent; a missing path and
            // an explicit JSON null both give null here and skip the mapping.
            var value = JsonPath.Get(original, sourcePath)?.DeepClone();
            if (value is null)
            {
                continue;
            }

            JsonPath.Set(root, targetPath, value);
            if (_removeSourceFields && !written.Contains(sourcePath))
            {
                // Removal happens after the write, so mapping a path to itself with removal on
                // deletes the field. When the target is nested under the source, the new value is
                // removed along with it. A path an earlier mapping wrote is kept.
                JsonPath.Remove(root, sourcePath);
            }

            written.Add(targetPath);
        }

        // The whole root is serialised, so fields that no mapping touched stay in the payload.
        target.Payload = JsonSerializer.SerializeToUtf8Bytes(root);
        target.ContentType = "application/json";
        return Task.FromResult(target);
    }
}

/// <summary>按点号路径读取、写入和删除 JSON 节点。</summary>
public static class JsonPath
{
    /// <summary>沿点号路径读取节点；路径不存在或类型不匹配时返回 null。</summary>
    public static JsonNode? Get(JsonNode root, string path)
    {
        JsonNode? current = root;
        foreach (var segment in Parse(path))
        {
            // Once a step returns null, every later step returns null too, so a.b.c on {"a":1}
            // gives null instead of throwing.
            current = Step(current, segment);
        }

        return current;
    }

    private static JsonNode? Step(JsonNode? current, Segment segment)
    {
        if (current is JsonArray array && segment.Index is { } i)
        {
            // An index past the end yields null, and so does a name segment applied to an array.
            return array.ElementAtOrDefault(i);
        }

        return current is JsonObject obj && segment.Name is { } name && obj.TryGetPropertyValue(name, out var child)
            ? child
            : null;
    }

    /// <summary>沿路径创建中间节点并写入目标值；父节点类型不匹配时抛出异常。</summary>
    public static void Set(JsonNode root, string path, JsonNode value)
    {
        var segments = Parse(path);
        // Parse already rejects blank strings, so this catches paths such as "$" or "..." that
        // produce no segments.
        if (segments.Count == 0)
        {
            throw new ArgumentException("JSON 路径不能为空。", nameof(path));
        }

        var current = root;
        // For example, setting items[2].id on {} creates an array under items, pads it with two
        // nulls, places an object at index 2 and writes id into it.
        for (var i = 0; i < segments.Count - 1; i++)
        {
            current = DescendOrCreate(current, segments[i], segments[i + 1]);
        }

        var last = segments[^1];
        switch (current)
        {
            case JsonObject obj when last.Name is { } name:
                obj[name] = value;
                break;
            // The array is padded with nulls first, because assigning to an index at or beyond
            // Count would throw.
            case JsonArray array when last.Index is { } index:
                while (array.Count <= index)
                {
                    array.Add(null);
                }

                array[index] = value;
                break;
            default:
                throw new InvalidOperationException($"路径 \"{path}\" 的父节点类型不支持写入。");
        }
    }

    /// <summary>删除路径指向的字段；路径末尾不是字段时忽略。</summary>
    public static void Remove(JsonNode root, string path)
    {
        var segments = Parse(path);
        if (segments.Count == 0)
        {
            return;
        }

        // Index segments rejoin as "[i]" through Segment.ToString, so a.[0] parses back into the
        // same segments as a[0].
        var parent = segments.Count == 1
            ? root
            : Get(root, string.Join('.', segments.Take(segments.Count - 1)));

        var last = segments[^1];
        switch (parent)
        {
            case JsonObject obj when last.Name is { } name:
                obj.Remove(name);
                break;
            case JsonArray array when last.Index is { } index && index < array.Count:
                // The slot is set to null rather than removed, so later elements keep their
                // indexes.
                array[index] = null;
                break;
        }
    }

    private static JsonNode DescendOrCreate(JsonNode current, Segment segment, Segment next)
    {
        // A missing node becomes an array when the next segment is an index, else an object.
        JsonNode Create() => next.Index is null ? new JsonObject() : new JsonArray();

        if (segment.Index is { } index)
        {
            if (current is not JsonArray array)
            {
                throw new InvalidOperationException($"路径段 [{index}] 的父节点不是数组。");
            }

            while (array.Count <= index)
            {
                array.Add(null);
            }

            // An existing non-null element is returned as it is, even a scalar, which the next
            // step then rejects by throwing.
            return array[index] ??= Create();
        }

        if (current is not JsonObject obj)
        {
            throw new InvalidOperationException($"路径段 \"{segment.Name}\" 的父节点不是对象。");
        }

        if (obj.TryGetPropertyValue(segment.Name!, out var child) && child is not null)
        {
            return child;
        }

        var created = Create();
        obj[segment.Name!] = created;
        return created;
    }

    /// <summary>解析点号路径，数组类型的段写成 "[i]"，第一个段无需点号。</summary>
    private static List<Segment> Parse(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var segments = new List<Segment>();
        // A leading "$." prefix is dropped and a bare "$" means no segments, so "$.a" and "a"
        // parse alike.
        var remaining = path.AsSpan().Trim();

        if (remaining.StartsWith("$."))
        {
            remaining = remaining[2..];
        }
        else if (remaining.SequenceEqual("$"))
        {
            remaining = [];
        }

        var index = 0;
        while (index < remaining.Length)
        {
            if (remaining[index] == '.')
            {
                index++;
                continue;
            }

            if (remaining[index] == '[')
            {
                // close is relative to index; for "a[12].b" at index 1, close is 3, the span is
                // "12", and index moves to 5.
                var close = remaining[index..].IndexOf(']');
                if (close < 0)
                {
                    throw new ArgumentException($"JSON 路径 \"{path}\" 的数组下标缺少右括号。");
                }

                var span = remaining[(index + 1)..(index + close)];
                if (!int.TryParse(span, out var arrayIndex) || arrayIndex < 0)
                {
                    throw new ArgumentException($"JSON 路径 \"{path}\" 的数组下标 \"{span}\" 无效。");
                }

                segments.Add(new Segment(null, arrayIndex));
                index += close + 1;
                continue;
            }

            var end = index;
            // A name runs until the next dot or bracket, so a[0] yields the name a followed by
            // index 0.
            while (end < remaining.Length && remaining[end] is not ('.' or '['))
            {
                end++;
            }

            segments.Add(new Segment(remaining[index..end].ToString(), null));
            index = end;
        }

        return segments;
    }

    /// <summary>
    /// Parse sets exactly one of Name and Index; ToString renders an index as "[i]" so that Remove
    /// can rebuild parent paths.
    /// </summary>
    private readonly record struct Segment(string? Name, int? Index)
    {
        public override string ToString() => Name ?? $"[{Index}]";
    }
}
