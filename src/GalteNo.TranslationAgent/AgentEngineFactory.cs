using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Ocr;

namespace GalteNo.TranslationAgent;

/// <summary>
/// The OCR engine the options name, read twice per frame when dual pass is on.
/// </summary>
internal static class AgentEngineFactory
{
    public static IOcrEngine Create(AgentOptions options)
    {
        IOcrEngine engine = options.OcrEngine switch
        {
            TranslationOcrEngine.Tesseract => new MortCoreOcrEngine(),
            TranslationOcrEngine.Rapid => new RapidOcrEngine(),
            _ => new WindowsOcrEngine(),
        };
        return options.DualPass ? new DualPassOcrEngine(engine) : engine;
    }
}
