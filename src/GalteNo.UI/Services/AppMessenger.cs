using CommunityToolkit.Mvvm.Messaging;
using GalteNo.AppServices;

namespace GalteNo.UI.Services;

/// <summary>
/// Wraps CommunityToolkit's app-wide WeakReferenceMessenger behind AppServices so
/// ViewModels and services see only GalteNo.AppServices, never the toolkit:
/// weak references mean no leak when a view disappears.
/// </summary>
internal sealed class AppMessenger : IAppMessenger
{
    /// <summary>
    /// Default is process-wide, so every instance shares one messenger and one set of
    /// subscriptions.
    /// </summary>
    private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;

    public void Publish<TMessage>(TMessage message) where TMessage : class
        => _messenger.Send(message);

    public void Subscribe<TMessage>(object recipient, Action<TMessage> handler) where TMessage : class
        => _messenger.Register<TMessage>(recipient, (_, message) => { handler(message); });

    /// <summary>
    /// Removes the recipient's subscriptions for every message type.
    /// </summary>
    public void Unsubscribe(object recipient) => _messenger.UnregisterAll(recipient);
}
