using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolConversion.Core.Translation;

/// <summary>
/// 翻译引擎：按优先级执行一组翻译器，最终产出目标报文。
/// </summary>
public interface ITranslationEngine {
    /// <summary>当前注册的翻译器列表（按优先级升序）。</summary>
    IReadOnlyList<ITranslationRule> Rules { get; }

    /// <summary>
    /// Runs the rules in ascending priority order and returns the resulting target message,
    /// or null when no rule matches.
    /// </summary>
    Task<ConversionMessage?> TranslateAsync(ConversionMessage message, CancellationToken cancellationToken = default);
}
