/*
 * Wraps a named, prioritised rule around two delegates: a match predicate that the engine checks
 * first, and an async translation that it then awaits. Both delegates are checked for null when
 * the rule is constructed.
 */
namespace ProtocolConversion.Core.Translation;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

public sealed class TranslationRule : ITranslationRule
{
    private readonly Func<ConversionMessage, bool> _condition;
    private readonly Func<ConversionMessage, CancellationToken, Task<ConversionMessage>> _translate;

    public TranslationRule(
        string name,
        int priority,
        Func<ConversionMessage, bool> condition,
        Func<ConversionMessage, CancellationToken, Task<ConversionMessage>> translate)
    {
        // The name must contain a non-whitespace character; priority accepts any int, and negative
        // values sort ahead of the default 0 in the engine.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Priority = priority;
        _condition = condition ?? throw new ArgumentNullException(nameof(condition));
        _translate = translate ?? throw new ArgumentNullException(nameof(translate));
    }

    public string Name { get; }

    public int Priority { get; }

    public bool IsMatch(ConversionMessage message) => _condition(message);

    public Task<ConversionMessage> TranslateAsync(
        ConversionMessage message,
        CancellationToken cancellationToken = default)
        => _translate(message, cancellationToken);
}
