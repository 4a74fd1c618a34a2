namespace GalteNo.AppServices;

/// <summary>
/// App-wide messages between services and view models. The launcher supplies the implementation.
/// </summary>
public interface IAppMessenger
{
    void Publish<TMessage>(TMessage message) where TMessage : class;

    /// <summary>The recipient is held weakly: a recipient that is collected stops receiving.</summary>
    void Subscribe<TMessage>(object recipient, Action<TMessage> handler) where TMessage : class;
}
