using System;
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;

namespace GalteNo.UI.Services;

/// <summary>The notification panel and its entries.</summary>
public interface INotificationUi
{
    void OpenDetail(AppNotification notification);

    void RunAction(AppNotification notification);

    void TogglePanel();

    void ClosePanel();
}

/// <summary>Starting the launcher with Windows.</summary>
public interface IStartupRegistration
{
    /// <summary>Argument passed when the launcher starts with Windows.</summary>
    public const string TrayArgument = "--tray";

    bool IsEnabled { get; }

    bool SetEnabled(bool enabled);
}

/// <summary>The theme the launcher applies.</summary>
public interface IThemeManager
{
    EffectiveTheme Current { get; }

    /// <summary>
    /// Read Current again inside the handler.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// Call Initialize once at startup, before anything depends on Current.
    /// </summary>
    void Initialize();
}
