namespace GalteNo.TranslationAgent.Capture;

/// <summary>یک فریم کپی‌شده از پنجره به‌همراه ابعاد محتوا و آفست برش.</summary>
public sealed record CapturedFrame(
    byte[] Pixels,
    int Width,
    int Height,
    int ContentWidth,
    int ContentHeight,
    int CropX,
    int CropY);
