/*
 * Runs the Bluetooth link to the device picked on AdapterPage and labels itself from
 * App.scanResult. The constructor subscribes to ProBmsPage's write messages and starts Connect,
 * which finds the characteristic, attaches Updated, sets App.isConnected and App.bms, and turns on
 * notifications. Updated handles each frame on the main thread and keeps the latest one per kind;
 * ProButton replays those to a new ProBmsPage. Leaving the stack undoes the subscriptions, clears
 * App.isConnected and disconnects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace VelbeVex
{
    /// <summary>
    /// The link to the picked controller: its notified frames go out as "ReadParaMeter", the bytes
    /// ProBmsPage sends as "WriteParaMeter" and "InputPassword" are written to it. Leaving the page
    /// disconnects.
    /// </summary>
    public partial class ConnectPage : ContentPage
    {
        private static readonly Guid ServiceId = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        private static readonly Guid PortId = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");
        private readonly IDevice device;
        /// <summary>
        /// Null until Connect finds the characteristic and again once the page leaves the stack;
        /// Write drops data while it is null.
        /// </summary>
        private ICharacteristic port;
        /// <summary>
        /// The last frame of each kind, handed again to a ProBmsPage opened later.
        /// </summary>
        private readonly Dictionary<byte, byte[]> frames = new Dictionary<byte, byte[]>();

        public ConnectPage(IDevice device)
        {
            InitializeComponent();
            this.device = device;
            Title = App.scanResult.Name;
            DeviceName.Text = App.scanResult.Name + "  " + App.scanResult.SerialNumber + "  " + App.scanResult.ModelName;
            CenterButton.IsVisible = App.scanResult.IsVcu;
            if (App.CN)
            {
                ProButton.Text = "专业模式";
                FileButton.Text = "文件";
                SystemButton.Text = "系统";
                CenterButton.Text = "控制中心";
            }
            // Only messages whose sender is a ProBmsPage reach these handlers; both kinds are
            // written to the device unchanged.
            MessagingCenter.Subscribe<ProBmsPage, byte[]>(this, "WriteParaMeter", (sender, data) => Write(data));
            MessagingCenter.Subscribe<ProBmsPage, byte[]>(this, "InputPassword", (sender, data) => Write(data));
            Connect();
        }

        private void Show(string en, string cn)
        {
            LinkState.Text = App.CN ? cn : en;
        }

        private async void Connect()
        {
            Show("Connecting...", "连接中...");
            try
            {
                await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device);
                IService service = await device.GetServiceAsync(ServiceId);
                // A missing service and a missing characteristic both end in the same exception,
                // so the catch shows "no serial service" and App.isConnected stays false.
                port = service == null ? null : await service.GetCharacteristicAsync(PortId);
                if (port == null)
                    throw new InvalidOperationException("no serial service");
                port.ValueUpdated += Updated;
                App.isConnected = true;
                App.bms = !App.scanResult.IsVcu;
                Show("Connected", "已连接");
                // If enabling notifications throws, the catch clears App.isConnected and shows the
                // error, although the device is connected and Updated stays attached.
                await port.StartUpdatesAsync();
            }
            catch (Exception e)
            {
                App.isConnected = false;
                Show("Not connected: " + e.Message, "连接失败: " + e.Message);
            }
        }

        private void Updated(object sender, CharacteristicUpdatedEventArgs e)
        {
            byte[] frame = e.Characteristic.Value;
            // The frame is handled on the main thread, so the dictionary, the App fields and the
            // subscribers are only touched there.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Frame 0x29 (checksum good) names the model in bytes 2..8 and the hardware in byte 11.
                int sum = 0;
                // Bytes 14 and 15 hold the sum of bytes 0..13, high byte first. For example, if
                // the first 14 bytes add to 786 (0x0312), byte 14 must be 0x03 and byte 15 0x12. A
                // frame of any other length skips the loop and fails the check.
                for (int i = 0; i < 14 && frame.Length == 16; i++)
                    sum += frame[i];
                if (frame.Length == 16 && frame[0] == 0xaa && frame[1] == 0x29 && frame[14] * 256 + frame[15] == sum)
                {
                    App.ModelName = Encoding.ASCII.GetString(frame, 2, 7).Trim(' ', '\0');
                    App.HardVer = (char)frame[11];
                }
                // Keyed by byte 1, so a newer frame of the same kind replaces the older one. A
                // one-byte frame is still broadcast but not stored.
                if (frame.Length > 1)
                    frames[frame[1]] = frame;
                MessagingCenter.Send(this, "ReadParaMeter", frame);
            });
        }

        private async void Write(byte[] data)
        {
            try
            {
                if (port != null)
                    await port.WriteAsync(data);
            }
            catch (Exception e)
            {
                Show("Write failed: " + e.Message, "写入失败: " + e.Message);
            }
        }

        /// <summary>
        /// Popped off the navigation stack (Parent cleared): the link ends.
        /// </summary>
        protected override async void OnParentSet()
        {
            base.OnParentSet();
            // OnParentSet also runs when the page is first pushed; only a cleared Parent means it
            // has left the stack.
            if (Parent != null)
                return;
            MessagingCenter.Unsubscribe<ProBmsPage, byte[]>(this, "WriteParaMeter");
            MessagingCenter.Unsubscribe<ProBmsPage, byte[]>(this, "InputPassword");
            if (port != null)
                port.ValueUpdated -= Updated;
            port = null;
            App.isConnected = false;
            await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
        }

        private async void ProButton_Clicked(object sender, EventArgs e)
        {
            ProBmsPage page = new ProBmsPage();
            // The stored frames are sent after the ProBmsPage is built but before it is shown, so
            // a page that subscribes in its constructor gets the latest frame of each kind at
            // once.
            foreach (byte[] frame in frames.Values)
                MessagingCenter.Send(this, "ReadParaMeter", frame);
            await Navigation.PushModalAsync(page);
        }

        private async void FileButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FilePage());
        }

        private async void SystemButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new SystemPage());
        }

        private async void CenterButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CenterPage());
        }
    }
}
