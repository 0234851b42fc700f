/*
 * Declares immutable request and response shapes for the web host's workbench API: flow metadata,
 * template details, a captured frame with its size and a Base64 string, capture and delete
 * requests, and OCR status.
 */
namespace YysHelper.WebHost;

/// <summary>
/// Each record here is positional and sealed, so callers must pass constructor arguments in
/// declaration order, and two instances with equal property values compare equal.
/// </summary>
public sealed record WorkbenchFlowMetaDto(
    IReadOnlyList<WorkbenchParamOptionDto> StepTypes,
    IReadOnlyList<string> Templates);

public sealed record WorkbenchTemplateDto(
    string Name,
    string Description,
    bool Required,
    string TaskId,
    double Threshold,
    bool Exists,
    int VariantCount,
    int ExistingVariantCount);

public sealed record WorkbenchFrameDto(
    string FrameToken,
    int Width,
    int Height,
    string PngBase64);

public sealed record WorkbenchCaptureRequestDto(
    string FrameToken,
    int X,
    int Y,
    int W,
    int H,
    string Name,
    string VariantName,
    double Threshold);

public sealed record WorkbenchDeleteTemplateRequestDto(string Name);

public sealed record WorkbenchOcrStatusDto(
    bool Running,
    int LastSaved,
    string LastSummary,
    IReadOnlyList<string> LastFailures);
