/*
 * Shared helpers for the test project. They find the stubs folder and put it first on PATH, give
 * each caller a fresh device-state folder through an environment variable, start stub servers,
 * build grayscale noise and drawn PNG images, and poll for conditions. PATH and the device-state
 * variable are process-wide, so the assembly attribute turns off parallel test runs and tests
 * cannot overwrite each other's settings.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YysHelper.Tests;

/// <summary>Puts the stand-ins of stubs/ on PATH and gives each test class a fresh stand-in device.</summary>
public static class TestEnv
{
    /// <summary>
    /// The static constructor sets this once, before any member of the class is used.
    /// </summary>
    public static string Stubs { get; }

    static TestEnv()
    {
        // Walks up from the build output until a folder holds stubs/adb. If the root is reached
        // first, Parent is null and the next iteration throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "adb"))) dir = dir.Parent!;
        Stubs = Path.Combine(dir.FullName, "stubs");
        // Prepending lets the stub executables take precedence over tools of the same name later
        // on PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string NewDevice()
    {
        // A GUID folder per call gives a fresh state folder. The variable is process-wide, so the
        // latest call decides which folder is used.
        var state = Path.Combine(Path.GetTempPath(), "yys-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(state);
        Environment.SetEnvironmentVariable("YYS_DEVICE_STATE", state);
        return state;
    }

    /// <summary>
    /// Reads the variable set by NewDevice. Without it, Path.Combine receives null and throws.
    /// </summary>
    public static string DeviceFile(string name) => Path.Combine(Environment.GetEnvironmentVariable("YYS_DEVICE_STATE")!, name);

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system choose an unused port, which is read back
        // before the listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a Python stand-in server of stubs/ and waits until its port answers.</summary>
    public static Process StartServer(string name, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Stubs, name)) { UseShellExecute = false };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        var process = Process.Start(psi)!;
        // The port is read from the last argument, so callers must pass it last.
        var port = int.Parse(args[^1]);
        // Tries up to 100 connects 50 ms apart, about five seconds, and returns on the first that
        // succeeds.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return process; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        throw new InvalidOperationException(name + " did not start");
    }

    /// <summary>Seeded gray noise: a background on which a noise patch is distinctive.</summary>
    public static byte[] Noise(int width, int height, int seed)
    {
        var pixels = new byte[width * height];
        // A fixed seed yields the same bytes on every call, so tests can rebuild an identical
        // screen.
        new Random(seed).NextBytes(pixels);
        return pixels;
    }

    public static void Paste(byte[] image, int width, byte[] patch, int patchWidth, int x, int y)
    {
        // The patch height comes from its length. Array.Copy throws if a row runs past the end of
        // the image.
        var patchHeight = patch.Length / patchWidth;
        for (var row = 0; row < patchHeight; row++)
            Array.Copy(patch, row * patchWidth, image, (y + row) * width + x, patchWidth);
    }

    public static byte[] GrayPng(byte[] pixels, int width)
    {
        var height = pixels.Length / width;
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        // Rows are padded to Stride bytes, so each pixel goes at y * Stride + x * 3, with the same
        // gray value in all three channels.
        var raw = new byte[data.Stride * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                raw[y * data.Stride + x * 3] = raw[y * data.Stride + x * 3 + 1] = raw[y * data.Stride + x * 3 + 2] = pixels[y * width + x];
        Marshal.Copy(raw, 0, data.Scan0, raw.Length);
        bitmap.UnlockBits(data);
        return Save(bitmap);
    }

    public static byte[] Draw(int width, int height, Action<Graphics> draw)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap)) draw(graphics);
        return Save(bitmap);
    }

    /// <summary>White text in a CJK font on a dark banner.</summary>
    public static void Banner(Graphics g, Rectangle rect, string text, float size)
    {
        g.FillRectangle(new SolidBrush(Color.FromArgb(30, 30, 40)), rect);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("WenQuanYi Zen Hei", size, GraphicsUnit.Pixel);
        // The text is centred vertically by taking 1.4 times the pixel size as the line height.
        // For an 85-pixel banner at size 40, the top offset is (85 - 56) / 2 = 14.5.
        g.DrawString(text, font, Brushes.White, rect.X + 20, rect.Y + (rect.Height - size * 1.4f) / 2);
    }

    private static byte[] Save(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        // TickCount64 counts milliseconds since startup, so wall-clock changes do not move the
        // deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        // One last check after the deadline, so a condition met during the final sleep still
        // counts.
        return condition();
    }
}
