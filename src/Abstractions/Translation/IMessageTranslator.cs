/*
 * Turns a source message into a target message asynchronously, identified by a name.
 */
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 把源消息翻译为目标消息的翻译器。
/// </summary>
public interface IMessageTranslator {
    string Name { get; }

    Task<ConversionMessage> TranslateAsync(ConversionMessage source, CancellationToken cancellationToken = default);
}
