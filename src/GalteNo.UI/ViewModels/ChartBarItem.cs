namespace GalteNo.UI.ViewModels;

/// <summary>One bar of an activity chart: its label, the seconds played, the texts shown, and its bucket index.</summary>
public sealed record ChartBarItem(string Label, double Seconds, string ValueText, string TooltipText, int Key);
