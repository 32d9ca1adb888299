// Stand-in for Mono.Android: the few Android APIs the app calls (process, build version, permissions, activity).
using System;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30,
        S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The API level: setting ANDROID_SDK_INT, default 31 (Android 12).</summary>
            public static BuildVersionCodes SdkInt { get; set; } =
                (BuildVersionCodes)(int.TryParse(Environment.GetEnvironmentVariable("ANDROID_SDK_INT"), out int n) ? n : 31);
        }
    }

    /// <summary>
    /// KillProcess ignores its pid and only sets a flag, so code after the call keeps running,
    /// unlike Android, where the process ends.
    /// </summary>
    public static class Process
    {
        public static int MyPid() { return Environment.ProcessId; }

        /// <summary>Ends the app: the console phone exits; Phone.Run in a test returns.</summary>
        public static void KillProcess(int pid) { Xamarin.Forms.Platform.Android.Phone.Kill(); }
    }

    /// <summary>
    /// Carries no saved state in this stub, unlike Android's Bundle.
    /// </summary>
    public sealed class Bundle
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothAdvertise = "android.permission.BLUETOOTH_ADVERTISE";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string Internet = "android.permission.INTERNET";
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids are fixed here: nothing to update.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.App
{
    public class Activity
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
    }
}
