namespace ProtocolConversion.Core.Translation;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 流式构建一条 <see cref="TranslationRule"/>。
/// </summary>
/// <remarks>
/// <para>最简用法：匹配条件 + 翻译逻辑（规则名取自翻译器 <see cref="IMessageTranslator.Name"/>）：</para>
/// <code>
/// var rule = Rule.WhenSourceProtocol("Modbus")
///                .TranslateUsing(translator)
///                .Build();
/// </code>
/// <para><see cref="WithName"/> 与 <see cref="WithPriority"/> 为可选方法，用于给规则取更明确的名字或调整匹配优先级。</para>
/// </remarks>
public sealed class TranslationRuleBuilder
{
    /// <summary>
    /// Fixed at construction by the Rule entry points; only the action, name and priority can
    /// change afterwards.
    /// </summary>
    private readonly Func<ConversionMessage, bool> _condition;

    private Func<ConversionMessage, CancellationToken, Task<ConversionMessage>>? _translate;
    private int _priority;
    /// <summary>
    /// "rule" doubles as the marker for no name being set. Because of that, WithName("rule") is
    /// still overwritten by a later translator-based TranslateUsing.
    /// </summary>
    private string _name = "rule";

    internal TranslationRuleBuilder(Func<ConversionMessage, bool> condition)
    {
        _condition = condition ?? throw new ArgumentNullException(nameof(condition));
    }

    /// <summary>
    /// 设置规则名称（用于日志、诊断）。使用翻译器翻译时，若未显式调用本方法，
    /// 则规则名取自翻译器的 <see cref="IMessageTranslator.Name"/>。
    /// </summary>
    public TranslationRuleBuilder WithName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        return this;
    }

    /// <summary>
    /// 设置匹配优先级。值越小越先匹配，未设置时为 0；引擎对规则按优先级排序后
    /// 逐条尝试匹配，命中第一条即停止。
    /// </summary>
    public TranslationRuleBuilder WithPriority(int priority)
    {
        _priority = priority;
        return this;
    }

    /// <summary>
    /// 使用一个 <see cref="IMessageTranslator"/>（翻译器）完成消息转换。
    /// </summary>
    public TranslationRuleBuilder TranslateUsing(IMessageTranslator translator)
    {
        ArgumentNullException.ThrowIfNull(translator);
        // An explicit name survives, but the translator name only wins if WithName was not called
        // first. Calling this after WithName keeps the given name.
        _name = _name == "rule" ? translator.Name : _name;
        _translate = (message, ct) => translator.TranslateAsync(message, ct);
        return this;
    }

    /// <summary>
    /// 使用一个异步翻译委托完成消息转换。适用于自定义逻辑；通用转换请优先实现并使用
    /// <see cref="IMessageTranslator"/>。
    /// </summary>
    public TranslationRuleBuilder TranslateUsing(
        Func<ConversionMessage, CancellationToken, Task<ConversionMessage>> translate)
    {
        _translate = translate ?? throw new ArgumentNullException(nameof(translate));
        return this;
    }

    /// <summary>
    /// 使用一个同步翻译委托完成消息转换。
    /// </summary>
    public TranslationRuleBuilder TranslateUsing(Func<ConversionMessage, ConversionMessage> translate)
    {
        ArgumentNullException.ThrowIfNull(translate);
        // The synchronous delegate runs inline and ignores cancellation. An exception it throws
        // surfaces as a faulted task.
        _translate = (message, _) => Task.FromResult(translate(message));
        return this;
    }

    /// <summary>
    /// 构建规则。动作未配置时抛出异常，避免构建出无法执行翻译的规则。
    /// </summary>
    public ITranslationRule Build()
    {
        if (_translate is null)
        {
            throw new InvalidOperationException(
                $"规则 \"{_name}\" 未配置翻译逻辑，请调用 TranslateUsing(...)。");
        }

        return new TranslationRule(_name, _priority, _condition, _translate);
    }
}

/// <summary>
/// 规则起点：<see cref="When(Func{ConversionMessage, bool})"/> 接收任意匹配条件，
/// <see cref="WhenHeader"/> 与 <see cref="WhenSourceProtocol"/> 提供常用条件。
/// </summary>
/// <remarks>
/// 需要更复杂的判断时直接在 <c>m => ...</c> 里写任意 C# 表达式即可，
/// 例如 <c>Rule.When(m => m.Payload.Length &gt; 0)</c>。
/// </remarks>
public static class Rule
{
    /// <summary>以自定义条件开始构建一条规则。</summary>
    public static TranslationRuleBuilder When(Func<ConversionMessage, bool> condition)
    {
        return new TranslationRuleBuilder(condition);
    }

    /// <summary>匹配消息源 Header 中存在指定键（且可选匹配具体取值）的消息。</summary>
    public static TranslationRuleBuilder WhenHeader(string headerName, string? value = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(headerName);
        // A header that is present always matches when no value is given. Header-key lookup
        // follows the message's Headers dictionary comparer, while values are compared ignoring
        // case.
        return new TranslationRuleBuilder(message =>
            message.Headers.TryGetValue(headerName, out var actual)
            && (value is null || string.Equals(actual, value, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>匹配指定来源协议（比较忽略大小写）的消息。</summary>
    public static TranslationRuleBuilder WhenSourceProtocol(string protocol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protocol);
        return new TranslationRuleBuilder(message =>
            string.Equals(message.SourceProtocol, protocol, StringComparison.OrdinalIgnoreCase));
    }
}
