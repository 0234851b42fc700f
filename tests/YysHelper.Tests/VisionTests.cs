/*
 * Tests the vision layer on synthetic images. A seeded 80x60 noise patch is saved as the template
 * PNG and pasted into a seeded 1280x720 noise screen, so only the pasted places match. Engine
 * builds a HalconVisionEngine with that one template at a chosen threshold, and Screen builds a
 * screen PNG with patches at given top-left corners. Further tests cover PNG cropping and
 * thumbnails, star-row counting on drawn circles, and OCR of rendered text.
 */
using System.Drawing;
using YysHelper.Core.Vision;
using Xunit;

namespace YysHelper.Tests;

public sealed class VisionTests : IDisposable
{
    private const int W = 1280, H = 720, PatchW = 80, PatchH = 60;
    private readonly string _dir = Directory.CreateTempSubdirectory("yys-vision").FullName;
    /// <summary>
    /// The patch and the background use different seeds, so the patch does not already occur in the
    /// screen.
    /// </summary>
    private readonly byte[] _patch = TestEnv.Noise(PatchW, PatchH, 7);

    private (HalconVisionEngine Engine, TemplateDefinition Template) Engine(double threshold = 0.8)
    {
        var file = Path.Combine(_dir, "target.png");
        File.WriteAllBytes(file, TestEnv.GrayPng(_patch, PatchW));
        // Each call rewrites the same target.png, so two engines in one test load the same image.
        var template = new TemplateDefinition { Name = "test.target", File = "target.png", FullPath = file, Threshold = threshold };
        var engine = new HalconVisionEngine(W, H);
        engine.LoadTemplates([template]);
        return (engine, template);
    }

    private byte[] Screen(params (int X, int Y)[] places)
    {
        var image = TestEnv.Noise(W, H, 1);
        foreach (var (x, y) in places) TestEnv.Paste(image, W, _patch, PatchW, x, y);
        return TestEnv.GrayPng(image, W);
    }

    [Fact]
    public void TemplateIsFoundWhereDrawnAndNowhereElse()
    {
        var (engine, _) = Engine();
        using var frame = engine.CreateFrame(Screen((400, 300)));
        var match = engine.Find(frame, "test.target");
        Assert.NotNull(match);
        // A patch at 400,300 of size 80x60 has its centre at about 440,330, and the ranges allow a
        // pixel or two of offset.
        Assert.InRange(match.CenterX, 438, 441);
        Assert.InRange(match.CenterY, 328, 331);
        Assert.True(match.Score > 0.95);
        using var empty = engine.CreateFrame(Screen());
        Assert.Null(engine.Find(empty, "test.target"));
        // An unknown template name gives null rather than an exception.
        Assert.Null(engine.Find(frame, "unknown.template"));

        // A removed template is gone from every device resolution seen before.
        using var small = engine.CreateFrame(TestEnv.GrayPng(TestEnv.Noise(W / 2, H / 2, 2), W / 2));
        // This search on a 640x360 frame only ensures the template exists at a second resolution
        // before it is removed.
        engine.Find(small, "test.target");
        engine.RemoveTemplate("test.target");
        Assert.Null(engine.Find(frame, "test.target"));
    }

    [Fact]
    public void ThresholdSearchRegionAndFindAllLimitMatches()
    {
        var image = TestEnv.Noise(W, H, 1);
        // Adds a repeating offset from -36 to +36 in steps of 12 to each byte, clamped to 0..255,
        // so the copy resembles the patch without matching it exactly.
        var noisy = _patch.Select((value, i) => (byte)Math.Clamp(value + (i % 7 - 3) * 12, 0, 255)).ToArray();
        TestEnv.Paste(image, W, noisy, PatchW, 100, 100);
        // Both engines load the same file. Threshold 0.99 rejects the altered copy that 0.8
        // accepts.
        var (strict, _) = Engine(0.99);
        var (loose, _) = Engine(0.8);
        using var frame = loose.CreateFrame(TestEnv.GrayPng(image, W));
        Assert.NotNull(loose.Find(frame, "test.target"));
        Assert.Null(strict.Find(frame, "test.target"));

        using var three = loose.CreateFrame(Screen((100, 100), (600, 200), (900, 500)));
        // The region 300,300 200x100 covers none of the three patches, while 550,150 200x150
        // contains the one at 600,200.
        Assert.Null(loose.Find(three, "test.target", [300, 300, 200, 100]));
        Assert.NotNull(loose.Find(three, "test.target", [550, 150, 200, 150]));
        var all = loose.FindAll(three, "test.target", [0, 0, W, H], 8);
        Assert.Equal(3, all.Count);
        // Within 0,0 700x400, the patch at 600,200 with centre x 640 is the only match right of x
        // 600, and the patch at 900,500 lies outside.
        Assert.Single(loose.FindAll(three, "test.target", [0, 0, 700, 400], 8), m => m.CenterX > 600);
    }

    [Fact]
    public void VerifyTemplateScoresACropAgainstItsFrame()
    {
        var (engine, _) = Engine();
        var screen = Screen((200, 150));
        var crop = Path.Combine(_dir, "crop.png");
        // The crop is exactly the pasted patch, so it scores near 1 against its own screen and
        // below 0.5 against a screen without it.
        File.WriteAllBytes(crop, PngCrop.Crop(screen, new Rectangle(200, 150, PatchW, PatchH)));
        Assert.True(engine.VerifyTemplate(crop, screen) > 0.95);
        Assert.True(engine.VerifyTemplate(crop, Screen()) < 0.5);
        Assert.True(engine.SelfCheck().Ok);
    }

    [Fact]
    public void StarRowDetectorCountsFilledSlots()
    {
        var png = TestEnv.Draw(400, 100, g =>
        {
            g.Clear(Color.White);
            // Six circles 24 pixels apart: the first four in orange, the last two dark gray. So
            // four count as filled and the pitch is about 24.
            for (var slot = 0; slot < 6; slot++)
                using (var brush = new SolidBrush(slot < 4 ? Color.FromArgb(230, 110, 40) : Color.FromArgb(90, 80, 80)))
                    g.FillEllipse(brush, 50 + slot * 24, 40, 16, 16);
        });
        var row = Assert.Single(StarRowDetector.Detect(png));
        Assert.Equal(4, row.FilledCount);
        Assert.InRange(row.Pitch, 23, 25);
        // A blank image yields no row at all.
        Assert.Empty(StarRowDetector.Detect(TestEnv.Draw(400, 100, g => g.Clear(Color.White))));
    }

    [Fact]
    public void PngHelpersCropAndFingerprintFrames()
    {
        var screen = Screen((10, 10));
        // The rectangle runs past the 1280x720 edge and is clipped. Starting at 1200,700, only 80
        // by 20 pixels remain.
        var crop = PngCrop.Crop(screen, new Rectangle(1200, 700, 200, 200));
        Assert.Equal(new Size(80, 20), YysHelper.Core.Device.PngSize.Read(crop));
        // A rectangle entirely outside the image gives an empty array.
        Assert.Empty(PngCrop.Crop(screen, new Rectangle(2000, 2000, 10, 10)));
        // Identical screens give equal thumbnails, and moving the patch changes the thumbnail.
        // Bytes that are not a PNG give null.
        Assert.Equal(OcrFrameCache.BuildThumb(screen), OcrFrameCache.BuildThumb(Screen((10, 10))));
        Assert.NotEqual(OcrFrameCache.BuildThumb(screen), OcrFrameCache.BuildThumb(Screen((600, 300))));
        Assert.Null(OcrFrameCache.BuildThumb([1, 2, 3]));
    }

    [Fact]
    public void OcrReadsARenderedLineAndLimitToastIsDetected()
    {
        Assert.True(WindowsOcrReader.IsAvailable);
        var png = TestEnv.Draw(W, H, g =>
        {
            g.Clear(Color.FromArgb(120, 140, 160));
            TestEnv.Banner(g, new Rectangle(290, 200, 700, 85), "次数已达本日上限", 40);
        });
        // Only the banner rectangle is read, and the returned line position is checked in screen
        // coordinates inside that banner.
        var lines = OcrLineReader.ReadMerged(png, new Rectangle(290, 200, 700, 85), bypassCache: true);
        var line = Assert.Single(lines, item => item.Text == "次数已达本日上限");
        Assert.InRange(line.X, 290, 400);
        Assert.InRange(line.Y, 200, 240);
        // The toast detector scans the whole frame and returns the text it matched, and null on a
        // frame without the banner.
        Assert.Equal("次数已达本日上限", new LimitToastDetector().Detect(png, W, H));
        var plain = TestEnv.Draw(W, H, g => g.Clear(Color.FromArgb(120, 140, 160)));
        Assert.Null(new LimitToastDetector().Detect(plain, W, H));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
