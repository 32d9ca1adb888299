// Stand-in for Acr.UserDialogs: alerts, confirms, prompts and toasts shown on the stand-in phone's text screen.
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;

namespace Acr.UserDialogs
{
    public enum InputType { Default, Name, Number, DecimalNumber, Email, Password, Phone }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
        public InputType InputType { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Init ignores its activity, which Acr.UserDialogs uses to show its dialogs.
    /// </summary>
    public class UserDialogs
    {
        public static UserDialogs Instance { get; private set; }

        /// <summary>Joins the dialogs to the activity's screen.</summary>
        public static void Init(Android.App.Activity activity) { Instance = new UserDialogs(); }

        public void Alert(string message, string title = null, string okText = null)
        {
            _ = Screen.Ask("[alert] " + (title == null ? "" : title + ": ") + message + " [" + (okText ?? "OK") + "]");
        }

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            okText = okText ?? "OK";
            string answer = await Screen.Ask("[confirm] " + (title == null ? "" : title + ": ") + message + " [" + okText + " / " + (cancelText ?? "Cancel") + "]");
            return answer != null && (answer.Trim() == okText || answer.Trim().ToLowerInvariant() == "yes" || answer.Trim().ToLowerInvariant() == "y");
        }

        /// <summary>The next line is the typed text; an empty line or the cancel text cancels.</summary>
        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            string answer = await Screen.Ask("[prompt] " + config.Title + (string.IsNullOrEmpty(config.Text) ? "" : " (" + config.Text + ")") + " [type text, empty line = " + config.CancelText + "]");
            // Empty text or the cancel text counts as cancel here; in Acr.UserDialogs, Ok only
            // tells whether OK was pressed, even with empty text.
            bool ok = !string.IsNullOrEmpty(answer) && answer != config.CancelText;
            return new PromptResult(ok, ok ? answer : "");
        }

        public void Toast(string message) { Screen.Print("[toast] " + message); }
    }
}
