/*
 * Choices for a message that matches no rule: pass through, drop, or error.
 */
namespace ProtocolConversion.Core.Routing;

/// <summary>消息未命中任何规则时的处理策略。</summary>
public enum UnmatchedMessageBehavior {
    PassThrough,
    Drop,
    Error
}
