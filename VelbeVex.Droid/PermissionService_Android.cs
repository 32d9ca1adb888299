/*
 * Checks the Bluetooth permission and asks the user only when it is not yet granted.
 */
using System;
using Xamarin.Essentials;

namespace VelbeVex.Droid
{
    public class PermissionService_Android : IPermissionService
    {
		public async System.Threading.Tasks.Task<bool> RequestBluetoothPermission()
		{
			var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<BluetoothPermission>();

            if (status != Xamarin.Essentials.PermissionStatus.Granted)
            {
				status = await Xamarin.Essentials.Permissions.RequestAsync<BluetoothPermission>();
            }

			// Any final status other than Granted, such as Denied, yields false.
			return status == Xamarin.Essentials.PermissionStatus.Granted;
		}
	}
}
