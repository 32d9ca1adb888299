// Stand-in for Xamarin.Essentials on the stand-in phone: Preferences and SecureStorage kept in files of the app
// data folder's shared_prefs/ (outside the app's own files, as on a phone), Geolocation from the setting
// PHONE_LOCATION ("lat,lng"; unset: no fix), Share printed, Permissions and MediaPicker asked on the text screen,
// Platform.Init.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// An empty body here; Xamarin.Essentials' Init records the activity that later calls such
        /// as permission requests and the media picker rely on.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }

    /// <summary>A small key/value file in the app data folder's shared_prefs/.</summary>
    internal static class Store
    {
        public static string Path(string name)
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "shared_prefs");
            return System.IO.Path.Combine(Directory.CreateDirectory(folder).FullName, name);
        }

        public static Dictionary<string, string> Load(string name)
        {
            string path = Path(name);
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public static void Save(string name, string key, string value)
        {
            lock (typeof(Store))
            {
                var all = Load(name);
                all[key] = value;
                File.WriteAllText(Path(name), JsonSerializer.Serialize(all));
            }
        }
    }

    public static class Preferences
    {
        public static bool Get(string key, bool defaultValue) => Store.Load("preferences.json").TryGetValue(key, out var v) ? bool.Parse(v) : defaultValue;
        public static void Set(string key, bool value) => Store.Save("preferences.json", key, value.ToString());
    }

    public static class SecureStorage
    {
        public static Task<string> GetAsync(string key) => Task.FromResult(Store.Load("securestorage.json").TryGetValue(key, out var v) ? v : null);
        public static Task SetAsync(string key, string value) { Store.Save("securestorage.json", key, value); return Task.CompletedTask; }
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy) { DesiredAccuracy = accuracy; }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>The phone's fix from the setting PHONE_LOCATION ("lat,lng"); null without one.</summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            // The request and its DesiredAccuracy are ignored here; Xamarin.Essentials uses the
            // accuracy to choose how precise a fix to ask the platform for.
            string fix = Environment.GetEnvironmentVariable("PHONE_LOCATION");
            if (string.IsNullOrEmpty(fix))
                return Task.FromResult<Location>(null);
            var parts = fix.Split(',').Select(p => double.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return Task.FromResult(new Location(parts[0], parts[1]));
        }
    }

    public class FileBase
    {
        public FileBase(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        public string FileName => System.IO.Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath) { }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Screen.Print("[share] " + request.Title + ": " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public static class MediaPicker
    {
        /// <summary>Asks on the screen for the path of a photo; an empty answer cancels.</summary>
        public static async Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null)
        {
            string path = await Screen.Ask("[pick photo] " + (options?.Title ?? "") + " [type a file path, empty line = cancel]");
            return string.IsNullOrWhiteSpace(path) ? null : new FileResult(path.Trim());
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public abstract class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];
        }

        const string Granted = "permissions.json";

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePlatformPermission, new()
        {
            var granted = Store.Load(Granted);
            bool all = new TPermission().RequiredPermissions.Where(p => p.isRuntime).All(p => granted.ContainsKey(p.androidPermission));
            return Task.FromResult(all ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        /// <summary>Asks the user on the screen for every runtime permission not granted yet.</summary>
        public static async Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new()
        {
            var granted = Store.Load(Granted);
            var missing = new TPermission().RequiredPermissions.Where(p => p.isRuntime && !granted.ContainsKey(p.androidPermission)).Select(p => p.androidPermission).ToList();
            if (missing.Count > 0)
            {
                string answer = await Screen.Ask("[permission] Allow VelbeVex " + string.Join(", ", missing) + "? [allow / deny]");
                if (answer == null || answer.Trim().ToLowerInvariant() != "allow")
                    return PermissionStatus.Denied;
                foreach (var p in missing)
                    Store.Save(Granted, p, "granted");
            }
            return await CheckStatusAsync<TPermission>();
        }
    }
}
