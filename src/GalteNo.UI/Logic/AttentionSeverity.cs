namespace GalteNo.UI;

/// <summary>The levels an attention item's <c>Severity</c> number stands for.</summary>
public static class AttentionSeverity
{
    public const int Info = 0;
    public const int Warning = 1;
    public const int Critical = 2;
}
