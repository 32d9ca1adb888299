/*
 * Finds nearby controllers over Bluetooth LE and lets the user pick one. Scan runs on the first
 * appearance and on each button press: it empties the list, asks IPermissionService for Bluetooth
 * permission, and keeps Discovered attached to the adapter while the scan lasts. Discovered parses
 * each device's manufacturer data into a ScanResult and lists the device once. A pick puts that
 * result in the static App.scanResult and pushes ConnectPage.
 */
using Acr.UserDialogs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace VelbeVex
{
    /// <summary>
    /// Asks for Bluetooth, scans and lists the controllers; a pick sets App.scanResult and opens ConnectPage.
    /// </summary>
    public partial class AdapterPage : ContentPage
    {
        private readonly ObservableCollection<Found> devices = new ObservableCollection<Found>();
        /// <summary>
        /// Set at the start of each Scan, so OnAppearing scans only the first time the page shows,
        /// not each time ConnectPage is popped.
        /// </summary>
        private bool scanned;

        public AdapterPage()
        {
            InitializeComponent();
            DeviceList.ItemsSource = devices;
            if (App.CN)
                ScanButton.Text = "扫描";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!scanned)
                Scan();
        }

        private void ScanButton_Clicked(object sender, EventArgs e)
        {
            Scan();
        }

        private async void Scan()
        {
            scanned = true;
            devices.Clear();
            if (!await DependencyService.Get<IPermissionService>().RequestBluetoothPermission())
            {
                if (App.CN)
                    UserDialogs.Instance.Alert("没有蓝牙权限，无法查找控制器。", null, null);
                else
                    UserDialogs.Instance.Alert("Bluetooth permission denied: no controllers can be found.", null, null);
                return;
            }
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDiscovered += Discovered;
            try
            {
                await adapter.StartScanningForDevicesAsync();
            }
            finally
            {
                // Removed in finally even when scanning throws, so handlers from finished scans do
                // not pile up on the shared adapter.
                adapter.DeviceDiscovered -= Discovered;
            }
        }

        /// <summary>
        /// Maker data: company 0xFFFF, 1 for a VCU, serial length n, n bytes serial, then the model.
        /// </summary>
        private void Discovered(object sender, DeviceEventArgs e)
        {
            byte[] d = e.Device.AdvertisementRecords.FirstOrDefault(r => r.Type == AdvertisementRecordType.ManufacturerSpecificData)?.Data;
            // The length is checked before d[3] is read or the data sliced, so short records are
            // dropped instead of throwing. For example, FF FF 01 03 41 42 43 58 31 has 9 bytes, at
            // least 4 + 3, and gives a VCU with serial "ABC" and model "X1". FF FF 00 05 41 42
            // fails because 6 < 4 + 5. A device whose Id is already listed is skipped, so repeated
            // advertisements add no rows.
            if (d == null || d.Length < 4 || d[0] != 0xff || d[1] != 0xff || d.Length < 4 + d[3] || devices.Any(f => f.Device.Id == e.Device.Id))
                return;
            byte[] name = e.Device.AdvertisementRecords.FirstOrDefault(r => r.Type == AdvertisementRecordType.CompleteLocalName)?.Data;
            devices.Add(new Found
            {
                Device = e.Device,
                Result = new ScanResult
                {
                    Name = name != null ? Encoding.ASCII.GetString(name) : e.Device.Name,
                    IsVcu = d[2] == 1,
                    SerialNumber = Encoding.ASCII.GetString(d, 4, d[3]),
                    ModelName = Encoding.ASCII.GetString(d, 4 + d[3], d.Length - 4 - d[3]),
                    vcu = new VcuState()
                }
            });
        }

        private async void DeviceList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (!(e.SelectedItem is Found found))
                return;
            // Clearing the selection lets the same row be picked again, since ItemSelected fires
            // only on a change. The clear raises this handler again with a null item, which the
            // type check above turns away.
            DeviceList.SelectedItem = null;
            // Set before ConnectPage is built, because its constructor reads App.scanResult.
            App.scanResult = found.Result;
            await Navigation.PushAsync(new ConnectPage(found.Device));
        }

        public class Found
        {
            public IDevice Device;
            public ScanResult Result;

            public string Text => Result.Name + "  " + Result.SerialNumber + "  " + Result.ModelName;
        }
    }
}
