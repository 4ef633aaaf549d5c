/*
 * Adapts a named delegate, either async or synchronous, to the translator interface; each call
 * passes the message and token straight to the delegate.
 */
namespace ProtocolConversion.Core.Translation.Translators;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 把一个委托包装为 <see cref="IMessageTranslator"/>。**不解析消息内容**，由委托自行决定
/// 如何构造目标消息——是基于 JSON 的字段映射，还是按其他协议知识重新编码字节均可。
/// </summary>
public sealed class DelegateTranslator : IMessageTranslator
{
    private readonly Func<ConversionMessage, CancellationToken, Task<ConversionMessage>> _translate;

    public DelegateTranslator(
        string name,
        Func<ConversionMessage, CancellationToken, Task<ConversionMessage>> translate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        _translate = translate ?? throw new ArgumentNullException(nameof(translate));
    }

    /// <summary>
    /// The sync overload wraps the delegate's result in an already completed task, so the token is
    /// ignored and an exception from the delegate is thrown directly by TranslateAsync rather than
    /// through a faulted task.
    /// </summary>
    public DelegateTranslator(string name, Func<ConversionMessage, ConversionMessage> translate)
        : this(name, (message, _) => Task.FromResult(translate(message)))
    {
    }

    public string Name { get; }

    public Task<ConversionMessage> TranslateAsync(
        ConversionMessage source,
        CancellationToken cancellationToken = default)
        => _translate(source, cancellationToken);
}
