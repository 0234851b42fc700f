using System.Text.Json.Serialization;

namespace YysHelper.Core.Flow;

/// <summary>回放步骤类型（对应 RecordedFlowStep.Type）。</summary>
public static class RecordedFlowKinds
{
    public const string Click = "click";
    public const string Swipe = "swipe";
    public const string Tap = "tap";
}
