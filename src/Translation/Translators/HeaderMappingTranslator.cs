namespace ProtocolConversion.Core.Translation.Translators;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 按 Header 名称映射搬运消息头的翻译器。
/// </summary>
/// <remarks>
/// <para>常用于两类场景：</para>
/// <list type="bullet">
///   <item><description><b>协议标识转换</b>：把源协议用于路由的 Header 映射为目标协议自己的标识，
///   让规则引擎能按目标协议的视角选中发送方。</description></item>
///   <item><description><b>重命名</b>：把业务相关的标识统一成目标侧约定的命名。</description></item>
/// </list>
/// <para>
/// 映射关系以字典形式给出（键 = 源 Header 名，值 = 目标 Header 名）。
/// 缺少对应 Header 的键会被忽略；默认保留源 Header，需要彻底搬运时可设置
/// <c>removeSourceHeaders</c>。
/// </para>
/// </remarks>
public sealed class HeaderMappingTranslator : IMessageTranslator
{
    private readonly IReadOnlyDictionary<string, string> _mappings;
    private readonly bool _removeSourceHeaders;

    public HeaderMappingTranslator(
        IReadOnlyDictionary<string, string> mappings,
        bool removeSourceHeaders = false)
    {
        _mappings = mappings ?? throw new ArgumentNullException(nameof(mappings));
        _removeSourceHeaders = removeSourceHeaders;
    }

    public string Name => "header-mapping";

    /// <summary>
    /// 先克隆源消息，再按映射把源 Header 写到目标 Header，
    /// 负载与目标协议保持不变。
    /// </summary>
    public Task<ConversionMessage> TranslateAsync(
        ConversionMessage source,
        CancellationToken cancellationToken = default)
    {
        var target = source.Clone();
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Mappings apply in dictionary order. Each reads from the untouched source, so chained
        // renames such as a->b, b->c use the original b, not the newly written one.
        foreach (var (sourceName, targetName) in _mappings)
        {
            if (!source.Headers.TryGetValue(sourceName, out var value))
            {
                continue;
            }

            target.SetHeader(targetName, value);

            // Skipping removal when names match case-insensitively stops a pure case change, such
            // as "id"->"ID", from deleting the header just written; skipping names that an earlier
            // mapping wrote keeps overlapping mappings, such as a swap, from losing that value.
            if (_removeSourceHeaders &&
                !string.Equals(sourceName, targetName, StringComparison.OrdinalIgnoreCase) &&
                !written.Contains(sourceName))
            {
                target.Headers.Remove(sourceName);
            }

            written.Add(targetName);
        }

        return Task.FromResult(target);
    }
}
