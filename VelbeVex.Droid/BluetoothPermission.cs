/*
 * Defines a Xamarin.Essentials permission whose required Android Bluetooth permissions depend on
 * the device's OS version, so checks and requests can name a single type on every release.
 */
using Xamarin.Essentials;

namespace VelbeVex.Droid
{
    /// <summary>
    /// Bluetooth permission
    /// </summary>
	public class BluetoothPermission : Xamarin.Essentials.Permissions.BasePlatformPermission
    {
        /// <summary>
        /// Required permissions
        /// </summary>
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var permissions = new System.Collections.Generic.List<(string androidPermission, bool isRuntime)>();

                // Scan, connect and advertise are separate runtime permissions from this level on.
                // Older releases use the Bluetooth and BluetoothAdmin pair instead.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.S) // Android 12+
                {
                    permissions.Add((Android.Manifest.Permission.BluetoothScan, true));
                    permissions.Add((Android.Manifest.Permission.BluetoothConnect, true));
                    permissions.Add((Android.Manifest.Permission.BluetoothAdvertise, true));
                }
                else
                {
                    permissions.Add((Android.Manifest.Permission.Bluetooth, true));
                    permissions.Add((Android.Manifest.Permission.BluetoothAdmin, true));
                }

                // The list is rebuilt on every read of the property.
                return permissions.ToArray();
            }
        }
    }
}
