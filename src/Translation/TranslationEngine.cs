/*
 * Sorts the given rules once by ascending Priority. For each message it runs only the first rule
 * whose condition matches, and returns null when no rule matches.
 */
namespace ProtocolConversion.Core.Translation;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Translation;

public sealed class TranslationEngine : ITranslationEngine
{
    private readonly IReadOnlyList<ITranslationRule> _rules;

    public TranslationEngine(IEnumerable<ITranslationRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // OrderBy is a stable sort, so rules with equal priority keep the order in which they were
        // supplied.
        _rules = [.. rules.OrderBy(r => r.Priority)];
    }

    public IReadOnlyList<ITranslationRule> Rules => _rules;

    public async Task<ConversionMessage?> TranslateAsync(
        ConversionMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        foreach (var rule in _rules)
        {
            if (!rule.IsMatch(message))
                continue;

            return await rule.TranslateAsync(message, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }
}
