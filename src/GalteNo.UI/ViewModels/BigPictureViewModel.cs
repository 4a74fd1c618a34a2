using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The Big Picture shell: it has no web area, so a web page asked for there shows a notice
/// instead; Exit returns to the mouse interface.
/// </summary>
public sealed partial class BigPictureViewModel(IBigPictureMode mode) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _unavailablePath;

    public bool HasNotice => UnavailablePath is not null;

    public string NoticeText => "این صفحه در حالت Big Picture در دسترس نیست. برای دیدنش از این حالت خارج شوید.";

    public void ShowUnavailable(string path) => UnavailablePath = path;

    [RelayCommand]
    private void DismissNotice() => UnavailablePath = null;

    [RelayCommand]
    private void Exit()
    {
        UnavailablePath = null;
        mode.Exit();
    }
}
