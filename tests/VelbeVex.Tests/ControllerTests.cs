/*
 * Tests drive the adapter list, pro mode BMS page and file page against the controllers in
 * Controller.All. The constructor resets each controller by writing a checksummed command to
 * characteristic ffe1 of service ffe0 over Bluetooth LE and then disconnecting, so every test
 * starts from default frame values and no open link. A test may edit a controller frame with Put,
 * which reseals its checksum, run a script through Start or ProMode, and then check the returned
 * screen text, App's static fields, or frame values read back with Value. Unlock sets the App
 * state that lets parameter writes through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.OS;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace VelbeVex.Tests
{
    /// <summary>
    /// The adapter, controller, pro mode and file pages on the stand-in phone, joined by ConnectPage
    /// to the stand-in controllers (row 0 the BMS, row 1 the VCU).
    /// </summary>
    public class ControllerTests : PhoneTest
    {
        /// <summary>
        /// Row 0 and row 1 of the adapter list.
        /// </summary>
        static readonly Controller Bms = Controller.All[0], Vcu = Controller.All[1];

        public ControllerTests()
        {
            Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1");
            // With the policy already accepted, scripts start at "allow" without the AcceptButton
            // step the chat tests use.
            Preferences.Set("PrivacyPolicyAccepted", true);
            // Picks the Android 12 permission set; the denial theory sets Android 11 instead.
            Build.VERSION.SdkInt = BuildVersionCodes.S;
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            foreach (Controller c in Controller.All)
            {
                // Ends any link an earlier test left open and restores the defaults with (4,1).
                adapter.DisconnectDeviceAsync(c).Wait();
                adapter.ConnectToDeviceAsync(c).Wait();
                ICharacteristic port = c.GetServiceAsync(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb")).Result
                    .GetCharacteristicAsync(new Guid("0000ffe1-0000-1000-8000-00805f9b34fb")).Result;
                byte[] d = { 0xaa, 4, 0xfb, 1, 0, 0, 0, 0 };
                // Byte 6 is the low byte of the sum of bytes 0 to 5, and byte 7 is its complement:
                // 0xaa+4+0xfb+1 = 0x1aa, so byte 6 is 0xaa and byte 7 is 0x55.
                d[6] = (byte)d.Take(6).Sum(b => b);
                d[7] = (byte)~d[6];
                port.WriteAsync(d).Wait();
                // Leaves every controller disconnected, so each test's own pick makes the link.
                adapter.DisconnectDeviceAsync(c).Wait();
            }
        }

        /// <summary>Allows Bluetooth, picks the given row and goes on with the lines.</summary>
        static string Start(int row, params string[] lines)
        {
            return Run(new[] { "allow", "pick DeviceList " + row }.Concat(lines).ToArray());
        }

        static string ProMode(params string[] lines)
        {
            // The closing wait and "show" make the last screen the pro page after any write has
            // been applied.
            return Start(0, new[] { "tap ProButton" }.Concat(lines).Concat(new[] { "wait 0.5", "show" }).ToArray());
        }

        static string LastScreen(string output)
        {
            // Every screen dump begins with "== ", so this returns the last one; Substring throws
            // if the output has none.
            return output.Substring(output.LastIndexOf("== "));
        }

        static T Top<T>() where T : Page
        {
            // The top modal page; the cast fails if another page type is on top.
            return (T)Application.Current.MainPage.Navigation.ModalStack.Last();
        }

        static int Value(Controller c, byte kind, int at, int width)
        {
            byte[] f = c.Frames[kind];
            // Two-byte values are big-endian: bytes 0x03, 0xe8 give 3*256+232 = 1000.
            return width == 1 ? f[at] : f[at] * 256 + f[at + 1];
        }

        /// <summary>Changes frame bytes and seals the frame again with a good checksum.</summary>
        static void Put(Controller c, byte kind, int at, params byte[] bytes)
        {
            byte[] f = c.Frames[kind];
            bytes.CopyTo(f, at);
            // The checksum is the sum of bytes 0 to 13, stored big-endian in bytes 14 and 15;
            // without it the changed frame would not be counted.
            int sum = f.Take(14).Sum(b => b);
            f[14] = (byte)(sum >> 8);
            f[15] = (byte)sum;
        }

        static void Unlock()
        {
            // Values that pass the bound, login and owner checks, as the rows of
            // UnboundOrNonOwnerUsersAreStopped show.
            App.PassOk = 1;
            App.BindingStat = 0;
            App.ownertype = 2;
        }

        [Theory]
        [InlineData(0, "BMS24000001", "BMS4816", 'H', false)]
        [InlineData(1, "VCU24000002", "VCU7224", 'G', true)]
        public void AdapterListsBothControllersAndAPickConnectsUntilLeft(int row, string serial, string model, char hardVer, bool vcu)
        {
            string screen = Start(row, "wait 0.2", "show");

            Assert.Contains("0. VelbeVex-BMS  BMS24000001  BMS4816", screen);
            Assert.Contains("1. VelbeVex-VCU  VCU24000002  VCU7224", screen);
            Assert.Contains("LinkState: Connected", screen);
            // Only the VCU page offers the Control Center button.
            Assert.Equal(vcu, LastScreen(screen).Contains("CenterButton: [Control Center]"));
            Assert.Equal(serial, App.scanResult.SerialNumber);
            Assert.Equal(vcu, App.scanResult.IsVcu);
            Assert.Equal(model, App.scanResult.ModelName);
            Assert.True(App.isConnected);
            Assert.Equal(!vcu, App.bms);
            Assert.Equal(model, App.ModelName);
            Assert.Equal(hardVer, App.HardVer);

            // "back" returns to the list and drops the link, so the controller no longer returns
            // the service.
            Assert.Contains("== VelbeVex ==", LastScreen(Start(row, "back")));
            Assert.False(App.isConnected);
            Assert.Null(Controller.All[row].GetServiceAsync(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb")).Result);
        }

        [Theory]
        [InlineData(BuildVersionCodes.S, "android.permission.BLUETOOTH_SCAN, android.permission.BLUETOOTH_CONNECT, android.permission.BLUETOOTH_ADVERTISE?")]
        [InlineData(BuildVersionCodes.R, "android.permission.BLUETOOTH, android.permission.BLUETOOTH_ADMIN?")]
        public void DeniedBluetoothIsToldAndNothingIsListed(BuildVersionCodes sdk, string asked)
        {
            Build.VERSION.SdkInt = sdk;
            // Denying leaves the list empty and shows an alert; the permissions asked for depend
            // on SdkInt.
            string screen = Run("deny");

            Assert.Contains("[permission] Allow VelbeVex " + asked, screen);
            Assert.Contains("[alert] Bluetooth permission denied", screen);
            Assert.DoesNotContain("VelbeVex-BMS", screen);
        }

        [Fact]
        public void ProModeShowsTheValuesAndItsGroupsFoldAndReturn()
        {
            // Bytes 1, 2, 3 at offset 8 of frame 0x2f are read little-endian into the field as
            // 0x030201.
            Put(Bms, 0x2f, 8, 1, 2, 3);
            // Tapping RowText7 folds the Protect group, so its header gets a "+" and its rows
            // leave the last screen.
            string screen = ProMode("wait 0.6", "tap RowText7");

            foreach (string shown in new[] { "RcvFrames: RcvFrames13", "RatedVoltage:48V", "Battery Series:16", "MaxDischargeCurrent100A",
                "Batt RatedCapacity:100AH", "UnitOverVolProtect:3.65V", "TotalOverVolProtect:58.4V", "DischagrLowTempProtect:-20°C",
                "SndOverCurrProtect:150mA", "VolGain:3000", "CurrentRange:2", "Res1:  0.5mΩ", "Res24: 0.8mΩ" })
                Assert.Contains(shown, screen);
            Assert.Equal(0x030201, typeof(ProBmsPage).GetField("rcv_NEEDBAL", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Top<ProBmsPage>()));
            Assert.Contains("RowText7: [+ Protect]", LastScreen(screen));
            Assert.DoesNotContain("UnitOverVolProtect", LastScreen(screen));

            // ParaMode closes the pro page and goes back to the connected page with no modal pages
            // left.
            Assert.Contains("LinkState: Connected", LastScreen(ProMode("tap ParaMode")));
            Assert.Empty(Application.Current.MainPage.Navigation.ModalStack);
        }

        [Theory]
        [InlineData(0, false, "RcvFrames13", "Battery Series:16")]
        [InlineData(0, true, "RcvFrames12", "MaxDischargeCurrent0A")]
        [InlineData(1, false, "RcvFrames13", "Battery Series:0")]
        public void OnlyFramesWithAGoodChecksumCountAnd0x12OnlyForABms(int row, bool spoil, string count, string shown)
        {
            if (spoil)
                Bms.Frames[0x2b][8] ^= 0xff;
            // On the VCU row all 13 frames count, but frame 0x12 is not used, so the series reads
            // 0.
            string screen = LastScreen(Start(row, "tap ProButton", "wait 0.6"));

            Assert.Contains(count, screen);
            Assert.Contains(shown, screen);
        }

        [Theory]
        [InlineData("MaxDSGCurr", "50", 0x2b, 8, 2, 500, "MaxDischargeCurrent50A")]
        [InlineData("MaxCHGCurr", "20aA", 0x2b, 6, 2, 200, "MaxChargeCurrent20A")]
        [InlineData("RatedVoltage2", "60V", 0x29, 9, 2, 600, "RatedVoltage:60V")]
        [InlineData("BattRatedCap", "50H", 0x12, 6, 2, 5000, "Batt RatedCapacity:50AH")]
        [InlineData("BattRatedCap", "4", 0x12, 6, 2, 10000, "Batt RatedCapacity:100AH")]
        [InlineData("VolGain", "1200", 0x2e, 8, 2, 1200, "VolGain:1200")]
        [InlineData("OverSVolProtect", "3.6V", 0x2a, 2, 2, 3600, "UnitOverVolProtect:3.6V")]
        [InlineData("ChargeTempProtect", "-10C", 0x2d, 2, 1, 0xf6, "ChargeTempProtect:-10°C")]
        [InlineData("BMSR3", "1.2", 0x33, 4, 1, 12, "Res3:  1.2mΩ")]
        [InlineData("CurrentRange", "5A", 0x2e, 4, 2, 5, "CurrentRange:5")]
        [InlineData("MaxDSGCurr", "abc", 0x2b, 8, 2, 1000, "[toast] FormatException Input")]
        [InlineData("MaxDSGCurr", "5Aa", 0x2b, 8, 2, 1000, "[toast] FormatException Input")]
        [InlineData("MaxDSGCurr", "40000", 0x2b, 8, 2, 1000, "[toast] FormatException Input")]
        [InlineData("AutoDownTime", "40000", 0x2d, 12, 2, 300, "[toast] FormatException Input")]
        [InlineData("SndOverCurrentDelay", "40000", 0x2c, 6, 1, 100, "[toast] FormatException Input")]
        public void AValueLabelPromptsTrimsScalesChecksAndWrites(string label, string answer, byte kind, int at, int width, int stored, string shown)
        {
            Unlock();
            string screen = ProMode("tap " + label, answer);

            Assert.Contains("[prompt] ", screen);
            // Read from the controller's frame, so this proves the write reached it.
            Assert.Equal(stored, Value(Bms, kind, at, width));
            // Searched only from the first prompt on, so the text shown before the edit cannot
            // satisfy it.
            Assert.Contains(shown, screen.Substring(screen.IndexOf("[prompt] ")));
        }

        [Fact]
        public void APointIsNoDigitGroupOnACommaLocale()
        {
            Unlock();
            var culture = CultureInfo.CurrentCulture;
            // Under German formatting "3.6V" is rejected and the default 3650 stays; the finally
            // block restores the culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Contains("[toast] FormatException Input", ProMode("tap OverSVolProtect", "3.6V"));
                Assert.Equal(3650, Value(Bms, 0x2a, 2, 2));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AClosedProModePageStopsItsTimer()
        {
            ProBmsPage page = null;
            Phone(Steps());
            // The closed page's label still holds the model name rather than "closed", so no timer
            // refreshed it after the page closed.
            Assert.Equal(Bms.ModelName, page.FindByName<Label>("ModelType").Text);

            IEnumerable<string> Steps()
            {
                foreach (string line in new[] { "allow", "pick DeviceList 0", "tap ProButton", "wait 0.6" })
                    yield return line;
                // The page is captured on the main thread before ParaMode closes it.
                OnMain(() => page = Top<ProBmsPage>());
                yield return "tap ParaMode";
                OnMain(() => App.ModelName = "closed");
                yield return "wait 1";
            }
        }

        [Theory]
        [InlineData(0, -1, 2, "Bind", "[confirm] Controller is not bound or login, Please bind or login the controller. [Bind / Cancel]", true)]
        [InlineData(1, -1, 2, "Cancel", "[confirm] Controller is not bound or login", false)]
        [InlineData(1, 0, 1, "OK", "[alert] Only master and factory users can modify this parameter.", false)]
        public void UnboundOrNonOwnerUsersAreStopped(int passOk, int binding, int owner, string answer, string told, bool login)
        {
            App.PassOk = passOk;
            App.BindingStat = binding;
            App.ownertype = owner;
            string screen = ProMode("tap MaxDSGCurr", answer);

            Assert.Contains(told, screen);
            Assert.DoesNotContain("[prompt]", screen);
            // 1000 is the default, so nothing was written; only answering Bind sets NeedLogin.
            Assert.Equal(1000, Value(Bms, 0x2b, 8, 2));
            Assert.Equal(login, App.NeedLogin);
        }

        [Fact]
        public void ResetRestoresTheDefaults()
        {
            Unlock();
            // After 50A is written, Reset and its confirmation bring the frame back to the default
            // 1000.
            string screen = ProMode("tap MaxDSGCurr", "50", "wait 0.6", "tap ResetName", "Reset");

            Assert.Contains("MaxDischargeCurrent50A", screen);
            Assert.Contains("[confirm] Will Reset BMS [Reset / Cancel]", screen);
            Assert.Equal(1000, Value(Bms, 0x2b, 8, 2));
            Assert.Contains("MaxDischargeCurrent100A", LastScreen(screen));
        }

        [Fact]
        public void SaveAsksForTheDevicePasswordAndSendsIt()
        {
            Unlock();
            string screen = ProMode("tap SaveName", "pw1234");

            Assert.Contains("[prompt] Password Protect: Device password protected,please input password", screen);
            // The typed password reaches the controller as UTF-8 bytes.
            Assert.Equal("pw1234", Encoding.UTF8.GetString(Bms.Password));
        }

        [Fact]
        public void LocalFilesAreListedSharedAndDeletedAndACloudPickIsReturned()
        {
            Run("allow");
            string file = Path.Combine(DataFolder, "trip.csv");
            File.WriteAllText(file, "1,2");
            // The list shows files in Directory.GetFiles order, so this is the row to pick.
            int row = Array.IndexOf(Directory.GetFiles(DataFolder, "*.*"), file);
            App.RemoteFileNames = new List<string> { "H1main.hex" };

            // Shares the picked file, turns AutoSave off, deletes the file after confirming,
            // switches to the cloud list, picks its first file and returns.
            string screen = Run("pick DeviceList 0", "tap FileButton", "pick FileListView " + row, "tap CmdShare", "tap CmdAutoSave",
                "tap CmdDelete", "Delete", "tap CmdRemove", "pick FileListView 0", "tap CmdReturn");

            Assert.Contains(row + ". trip.csv", screen);
            Assert.Contains("[share] 共享数据文件: " + file, screen);
            Assert.False(File.Exists(file));
            Assert.Contains("CmdAutoSave: [AutoSave Off]", screen);
            Assert.Equal("0", SecureStorage.GetAsync("AutoSave").Result);
            // A cloud pick becomes a path in DataFolder.
            Assert.Equal(DataFolder + "/H1main.hex", App.fileName);
            Assert.Equal(2, App.Downloaded);
            Assert.Empty(Application.Current.MainPage.Navigation.ModalStack);
        }

        [Fact]
        public void AFilteredPickFromTheLocalViewIsFetchedFromTheCloud()
        {
            App.RemoteFileNames = new List<string> { "H1main.hex" };
            // CmdList shows a filtered list, and a pick from it is fetched the same way.
            Start(0, "tap FileButton", "tap CmdList", "pick FileListView 0", "tap CmdReturn");

            Assert.Equal(DataFolder + "/H1main.hex", App.fileName);
            Assert.Equal(2, App.Downloaded);
        }

        [Theory]
        [InlineData('H', "CmdRemove", "H1main.hex,HX.hex,Q1.HEB,ABA12.hex,ABB12.bin,BN485io.bin")]
        [InlineData('H', "CmdList", "H1main.hex,Q1.HEB")]
        [InlineData('Q', "CmdList", "Q1.HEB")]
        [InlineData('G', "CmdList", "ABA12.hex")]
        [InlineData('A', "CmdList", "ABA12.hex")]
        [InlineData('B', "CmdList", "ABB12.bin")]
        [InlineData('Z', "CmdList", "")]
        [InlineData('H', "CmdFlush", "BN485io.bin")]
        public void CloudFilesAreFilteredByHardwareOrInterface(char hardVer, string button, string listed)
        {
            // Byte 11 of frame 0x29 holds the hardware version letter, which App.HardVer takes on.
            Put(Bms, 0x29, 11, (byte)hardVer);
            App.RemoteFileNames = new List<string> { "H1main.hex", "HX.hex", "Q1.HEB", "ABA12.hex", "ABB12.bin", "BN485io.bin" };
            // CmdRemove lists every cloud file; CmdList filters by hardware, so 'H' keeps
            // H1main.hex and Q1.HEB, 'G' and 'A' keep ABA12.hex, and 'Z' keeps none; CmdFlush
            // lists BN485io.bin for 'H'.
            Start(0, "tap FileButton", "tap " + button);

            Assert.Equal(hardVer, App.HardVer);
            Assert.Equal(listed, string.Join(",", Top<FilePage>().Files.Select(f => f.SingleName)));
        }
    }
}
