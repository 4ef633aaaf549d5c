/*
 * Lifecycle states reported by a conversion instance's Status property.
 */
namespace ProtocolConversion.Core.Instances;

/// <summary>转换实例状态。</summary>
public enum ConversionInstanceStatus {
    Created,
    Running,
    Stopped,
    Disposed
}
