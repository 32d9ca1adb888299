// Stand-in for the phone itself: launches the app's main activity, shows the top page on the text screen and
// takes input lines as touches or as answers to questions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using global::Android.App;
using Xamarin.CommunityToolkit.UI.Views;

namespace Xamarin.Forms.Platform.Android
{
    public static class Phone
    {
        internal static MainLoop Loop = new MainLoop();
        internal static volatile bool Killed;
        static readonly Queue<TaskCompletionSource<string>> questions = new Queue<TaskCompletionSource<string>>();
        static bool running;
        static Page shownPage;
        static Element shownTop;
        static string shownText;

        /// <summary>Launches the app's MainLauncher activity and takes input lines as touches until quit, end of input or KillProcess.</summary>
        public static void Run(Assembly app, TextReader input, TextWriter output)
        {
            var activityType = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var oldContext = SynchronizationContext.Current;
            Screen.Out = TextWriter.Synchronized(output);
            Loop = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(Loop);
            Killed = false;
            running = true;
            lock (questions)
                questions.Clear();
            Popup.OpenPopups.Clear();
            Application.Current = null;
            shownPage = null;
            shownTop = null;
            shownText = null;
            try
            {
                Loop.Post(() =>
                {
                    ((FormsAppCompatActivity)Activator.CreateInstance(activityType)).Create();
                    Application.Current?.SendStart();
                });
                Settle();
                Refresh(false);
                while (!Killed)
                {
                    var next = Task.Run(input.ReadLine);
                    Loop.RunUntil(() => { Refresh(false); return next.IsCompleted; });
                    if (Killed)
                        break;
                    string line = next.Result;
                    if (line == null)
                    {
                        for (int i = 0; i < 10 && Answer(null); i++)
                            Settle();
                        break;
                    }
                    bool asked;
                    lock (questions)
                        asked = questions.Count > 0;
                    if (!asked && line.Trim() == "quit")
                        break;
                    Loop.Run(() => { if (!Answer(line)) Touch(line.Trim()); });
                    Settle();
                    Refresh(true);
                }
                if (Killed)
                    Screen.Print("[app closed]");
            }
            finally
            {
                running = false;
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        /// <summary>Ends the app (Android.OS.Process.KillProcess): Run stops and returns.</summary>
        internal static void Kill() { Killed = true; }

        internal static Task<string> Ask()
        {
            // Outside Run every question gets null at once, whereas a real dialog waits for the
            // user.
            if (!running)
                return Task.FromResult<string>(null);
            var answer = new TaskCompletionSource<string>();
            lock (questions)
                questions.Enqueue(answer);
            return answer.Task;
        }

        static bool Answer(string line)
        {
            TaskCompletionSource<string> question;
            lock (questions)
                if (!questions.TryDequeue(out question))
                    return false;
            question.SetResult(line);
            return true;
        }

        /// <summary>Runs posted work until nothing new has come for 100 ms (at most 3 s).</summary>
        static void Settle()
        {
            long start = MainLoop.Now;
            Loop.RunUntil(() => MainLoop.Now - Loop.LastWork >= 100 || MainLoop.Now - start > 3000);
        }

        /// <summary>The top thing: the open popup, else the top modal page, else the current page; page = the page under any popup.</summary>
        static Element Top(out Page page)
        {
            page = Application.Current?.MainPage;
            if (page == null)
                return null;
            var modals = page.Navigation.ModalStack;
            var pages = new List<Page> { page }.Concat(modals).ToList();
            page = pages[pages.Count - 1];
            foreach (var p in pages.Concat(pages.OfType<NavigationPage>().SelectMany(n => n.Navigation.NavigationStack)))
                p.IsPlatformEnabled = true;
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
            {
                page = container.CurrentPage;
                page.IsPlatformEnabled = true;
            }
            return Popup.OpenPopups.Count > 0 ? Popup.OpenPopups[Popup.OpenPopups.Count - 1] : page;
        }

        /// <summary>Raises Appearing on a newly shown page; prints the screen when the top changed (or, after a touch, when it looks different).</summary>
        static void Refresh(bool afterTouch)
        {
            var top = Top(out Page page);
            if (page != shownPage)
            {
                var old = shownPage;
                shownPage = page;
                if (page != null)
                    Screen.Attach(page);
                Loop.Run(() => { old?.SendDisappearing(); page?.SendAppearing(); });
                top = Top(out page);
            }
            if (top == null || (top == shownTop && !afterTouch))
                return;
            string text = Screen.Render(top);
            if (top != shownTop || text != shownText)
                Screen.Print(text);
            shownTop = top;
            shownText = text;
        }

        static void Touch(string line)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "";
            string arg = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
            var top = Top(out _);
            switch (verb)
            {
                case "show":
                    if (top != null)
                        Screen.Print(shownText = Screen.Render(shownTop = top));
                    return;
                case "wait" when double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    long until = MainLoop.Now + (long)(seconds * 1000);
                    Loop.RunUntil(() => MainLoop.Now >= until);
                    return;
                case "back":
                    Back(top);
                    return;
                case "tap" when arg != "":
                    Tap(Find(top, arg), arg);
                    return;
                case "type" when words.Length >= 2:
                    Type(Find(top, words[1]), words[1], words.Length > 2 ? words[2] : "");
                    return;
                case "toggle" when arg != "":
                    Toggle(Find(top, arg), arg);
                    return;
                case "pick" when words.Length == 3 && int.TryParse(words[2], out int n):
                    Pick(Find(top, words[1]), words[1], n);
                    return;
            }
            Screen.Print("?? unknown touch: " + line + " (tap, type, toggle, pick, back, wait, show, quit)");
        }

        /// <summary>The visible elements under e in tree order, list rows included.</summary>
        static IEnumerable<Element> Visible(Element e)
        {
            if (e == null || (e is VisualElement ve && !ve.IsVisible))
                yield break;
            yield return e;
            var children = e is ListView list
                ? Screen.Items(list).Select(r => (Element)(r.cell as ViewCell)?.View)
                : Screen.Children(e);
            foreach (var child in children)
                foreach (var d in Visible(child))
                    yield return d;
        }

        static Element Find(Element top, string name)
        {
            var all = Visible(top).ToList();
            var found = all.FirstOrDefault(e => e.StyleId == name)
                ?? all.FirstOrDefault(e => string.Equals(Screen.Shown(e)?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                Screen.Print("?? nothing named or showing \"" + name + "\"");
            return found;
        }

        static void Tap(Element e, string name)
        {
            for (; e != null && !(e is Page) && !(e is Popup); e = e.Parent)
            {
                if (e is VisualElement ve && !ve.IsEnabled)
                {
                    Screen.Print("?? " + name + " is disabled");
                    return;
                }
                if (e is IButtonController b)
                {
                    // Raises only Clicked and the button's command; a touch on Android also raises
                    // Pressed and Released.
                    b.SendClicked();
                    return;
                }
                if (e is Switch)
                {
                    Toggle(e, name);
                    return;
                }
                var tap = e is View v ? v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() : null;
                if (tap != null)
                {
                    tap.SendTapped((View)e);
                    return;
                }
            }
            if (e != null)
                Screen.Print("?? " + name + " cannot be tapped");
        }

        static void Type(Element e, string name, string text)
        {
            if (e is Entry entry && entry.IsEnabled && !entry.IsReadOnly)
            {
                // Sets the whole text at once and raises Completed, whereas on a phone each
                // keystroke changes Text and Completed comes only from the return key.
                entry.Text = text;
                entry.SendCompleted();
            }
            else if (e != null)
                Screen.Print("?? " + name + " takes no text");
        }

        static void Toggle(Element e, string name)
        {
            if (e is Switch s && s.IsEnabled)
                s.IsToggled = !s.IsToggled;
            else if (e != null)
                Screen.Print("?? " + name + " cannot be toggled");
        }

        static void Pick(Element e, string name, int row)
        {
            if (!(e is ListView list))
            {
                if (e != null)
                    Screen.Print("?? " + name + " is no list");
                return;
            }
            int n = row, group = -1, index = 0;
            foreach (var (header, cell) in Screen.Items(list).ToList())
            {
                if (cell == null)
                {
                    group++;
                    index = 0;
                }
                else if (n-- == 0)
                {
                    if (list.IsGroupingEnabled)
                        list.NotifyRowTapped(group, index, cell);
                    else
                        list.NotifyRowTapped(index, cell);
                    return;
                }
                else
                    index++;
            }
            Screen.Print("?? " + name + " has no row " + row);
        }

        static void Back(Element top)
        {
            if (top is Popup popup)
            {
                if (popup.IsLightDismissEnabled)
                    popup.Dismiss(null);
                else
                    Screen.Print("?? this popup cannot be dismissed with back");
                return;
            }
            var modals = Application.Current?.MainPage?.Navigation.ModalStack;
            if (modals?.Count > 0)
            {
                if (!modals[modals.Count - 1].SendBackButtonPressed())
                    modals[modals.Count - 1].Navigation.PopModalAsync();
            }
            else if (Application.Current?.MainPage?.SendBackButtonPressed() != true)
                Screen.Print("?? nothing to go back to");
        }
    }
}
