// Stand-in for Xamarin.CommunityToolkit's Popup and Navigation.ShowPopup: the text phone shows open popups on top.
using System;
using System.Collections.Generic;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class PopupDismissedEventArgs : EventArgs
    {
        public PopupDismissedEventArgs(object result) { Result = result; }

        public object Result { get; }
    }

    [ContentProperty("Content")]
    public class Popup : Element
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Popup),
            propertyChanged: (b, o, n) => { if (o is View old) ((Popup)b).OnChildRemoved(old, 0); if (n is View v) ((Popup)b).OnChildAdded(v); });
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), default(Size));
        public static readonly BindableProperty IsLightDismissEnabledProperty = BindableProperty.Create(nameof(IsLightDismissEnabled), typeof(bool), typeof(Popup), true);

        /// <summary>The popups open on the screen, the newest last.</summary>
        public static readonly List<Popup> OpenPopups = new List<Popup>();

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Size Size { get => (Size)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
        public bool IsLightDismissEnabled { get => (bool)GetValue(IsLightDismissEnabledProperty); set => SetValue(IsLightDismissEnabledProperty, value); }

        public event EventHandler<PopupDismissedEventArgs> Dismissed;

        public void Dismiss(object result)
        {
            if (!OpenPopups.Remove(this))
                return;
            Dismissed?.Invoke(this, new PopupDismissedEventArgs(result));
        }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        public static void ShowPopup(this INavigation navigation, Popup popup)
        {
            // Removing first keeps one entry per popup, with the newest last. Nothing is drawn,
            // whereas the toolkit's ShowPopup displays the popup through the platform.
            Popup.OpenPopups.Remove(popup);
            Popup.OpenPopups.Add(popup);
        }
    }
}
