/*
 * Starts the app on Android. OnCreate sets up Xamarin.Essentials, Xamarin.Forms and the dialog
 * library on this activity. It registers the Android implementations of IAppCloser and
 * IPermissionService with DependencyService, and only then loads App, so pages that look those
 * services up find them.
 */
using Acr.UserDialogs;
using Android.App;
using Android.OS;
using VelbeVex.Interfaces;
using Xamarin.Forms;

namespace VelbeVex.Droid
{
    /// <summary>
    /// The app's start: initialises the libraries, registers the platform services and loads App.
    /// </summary>
    [Activity(Label = "VelbeVex", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            UserDialogs.Init(this);
            DependencyService.Register<IAppCloser, AppCloser_Android>();
            DependencyService.Register<IPermissionService, PermissionService_Android>();
            LoadApplication(new App());
        }
    }
}
