namespace YysHelper.Core.Vision;

public sealed record MatchResult(
    string TemplateName,
    double Score,
    double CenterX,
    double CenterY,
    double ReferenceX,
    double ReferenceY,
    double AngleDegrees)
{
    public string? VariantId { get; init; }
    public string? VariantName { get; init; }
    public double TemplateWidth { get; init; }
    public double TemplateHeight { get; init; }
}
