/*
 * Defines the contract an OCR engine meets, and the raw native entry points of one OCR library. An
 * IOcrEngine is set up with options and then turns frames into OcrOutcome values in three
 * variants; because it is IDisposable, its owner releases it. MortCoreInterop holds only P/Invoke
 * signatures and the two fixed-layout records that the native layout and word calls fill. Settings
 * passed through its setters are kept inside the native library between calls, not in managed
 * fields.
 */
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Ocr;

public interface IOcrEngine : IDisposable
{
    /// <summary>
    /// Readiness is exposed on its own so callers can check it before recognizing; the interface
    /// itself does not enforce that order.
    /// </summary>
    bool IsInitialized { get; }

    string EngineId { get; }

    bool ReportsConfidence { get; }

    /// <summary>
    /// Setup failure comes back as a Result value rather than an exception, so callers must check
    /// it before relying on the engine.
    /// </summary>
    Result Initialize(OcrEngineOptions options);

    /// <summary>
    /// All three recognition calls take the same OcrFrame and return the same outcome type wrapped
    /// in a Result, so failure is reported per frame.
    /// </summary>
    Result<OcrOutcome> Recognize(OcrFrame frame);

    Result<OcrOutcome> RecognizeWithLayout(OcrFrame frame);

    Result<OcrOutcome> RecognizeWithWords(OcrFrame frame);
}

internal static class MortCoreInterop
{
    /// <summary>
    /// Every import below shares this relative path, so moving the library means changing only this
    /// constant.
    /// </summary>
    internal const string DllPath = "DLL\\MORT_CORE.dll";

    /// <summary>
    /// Sequential layout with 4-byte packing fixes the field order and offsets. All nine fields are
    /// 4 bytes, so each array element is 36 bytes; reordering or adding a field breaks agreement
    /// with the native struct.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    internal struct LorvedexOcrLine
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
        internal float Confidence;
        internal int BlockIndex;
        internal int ParagraphIndex;
        internal int TextOffset;
        internal int TextLength;
    }

    /// <summary>
    /// Has the line record's fields plus LineIndex, giving ten 4-byte fields and a 40-byte element;
    /// the order must match the native side exactly.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    internal struct LorvedexOcrWord
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
        internal float Confidence;
        internal int BlockIndex;
        internal int ParagraphIndex;
        internal int LineIndex;
        internal int TextOffset;
        internal int TextLength;
    }

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void initOcr();

    /// <summary>
    /// With BestFitMapping off and ThrowOnUnmappableChar on, a path containing characters outside
    /// the ANSI code page throws ArgumentException instead of being silently mapped to look-alike
    /// characters.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    internal static extern void setTessdata([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string tessData, bool isUseJpnFlag);

    /// <summary>
    /// Only pointers cross the boundary, so the native side learns how many elements to read from
    /// size alone; each of the four arrays must hold at least size entries.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void setCutPoint(int[] newX, int[] newY, int[] newWidth, int[] newHeight, int size);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void SetExceptPoint(int[] newX, int[] newY, int[] newWidth, int[] newHeight, int size);

    /// <summary>
    /// Both char buffers are blittable UTF-16 arrays that the native code writes into directly. No
    /// capacity is passed for them, so their lengths depend on agreement with the native side. The
    /// pixel array is In/Out, so any change the native call makes to it is visible to the caller
    /// afterwards.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern void processOcrWithData(
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] char[] ocrBuffer,
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] char[] substitutedBuffer,
        int width,
        int height,
        int positionX,
        int positionY,
        [System.Runtime.InteropServices.In,
         System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] data);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void setAdvencedImgOption(bool newIsUseRGBFlag, bool newIsUseHSVFlag, bool newIsUseErodeFlag, float imgZoomSize, bool isUseThreshold, int thresholdValue);

    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    internal static extern void setUseDB(bool newIsUseDBFlag, bool isUsePartialDB, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string newDbFileText);

    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    internal static extern void setUseCheckSpelling(bool newIsUseCheckSpellingFlag, bool isMatchingWord, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string newDicFileText);

    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    internal static extern void SetIsDebugMode(bool isDebug, bool isShowReplace, bool isSaveCapture, bool isSaveCaptureResult);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void SetIsUseJpn(bool isUseJpn);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void SetRemoveSpace(bool isRemove);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void SetIsActiveWindow(bool isActiveWindow);

    /// <summary>
    /// Unlike processOcrWithData, this call receives the text buffer capacity and the maximum line
    /// count. The caller allocates both arrays and passes their lengths, and the native side fills
    /// the line records in place.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int LorvedexProcessOcrWithLayout(
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] char[] textBuffer,
        int textBufferChars,
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] LorvedexOcrLine[] lines,
        int maxLines,
        int width,
        int height,
        int positionX,
        int positionY,
        [System.Runtime.InteropServices.In,
         System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] data);

    /// <summary>
    /// Word-level counterpart of the layout call, taking the same buffer and capacity arguments but
    /// filling LorvedexOcrWord records, bounded by maxWords.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int LorvedexProcessOcrWithWords(
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] char[] textBuffer,
        int textBufferChars,
        [System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] LorvedexOcrWord[] words,
        int maxWords,
        int width,
        int height,
        int positionX,
        int positionY,
        [System.Runtime.InteropServices.In,
         System.Runtime.InteropServices.Out,
         System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] data);

    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void ClearOcrColorSet();

    /// <summary>
    /// Only a pointer is passed, so size must not exceed colorList.Length.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void AddOcrColorSet(int[] colorList, int size);
}
