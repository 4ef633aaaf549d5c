/*
 * Checks the translation engine and the rule builder: only the matching rule with the lowest
 * priority number translates, and header and protocol matches ignore case. A rule takes its
 * translator's name unless it is named first, and building a rule without a translation throws.
 */
namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Core.Translation;
using ProtocolConversion.Core.Translation.Translators;

public sealed class TranslationEngineTests
{
    /// <summary>
    /// Tags a clone with the rule's name, so each assertion can see which rule translated.
    /// </summary>
    private static ConversionMessage Tagged(ConversionMessage source, string rule)
    {
        var target = source.Clone();
        target.SetHeader("rule", rule);
        return target;
    }

    [Fact]
    public async Task Only_the_first_matching_rule_by_lowest_priority_translates()
    {
        var anyRuns = 0;
        // The rules are listed with priority 5 before priority 1, to show that the order comes
        // from Priority, not from list position.
        var engine = new TranslationEngine([
            Rule.When(_ => true).WithName("any").WithPriority(5).TranslateUsing(m =>
            {
                anyRuns++;
                return Tagged(m, "any");
            }).Build(),
            Rule.WhenSourceProtocol("modbus").WithName("modbus").WithPriority(1).TranslateUsing(m => Tagged(m, "modbus")).Build(),
        ]);

        Assert.Equal("modbus", (await engine.TranslateAsync(new ConversionMessage { SourceProtocol = "modbus" }))!.Headers["rule"]);
        // Zero runs shows that the priority-5 rule is not even invoked once the modbus rule
        // matches.
        Assert.Equal(0, anyRuns);
        Assert.Equal("any", (await engine.TranslateAsync(new ConversionMessage { SourceProtocol = "mqtt" }))!.Headers["rule"]);
        // Rules[0] is the modbus rule after sorting; a message with no source protocol matches
        // nothing, so TranslateAsync returns null.
        Assert.Null(await new TranslationEngine([engine.Rules[0]]).TranslateAsync(new ConversionMessage()));
    }

    [Fact]
    public void WhenHeader_and_WhenSourceProtocol_match_as_documented()
    {
        var message = new ConversionMessage { SourceProtocol = "Modbus" };
        message.SetHeader("Device", "PLC-1");
        bool Matches(TranslationRuleBuilder builder) => builder.TranslateUsing(m => m).Build().IsMatch(message);

        Assert.True(Matches(Rule.WhenHeader("device")));
        // Header name and value both match ignoring case: "device"/"plc-1" hits "Device"/"PLC-1".
        Assert.True(Matches(Rule.WhenHeader("device", "plc-1")));
        Assert.False(Matches(Rule.WhenHeader("device", "plc-2")));
        Assert.False(Matches(Rule.WhenHeader("line")));
        Assert.True(Matches(Rule.WhenSourceProtocol("MODBUS")));
        Assert.False(Matches(Rule.WhenSourceProtocol("mqtt")));
    }

    [Fact]
    public async Task Translator_names_the_rule_unless_named_first_and_a_rule_needs_a_translation()
    {
        var translator = new DelegateTranslator("upper", m => Tagged(m, "upper"));

        var rule = Rule.When(_ => true).TranslateUsing(translator).Build();
        Assert.Equal("upper", rule.Name);
        Assert.Equal("upper", (await rule.TranslateAsync(new ConversionMessage())).Headers["rule"]);
        Assert.Equal("mine", Rule.When(_ => true).WithName("mine").TranslateUsing(translator).Build().Name);
        Assert.Throws<InvalidOperationException>(() => Rule.When(_ => true).Build());
    }
}
