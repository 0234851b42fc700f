namespace YysHelper.Core.Scheduling;

/// <summary>
/// 请求启动任务时的同步返回结果（用于 UI 给出即时反馈）。
/// </summary>
public sealed record TaskStartResult(bool Success, string Message);
