using System;
using Xamarin.Forms;

namespace VelbeVex
{
    /// <summary>
    /// Shows a web address (user manual, service pages) with a button back.
    /// </summary>
    public class MyWebPage : ContentPage
    {
        public MyWebPage(string url)
        {
            var back = new Button { Text = App.CN ? "返回" : "Return" };
            back.Clicked += async (s, e) => await Navigation.PopModalAsync();
            Content = new StackLayout { Children = { new WebView { Source = url, VerticalOptions = LayoutOptions.FillAndExpand }, back } };
        }
    }

    /// <summary>
    /// Shows one picture (a chat photo) with a button back.
    /// </summary>
    public class ImagePage : ContentPage
    {
        public ImagePage(string path)
        {
            var back = new Button { Text = App.CN ? "返回" : "Return" };
            back.Clicked += async (s, e) => await Navigation.PopModalAsync();
            Content = new StackLayout { Children = { new Image { Source = ImageSource.FromFile(path), VerticalOptions = LayoutOptions.FillAndExpand }, back } };
        }
    }
}
