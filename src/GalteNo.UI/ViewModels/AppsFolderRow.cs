/*
 * Display row for a folder with a fixed title, hint and path, plus an observable size text that
 * starts as a placeholder.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

public sealed partial class AppsFolderRow(string title, string hint, string path) : ObservableObject
{
    public string Title { get; } = title;
    public string Hint { get; } = hint;
    public string Path { get; } = path;

    [ObservableProperty]
    private string _sizeText = "در حال محاسبه…";
}
