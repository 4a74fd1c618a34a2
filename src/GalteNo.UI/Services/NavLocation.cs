using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.Domain.Settings;

namespace GalteNo.UI.Services;

/// <summary>یک جا در ناوبری.</summary>
internal sealed record NavLocation(
    NavKind Kind,
    string Section = "",
    string Path = "",
    int ContentId = 0);
