using ProtocolConversion.Abstractions.Translation;

namespace ProtocolConversion.Core.Routing;

/// <summary>
/// 路由：把源端点收到的消息按规则翻译后发送到一组目标端点；未命中任何规则时按 <see cref="Unmatched"/> 处理。
/// </summary>
public sealed record MessageRoute(
    string Name,
    MessageEndpoint Source,
    IReadOnlyList<MessageEndpoint> Targets,
    IReadOnlyList<ITranslationRule> Rules,
    UnmatchedMessageBehavior Unmatched = UnmatchedMessageBehavior.PassThrough);
