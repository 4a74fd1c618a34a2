/*
 * Wraps the shared default WeakReferenceMessenger behind IAppMessenger, so every publish,
 * subscribe and unsubscribe goes through one process-wide messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using GalteNo.AppServices;

namespace GalteNo.UI.Services;

/// <summary>WeakReferenceMessenger holds weak references to its recipients.</summary>
internal sealed class AppMessenger : IAppMessenger
{
    private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;

    public void Publish<TMessage>(TMessage message) where TMessage : class => _messenger.Send(message);

    /// <summary>
    /// Adapts the handler to the messenger's two-argument callback and discards the recipient
    /// argument.
    /// </summary>
    public void Subscribe<TMessage>(object recipient, Action<TMessage> handler) where TMessage : class =>
        _messenger.Register<TMessage>(recipient, (_, message) => handler(message));

    /// <summary>
    /// Removes every registration the recipient holds, for all message types.
    /// </summary>
    public void Unsubscribe(object recipient) => _messenger.UnregisterAll(recipient);
}
