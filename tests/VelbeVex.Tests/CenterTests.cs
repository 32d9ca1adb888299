/*
 * Runs the app's VCU centre, map, trip record and system pages on the text phone against a
 * CloudServer on a free loopback port, and checks the screen text, the SendMqtt texts, the
 * server's VCU state and printed lines, and what the map web views and speed chart receive. Each
 * test hands Phone an iterator of step lines. Its OnMain actions and Operator calls run only when
 * the enumeration reaches them, so they fall between the screen steps in order. The constructor
 * points the app at the server through VELBEVEX_SERVER before any page starts and clears
 * PHONE_LOCATION, so the phone has no fix unless a test sets one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using VcuServer;
using Xamarin.Forms;
using Xunit;

namespace VelbeVex.Tests
{
    /// <summary>
    /// The VCU centre, its maps, the trip records and the system page, on the phone against the server stand-in.
    /// </summary>
    public class CenterTests : PhoneTest, IDisposable
    {
        /// <summary>
        /// The serial of the device the tests pick; the server keys its VCU state and its trip
        /// record file by it, as GetVcu(Vcu) and the records test show.
        /// </summary>
        const string Vcu = "VCU24000002";
        /// <summary>
        /// Grants the permission prompt, picks entry 1 of DeviceList and opens the centre page;
        /// most tests start with these three steps.
        /// </summary>
        static readonly string[] Center = { "allow", "pick DeviceList 1", "tap CenterButton" };
        /// <summary>
        /// Collects everything the server prints, so a test can check lines such as a received
        /// suggestion.
        /// </summary>
        readonly StringWriter serverOut = new StringWriter();
        readonly CloudServer server;

        public CenterTests()
        {
            // Port 0 makes StartAsync probe a free loopback port; the records test writes its file
            // under this server folder's records/.
            server = new CloudServer(Path.Combine(DataFolder, "server"), 0, serverOut);
            server.StartAsync().GetAwaiter().GetResult();
            // Must follow StartAsync, because only then does Port hold the probed port.
            Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1:" + server.Port);
            Environment.SetEnvironmentVariable("PHONE_LOCATION", null);
            Xamarin.Essentials.Preferences.Set("PrivacyPolicyAccepted", true);
        }

        void IDisposable.Dispose()
        {
            // Stops the server before the base teardown; the unqualified Dispose() binds to the
            // inherited public method, not to this explicit implementation, so it does not
            // recurse.
            server.Dispose();
            Dispose();
        }

        /// <summary>
        /// Casts the page on top of the navigation stack, so it throws when any other page is
        /// current.
        /// </summary>
        static CenterPage Centre() { return (CenterPage)((NavigationPage)Application.Current.MainPage).CurrentPage; }

        /// <summary>
        /// The most recently pushed modal page; Last throws when the modal stack is empty.
        /// </summary>
        static Page Modal() { return Application.Current.MainPage.Navigation.ModalStack.Last(); }

        static void ShowVcu(VcuState vcu)
        {
            // Sets the VCU and the ReceivedVCUFrame flag on the main thread, which together make a
            // frame look received.
            OnMain(() => { App.scanResult.vcu = vcu; App.ReceivedVCUFrame = true; });
        }

        /// <summary>A code login through App's link, which binds the picked VCU.</summary>
        IEnumerable<string> Login()
        {
            // loginstat 1 asks the server for a code, which it stores with the time and also keeps
            // in LastVerifyCode.
            OnMain(() => { App.username = "rider@example.com"; App.loginstat = 1; });
            yield return "wait 1";
            // Read only after the wait, since LastVerifyCode is set only once the server has
            // handled the loginstat 1 message; the server accepts the code for 300 seconds and
            // then binds the serial sent with it.
            OnMain(() => { App.verify = server.LastVerifyCode; App.loginstat = 2; });
            yield return "wait 1";
        }

        void Operator(string line) { server.OperatorAsync(line).GetAwaiter().GetResult(); }

        /// <summary>
        /// Each row gives soc, alarmstat and timeout, then the battery icon and model name
        /// expected. For example, soc 57 shows bat5.ico, and alarm 0 with timeout 5000 shows the
        /// name without a space before Offline.
        /// </summary>
        [Theory]
        [InlineData(9, 1, 0, "bat0.ico", "VelbeVex-VCU Battery Disconnect\n")]
        [InlineData(57, 2, 0, "bat5.ico", "VelbeVex-VCU Shaking\n")]
        [InlineData(100, 3, 5000, "batfull.ico", "VelbeVex-VCU FellOffline\n")]
        [InlineData(95, 4, 0, "bat9.ico", "VelbeVex-VCU Sleep\n")]
        [InlineData(50, 0, 5000, "bat5.ico", "VelbeVex-VCUOffline\n")]
        public void StatusShowsTheVcu(int soc, int alarm, int timeout, string icon, string name)
        {
            string screen = Phone(Steps());
            // Besides the row values, these check the fixed fields: remoteon 1 shows Turn Off with
            // poweron.ico, anti_theft 1 shows Unlock with lock.ico, and speedlimit, left false,
            // shows off in both its labels.
            foreach (string shown in new[] { "BattSOC: " + soc + "%", "SOCImage: image " + icon, "ModelNmae: My VeltaVo's Control System: " + name,
                "RestDistance: 23Km", "ModelSOC: 88%", "ModelType: VCU7224", "ModelSN: " + Vcu, "AutoLock Delay 12s", "Vibration Alarm:3",
                "WheelAlarm: on", "Wheel Motion Alarm: On", "SpeedLimit: off", "SpeedLimit: Off", "RatedVoltage: 60V", "sensor distance: 2",
                "KeyOnName: Turn Off", "image poweron.ico", "AntiThiefName: Unlock", "image lock.ico", "ZuotongLockName: Open Seat", "CH 1" })
                Assert.Contains(shown, screen);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center)
                    yield return line;
                ShowVcu(new VcuState { battsoc = soc, alarmstat = alarm, restdistance = 23, vcusoc = 88, ModelType = "VCU7224", lockdelay = 12, vibalarm = 3,
                    wheelalarm = true, ratedvoltage = 60, keydistance = 2, remoteon = 1, anti_theft = 1 });
                OnMain(() => { App.scanResult.timeout = timeout; App.NewVcuMessage = 10; });
                yield return "wait 0.5";
                yield return "show";
            }
        }

        [Fact]
        public void TilesAreColouredByTheLinkState()
        {
            var colours = new List<Color>();
            Phone(Steps());
            // One colour per state change, in order. The changes accumulate, because nothing
            // resets between them: RcvRemoteCount 1 gives Orange and back to 0 gives LightGray,
            // then login and password give LightBlue twice.
            Assert.Equal(new[] { Color.Orange, Color.LightGray, Color.LightBlue, Color.LightBlue, Color.LightCyan, Color.LightGreen }, colours);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center)
                    yield return line;
                foreach (Action state in new Action[] { () => App.RcvRemoteCount = 1, () => App.RcvRemoteCount = 0, () => App.CAT1_Loggined = true,
                    () => App.PassOk = 1, () => App.BindingStat = 0, () => App.isConnected = false })
                {
                    OnMain(state);
                    yield return "wait 0.5";
                    // Read after each wait, on the main thread, so the page has had time to react
                    // to the change.
                    OnMain(() => colours.Add(Centre().FindByName<StackLayout>("grid3").BackgroundColor));
                }
            }
        }

        [Fact]
        public void CommandsNeedABindingAndParseTheirSheets()
        {
            var sent = new List<string>();
            // The list itself is the subscriber key; every SendMqtt text from a CenterPage is
            // collected until the unsubscribe after Phone returns.
            MessagingCenter.Subscribe<CenterPage, string>(sent, "SendMqtt", (page, text) => sent.Add(text));
            string screen = Phone(Steps());
            MessagingCenter.Unsubscribe<CenterPage, string>(sent, "SendMqtt");

            // The first KeyOnName tap comes before currentvcudeviceid is set, so it gets this
            // alert and sends nothing.
            Assert.Contains("[alert] Can not get Server bound messsage", screen);
            // Switches send the opposite of what they show; "Disable" sends 0, "48V" 48, and cancel or a dismissed sheet nothing.
            Assert.Equal(new[] { "KEY1", "FD0", "ZUOTONG1", "LOCK12", "LOCK0", "VIBU0", "PHONEKEY2", "WHEEL0", "SPDL1", "OSPD0", "DVOL48", "RESET" }, sent);
            Assert.Contains("SwitchCHNumber: CH 2", screen);
            Assert.Contains("[alert] Message: No messages", screen);
            Assert.Contains("VeltaVoUserManual.pdf", screen);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center)
                    yield return line;
                yield return "tap KeyOnName";
                yield return "ok";
                OnMain(() => App.currentvcudeviceid = Vcu);
                ShowVcu(new VcuState { ModelType = "VCU7224", anti_theft = 1, wheelalarm = true, overspeedalarm = true });
                yield return "wait 0.5";
                // Traced against the VCU shown: remoteon 0 makes KeyOnName send KEY1, anti_theft 1
                // makes AntiThiefName send FD0, wheelalarm true gives WHEEL0, speedlimit false
                // gives SPDL1, and overspeedalarm true gives OSPD0.
                foreach (string line in new[] { "tap KeyOnName", "tap AntiThiefName", "tap ZuotongLockName", "tap AutoLockName", "12", "tap AutoLockName", "Disable",
                    "tap AutoLockName", "cancel", "tap AutoLockName", "back", "tap VibAlarmName", "back", "tap PhoneKeyName", "back", "tap VibAlarmName", "Disable", "tap PhoneKeyName", "2", "tap WheelAlarmName", "tap SpeedLimitName",
                    "tap OverSpeedAlarmName", "tap RatedVoltageName", "48V", "tap ResetButton", "Reset", "tap SwitchCHName", "wait 0.5",
                    "tap MessageName", "ok", "tap UserManualName", "tap Return" })
                    yield return line;
            }
        }

        [Fact]
        public void ServerStateAndCommandsGoBothWays()
        {
            // After the login binds the VCU, taps reach the server's Command handler: KEY1 sets
            // remoteon to 1 and LOCK12 sets lockdelay to 12. The server republishes its state, so
            // Turn Off shows.
            string screen = Phone(Steps());
            var vcu = server.GetVcu(Vcu);
            Assert.Equal(1, vcu.remoteon);
            Assert.Equal(12, vcu.lockdelay);
            foreach (string shown in new[] { "BattSOC: 57%", "SOCImage: image bat5.ico", "KeyOnName: Turn Off", "AutoLock Delay 12s", "hello rider" })
                Assert.Contains(shown, screen);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center.Concat(Login()))
                    yield return line;
                // Runs on the test thread while the iterator is paused, after the login waits, so
                // the VCU already exists on the server; the new state is published retained on its
                // vcu topic.
                Operator($"set {Vcu} battsoc 57");
                // App.clientid is read only now, after the login has run.
                Operator("msg " + App.clientid + " hello rider");
                yield return "wait 1";
                yield return "tap KeyOnName";
                yield return "tap AutoLockName";
                yield return "12";
                yield return "wait 1";
                yield return "tap MessageName";
                yield return "ok";
                yield return "show";
            }
        }

        [Fact]
        public void RecordsListByDayAndATripShowsItsChartAndTrack()
        {
            RecordData Trip(string day, string time, float km, params float[] speeds)
            {
                // Samples step 0.001 in longitude at a fixed latitude. TotalTimes 1800 is expected
                // as 30mins and TotalConsumePower 250 as 250Wh.
                return new RecordData { DriveDay = day, DriveTime = time, TotalDistance = km, TotalTimes = 1800, TotalConsumePower = 250, DriveMaxSpeed = speeds.Max(),
                    Records = speeds.Select((s, i) => new Record { Speed = s, Lng = 116.404 + i * 0.001, Lat = 39.915 }).ToList() };
            }
            // The server answers a records request with this records/SERIAL.json file. The two
            // trips of one day are written apart, yet the list groups them under one day header as
            // 0 and 1, leaving the other day's trip as 2.
            File.WriteAllText(Path.Combine(DataFolder, "server", "records", Vcu + ".json"), JsonConvert.SerializeObject(new[]
            {
                Trip("2024-05-01", "08:00", 3.5f, 10), Trip("2024-05-02", "09:15", 12.5f, 0, 20, 35, 30, 0), Trip("2024-05-01", "17:30", 4, 12)
            }));
            // No login is done here; the records request carries only the device id, and the
            // server reads the file without checking any binding.
            App.currentvcudeviceid = Vcu;

            string screen = Phone(Center.Concat(new[] { "tap DistanceName", "wait 1", "show", "pick Records 2", "quit" }));
            Assert.Contains("Records:\n  [2024-05-01]\n  0. 08:00  3.5 Km\n  1. 17:30  4 Km\n  [2024-05-02]\n  2. 09:15  12.5 Km", screen);
            foreach (string shown in new[] { "DrvDate: 2024-05-02 09:15", "Drive Mileage:12.5km", "Drive Time:30mins", "Energy Consumption: 250Wh" })
                Assert.Contains(shown, screen);
            var trip = (SegRecordPage)Modal();
            SKBitmap chart = trip.FindByName<SKCanvasView>("speedView").Snapshot;
            Assert.Contains(chart.Pixels, p => p == SKColors.LightBlue); // the average speed line, drawn from the samples
            // The first sample, at 116.404 and 39.915, reaches the track already converted, with
            // the same values the conversion test expects.
            Assert.Contains("lineArr = [[116.41024449916938,39.91640428150164],", ((HtmlWebViewSource)trip.FindByName<WebView>("webView").Source).Html);
        }

        [Fact]
        public void BothMapsGetGcj02PositionsThroughCallJS()
        {
            // Geolocation reads this as latitude 50 and longitude 10. callJS then gets the VCU's
            // converted longitude and latitude followed by the phone's 10 and 50, which stay
            // unchanged.
            Environment.SetEnvironmentVariable("PHONE_LOCATION", "50,10");
            var evals = new List<string>();
            Phone(Steps());
            foreach (string page in new[] { "CenterPage", "MapPage" })
                Assert.Contains(page + " javascript:callJS(116.41024449916938,39.91640428150164,10,50)", evals);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center)
                    yield return line;
                yield return "tap Map";
                OnMain(() =>
                {
                    // Hooked after Map opened as a modal page, so both the centre page underneath
                    // and the map page are watched.
                    foreach (Page page in new[] { Centre(), Modal() })
                        page.FindByName<WebView>("webView").EvalRequested += (s, e) => evals.Add(page.GetType().Name + " " + e.Script);
                    App.scanResult.vcu.lat = 39.915;
                    App.scanResult.vcu.lng = 116.404;
                });
                yield return "wait 1";
            }
        }

        [Fact]
        public void AClosedMapStopsSendingPositions()
        {
            var evals = new List<string>();
            Phone(Steps());
            // The handler is attached before back closes the map, so any script evaluated after
            // the position change would appear here.
            Assert.Empty(evals);

            IEnumerable<string> Steps()
            {
                foreach (string line in Center)
                    yield return line;
                yield return "tap Map";
                yield return "wait 0.6";
                OnMain(() => Modal().FindByName<WebView>("webView").EvalRequested += (s, e) => evals.Add(e.Script));
                yield return "back";
                OnMain(() => App.vculat = 39.915);
                yield return "wait 1";
            }
        }

        [Theory]
        [InlineData(typeof(CenterPage))]
        [InlineData(typeof(SegRecordPage))]
        public void OutOfChinaPointsStayAndOthersMoveToGcj02(Type pageType)
        {
            // Makes the page without running its constructor, so the conversion methods run
            // without any UI. dynamic lets the same calls work on both page types.
            dynamic page = RuntimeHelpers.GetUninitializedObject(pageType);
            Assert.True(page.outofchina(72.003, 30.0));
            // These pin the box edges: longitude 72.003 is outside, 72.004 with latitude 0.8293 is
            // inside, and latitude 55.8272 is outside.
            Assert.False(page.outofchina(72.004, 0.8293));
            Assert.True(page.outofchina(120.0, 55.8272));
            // The result comes back through the tlng and tlat fields, not as a return value; 10,50
            // lies outside the box, so it stays as it was.
            page.wgs84togcj02(10.0, 50.0);
            Assert.Equal((10.0, 50.0), ((double)page.tlng, (double)page.tlat));
            page.wgs84togcj02(116.404, 39.915);
            Assert.Equal(116.41024449916938, (double)page.tlng, 12);
            Assert.Equal(39.91640428150164, (double)page.tlat, 12);
        }

        [Fact]
        public void SystemPageSummarisesAndSendsThroughTheServer()
        {
            // The ServiceNet tap is expected to show this value on its web line.
            App.Link1 = "http://net.example/service";
            string screen = Phone(Steps());
            var vcu = server.GetVcu(Vcu);
            // ModelPower, AntiThief and PhoneKey with the answer 3 each reach the server as
            // commands: remoteon 1, anti_theft 1 and keydistance 3.
            Assert.Equal((1, 1, 3), (vcu.remoteon, vcu.anti_theft, vcu.keydistance));
            // The Suggest text goes to velbevex/suggest, which the server only prints, in this
            // form.
            Assert.Contains("suggestion from " + App.clientid + ": more range please", serverOut.ToString());
            foreach (string shown in new[] { "ModelType: VCU Model:VCU7224", "ModelSN: VCU SN:" + Vcu, "[Remote is Off]", "[Remote is On]",
                "service due", "web http://net.example/service", "UserManual.pdf", "== Driving Record ==", "== 1234 ==" })
                Assert.Contains(shown, screen);

            IEnumerable<string> Steps()
            {
                // Here the login follows the device pick directly, without CenterButton; the
                // system page is opened through SystemButton instead.
                foreach (string line in new[] { "allow", "pick DeviceList 1" }.Concat(Login()))
                    yield return line;
                Operator("msg " + App.clientid + " service due");
                foreach (string line in new[] { "tap SystemButton", "wait 0.6", "tap ModelPower", "tap AntiThief", "tap PhoneKey", "3", "wait 1",
                    "tap Suggest", "more range please", "tap Message", "ok", "tap ServiceNet", "tap Return", "tap UserManual", "tap Return",
                    "tap Energy", "tap Return", "tap ServicePro", "tap returnback", "tap ReturnButton" })
                    yield return line;
            }
        }
    }
}
