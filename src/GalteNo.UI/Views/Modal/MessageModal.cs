/*
 * Static entry points for message dialogs: Show displays an OK-only dialog of the given kind, and
 * Confirm shows a question with OK and Cancel, waits for it to close and returns true only when OK
 * was chosen.
 */
namespace GalteNo.UI.Views.Modal
{
    public static class MessageModal
    {
        public static void Show(string title, string message, MessageKind kind = MessageKind.Info, string okText = "باشه")
        {
            ModalWindow.PlaceOver(new MessageModalWindow(title, message, kind, okText, cancelText: null, danger: false));
        }

        public static bool Confirm(
            string title,
            string message,
            string okText = "تأیید",
            string cancelText = "انصراف",
            bool danger = false)
        {
            var window = new MessageModalWindow(title, message, MessageKind.Question, okText, cancelText, danger);
            ModalWindow.PlaceOver(window);
            return window.Answer;
        }
    }
}
