using System.Globalization;
using SkiaSharp;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// Writes every image handed to the OCR engine to disk as a PNG, under
/// <c>ocr-input-dumps\&lt;time&gt;</c>, with one line per image in <c>coordinates.log</c>
/// saying where it came from.
/// </summary>
internal sealed class OcrInputDump
{
    private readonly object _gate = new();
    private int _count;

    private OcrInputDump(string directory) => Directory = directory;

    public string Directory { get; }

    /// <summary>A new dump folder under the working directory.</summary>
    public static OcrInputDump Create()
    {
        var directory = Path.GetFullPath(Path.Combine("ocr-input-dumps", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)));
        System.IO.Directory.CreateDirectory(directory);
        return new OcrInputDump(directory);
    }

    /// <summary>Saves one BGRA image (rows of width × 4 bytes) and its note.</summary>
    public void Save(byte[] bgra, int width, int height, string note)
    {
        lock (_gate)
        {
            var name = $"{++_count:D5}.png";
            using (var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul)))
            {
                System.Runtime.InteropServices.Marshal.Copy(bgra, 0, bitmap.GetPixels(), width * height * 4);
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                using var file = File.Create(Path.Combine(Directory, name));
                data.SaveTo(file);
            }

            File.AppendAllText(Path.Combine(Directory, "coordinates.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {name} {width}x{height} {note}{Environment.NewLine}");
        }
    }
}
