/*
 * IsMatch decides whether TranslateAsync runs; per the engine tests, only the first matching rule
 * in priority order translates a message.
 */
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Translation;

/// <summary>
/// 翻译规则：匹配条件加翻译逻辑，按优先级（值越小越先）参与匹配。
/// </summary>
public interface ITranslationRule {
    string Name { get; }

    int Priority { get; }

    bool IsMatch(ConversionMessage message);

    Task<ConversionMessage> TranslateAsync(ConversionMessage message, CancellationToken cancellationToken = default);
}
