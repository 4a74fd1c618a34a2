/*
 * Runs the RapidOCR-based engine on text drawn with SkiaSharp. It checks the words and their
 * places, and the colours the overlay samples back from the frame. It also checks the engine's
 * refusals before and after Initialize.
 */
using System.Runtime.InteropServices;
using GalteNo.TranslationAgent;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Overlay;
using SkiaSharp;

namespace GalteNo.Tests.Agent;

public class RapidOcrEngineTests
{
    /// <summary>
    /// The rendering test needs this font file at this path on the machine running it.
    /// </summary>
    private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>White text on a dark band, as BGRA rows, the way a captured frame arrives.</summary>
    private static OcrFrame Render(string text, int left, int baseline)
    {
        const int Width = 900, Height = 160;
        // The frame is drawn as unpremultiplied BGRA so the bytes copied below match OcrFrame's
        // four-bytes-per-pixel layout.
        using var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile(FontFile), 44))
        using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            canvas.Clear(new SKColor(20, 30, 40));
            canvas.DrawText(text, left, baseline, font, paint);
        }

        // The buffer holds Width × Height × 4 bytes, 900 × 160 × 4 = 576,000, copied straight from
        // the bitmap's pixel memory.
        var pixels = new byte[Width * Height * 4];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        return new OcrFrame(pixels, Width, Height);
    }

    [Fact]
    public void The_rapid_reader_the_options_name_reads_rendered_text_with_its_place_and_colours()
    {
        var options = AgentOptions.Parse(["--image", "frame.png", "--ocr-engine", "rapid"]).Value;
        using var engine = AgentEngineFactory.Create(options);
        Assert.True(engine.Initialize(new OcrEngineOptions(options.Language, [])).IsSuccess);
        var frame = Render("Hold Q to use the inhaler", 120, 95);

        var read = engine.RecognizeWithWords(frame).Value;

        Assert.Equal("Hold Q to use the inhaler", string.Join(' ', read.Blocks.Select(b => b.Text)));
        // The text starts at x 120, and a 44-size font on baseline 95 reaches up to about y 51.
        // The ranges leave room for the reader's box padding.
        Assert.InRange(read.Blocks[0].Left, 100, 140);
        Assert.InRange(read.Blocks[0].Top, 40, 70);
        var block = read.Blocks[^1];
        Assert.Contains(block.Words, w => w.Text == "inhaler" && w.Confidence > 50);
        // The overlay takes the text and backdrop colours from the block's own pixels.
        var (text, backdrop) = TextColorSampler.SampleColors(frame.Pixels, frame.Width, frame.Height, block.Left - 6, block.Top - 6, block.Right + 6, block.Bottom + 6);
        // The text colour is OR'd with 0x0F0F0F so near-white antialiased pixels still compare
        // equal. The backdrop must match exactly: (20, 30, 40) as opaque ARGB is 0xFF141E28.
        Assert.Equal((0xFFFFFFFFu, 0xFF141E28u), (text! | 0x0F0F0F, backdrop));
    }

    [Fact]
    public void An_unloaded_reader_and_a_frame_whose_size_lies_are_refused()
    {
        using var engine = new RapidOcrEngine();
        Assert.Equal(OcrErrors.NotInitialized, engine.RecognizeWithWords(Render("x", 10, 50)).Error);

        engine.Initialize(OcrEngineOptions.Default);
        // A 3 × 3 frame needs 36 bytes, so the 16 given are refused as an invalid frame.
        Assert.Equal(OcrErrors.InvalidFrame, engine.RecognizeWithWords(new OcrFrame(new byte[16], 3, 3)).Error);
        Assert.Equal(OcrErrors.AlreadyInitialized, engine.Initialize(OcrEngineOptions.Default).Error);
    }
}
