// Stand-in for the Android phone the app runs on: a console that launches VelbeVex.Droid's main activity.
using System;

namespace VelbeVex.Phone
{
    public static class Program
    {
        public static void Main()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBEVEX_SERVER")))
                Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1");
            Console.InputEncoding = System.Text.Encoding.UTF8;
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Xamarin.Forms.Platform.Android.Phone.Run(typeof(VelbeVex.Droid.MainActivity).Assembly, Console.In, Console.Out);
            Environment.Exit(0);
        }
    }
}
