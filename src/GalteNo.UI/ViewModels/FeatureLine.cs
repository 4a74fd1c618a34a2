namespace GalteNo.UI.ViewModels;

/// <summary>One line of the About page's feature list: the feature, how mature it is, and a plain note.</summary>
public sealed record FeatureLine(string Title, FeatureStage Stage, string Note);
