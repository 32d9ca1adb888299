// Stand-in for the phone's display: the text screen of the stand-in phone (Android + Xamarin.Forms' Android platform).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;

namespace Xamarin.Forms.Platform.Android
{
    public static class Screen
    {
        public static TextWriter Out = TextWriter.Null;

        /// <summary>Prints one line on the screen.</summary>
        public static void Print(string line) { Out.WriteLine(line); }

        /// <summary>Prints the question; completes with the next input line (null at the end of input).</summary>
        public static Task<string> Ask(string question) { Print(question); return Phone.Ask(); }

        static readonly ConditionalWeakTable<WebView, object> attached = new ConditionalWeakTable<WebView, object>();

        /// <summary>Stands in for the web view renderers of a shown page: each script a web view is asked to run is printed as one line, not run.</summary>
        internal static void Attach(Element e)
        {
            if (e is WebView w && attached.TryAdd(w, null))
                w.EvalRequested += (s, r) =>
                {
                    Element root = w;
                    while (root.Parent != null)
                        root = root.Parent;
                    if (root is Application) // a closed page's renderer is gone
                        Print("[js] " + (string.IsNullOrEmpty(w.StyleId) ? "web" : w.StyleId) + ": " + r.Script);
                };
            foreach (var child in Children(e))
                Attach(child);
        }

        /// <summary>The top thing's lines: its title, then each visible element as NAME: value or its shown text.</summary>
        internal static string Render(Element top)
        {
            var lines = new List<string>();
            if (top is Popup)
                lines.Add("== popup " + top.GetType().Name + " ==");
            else if (top is Page page)
                lines.Add("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title) + " ==");
            foreach (var child in Children(top))
                Render(child, lines);
            return string.Join("\n", lines);
        }

        static void Render(Element e, List<string> lines)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                return;
            string value = Value(e);
            string name = string.IsNullOrEmpty(e.StyleId) ? null : e.StyleId;
            if (e is ListView list)
            {
                lines.Add((name ?? "list") + ":");
                int n = 0;
                foreach (var (header, cell) in Items(list))
                    lines.Add(cell == null ? "  [" + header + "]" : $"  {n++}. {Text(cell)}");
                return;
            }
            if (value != null && (name != null || value != ""))
                lines.Add(name == null ? value : name + ": " + value);
            foreach (var child in Children(e))
                Render(child, lines);
        }

        /// <summary>The value an element shows; null for containers and things that show nothing.</summary>
        internal static string Value(Element e)
        {
            switch (e)
            {
                case Label l: return l.Text ?? l.FormattedText?.ToString() ?? "";
                case Button b: return "[" + b.Text + "]" + (b.IsEnabled ? "" : " (disabled)");
                case Image i: return "image " + Source(i.Source);
                case Entry en:
                    string text = en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text ?? "";
                    return "\"" + text + "\"" + (text == "" && !string.IsNullOrEmpty(en.Placeholder) ? " (" + en.Placeholder + ")" : "");
                case Switch s: return s.IsToggled ? "on" : "off";
                case WebView w: return "web " + (w.Source is UrlWebViewSource u ? u.Url : w.Source != null ? "html" : "(none)");
                case Layout _:
                    return null;
                default: return e is View && Children(e).Count == 0 && !string.IsNullOrEmpty(e.StyleId) ? e.GetType().Name : null;
            }
        }

        /// <summary>The text a tap can find an element by: its shown text without decoration.</summary>
        internal static string Shown(Element e)
        {
            switch (e)
            {
                case Button b: return b.Text;
                case Image i: return Source(i.Source);
                default: return Value(e);
            }
        }

        static string Source(ImageSource s)
        {
            switch (s)
            {
                case FileImageSource f: return f.File;
                case UriImageSource u: return u.Uri?.ToString();
                case null: return "(none)";
                default: return "(stream)";
            }
        }

        internal static IReadOnlyList<Element> Children(Element e)
        {
            if (e is Popup p)
                return p.Content == null ? new Element[0] : new Element[] { p.Content };
            return ((IElementController)e).LogicalChildren;
        }

        /// <summary>A list's rows in order: (group header text, null) for a group, (null, cell) for an item.</summary>
        internal static IEnumerable<(string header, Cell cell)> Items(ListView list)
        {
            var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (!list.IsGroupingEnabled)
            {
                foreach (var cell in rows)
                    yield return (null, cell);
                yield break;
            }
            for (int g = 0; g < rows.Count; g++)
            {
                var group = rows.GetGroup(g);
                yield return (Text(group.HeaderContent), null);
                foreach (var cell in group)
                    yield return (null, cell);
            }
        }

        /// <summary>A row's text: a cell or view rendered on one line.</summary>
        internal static string Text(Element row)
        {
            switch (row)
            {
                case ViewCell vc: return Text(vc.View);
                case TextCell tc: return tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : "  " + tc.Detail);
                case View v:
                    var lines = new List<string>();
                    Render(v, lines);
                    return string.Join(" | ", lines);
                default: return row?.BindingContext?.ToString() ?? "";
            }
        }
    }
}
