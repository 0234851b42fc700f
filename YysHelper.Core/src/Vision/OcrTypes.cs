/*
 * Immutable OCR results in which each recognized line carries its bounding box and its word boxes,
 * and both expose their box center (for X=10, Width=20, CenterX is 20).
 */
namespace YysHelper.Core.Vision;

public sealed record OcrTextWord(string Text, double X, double Y, double Width, double Height)
{
    public double CenterX => X + Width / 2.0;
    public double CenterY => Y + Height / 2.0;
}

public sealed record OcrTextLine(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<OcrTextWord> Words)
{
    public double CenterX => X + Width / 2.0;
    public double CenterY => Y + Height / 2.0;
}
