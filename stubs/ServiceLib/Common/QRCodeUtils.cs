// Stand-in for the engine library's QR code helper (ServiceLib.Common.QRCodeUtils): makes a QR code
// PNG with QRCoder and reads one back from an image file with ZXing.Net (pixels decoded by SkiaSharp).
using QRCoder;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace ServiceLib.Common;

public static class QRCodeUtils
{
    /// <summary>The QR code of a text as PNG bytes.</summary>
    public static byte[]? GenQRCode(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }

    /// <summary>The text of the first QR code found in an image file (PNG, JPEG, BMP, WebP), or null.</summary>
    public static string? ParseBarcode(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            using var src = SKBitmap.Decode(path);
            if (src == null)
                return null;
            using var bmp = src.ColorType == SKColorType.Bgra8888 ? src.Copy() : src.Copy(SKColorType.Bgra8888);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] },
            };
            var lum = new RGBLuminanceSource(bmp.Bytes, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            return reader.Decode(lum)?.Text;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ParseBarcode", ex);
            return null;
        }
    }
}
