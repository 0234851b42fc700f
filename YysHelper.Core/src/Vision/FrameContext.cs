/*
 * Holds one captured frame: its PNG bytes, a HALCON image it owns, and the device and reference
 * sizes used to map reference coordinates onto the device. Dispose releases the image only once.
 */
using HalconDotNet;

namespace YysHelper.Core.Vision;

public sealed class FrameContext : IDisposable
{
    private bool _disposed;

    internal FrameContext(byte[] png, int deviceWidth, int deviceHeight, int referenceWidth, int referenceHeight, HObject image)
    {
        Png = png;
        DeviceWidth = deviceWidth;
        DeviceHeight = deviceHeight;
        ReferenceWidth = referenceWidth;
        ReferenceHeight = referenceHeight;
        Image = image;
    }

    internal HObject Image { get; }

    public byte[] Png { get; }
    public int DeviceWidth { get; }
    public int DeviceHeight { get; }
    public int ReferenceWidth { get; }
    public int ReferenceHeight { get; }

    /// <summary>
    /// Scales linearly by the width ratio: with reference width 1280 and device width 1920, x 640
    /// becomes 640 * 1920 / 1280 = 960.
    /// </summary>
    public double ToDeviceX(double referenceX) => referenceX * DeviceWidth / ReferenceWidth;
    public double ToDeviceY(double referenceY) => referenceY * DeviceHeight / ReferenceHeight;

    public void Dispose()
    {
        // Repeat Dispose calls return here, so the image is never disposed twice.
        if (_disposed) return;
        _disposed = true;
        Image.Dispose();
    }
}
