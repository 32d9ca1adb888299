/*
 * Tests the app's link to a CloudServer started for each test, driving the app through the phone
 * runner and then checking the screen text and App's static fields. PhoneTest's constructor runs
 * first, resetting App and making a fresh data folder, and this constructor then starts the server
 * in a folder inside it and points the app at that server's port. A test's script mixes typed
 * lines with Actions, which run between lines on the thread reading the script. LoggedIn puts the
 * password registration in front of a test's own steps, so those steps run with the app already
 * logged in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using MQTTnet;
using Newtonsoft.Json;
using VcuServer;
using Xamarin.Forms;
using Xunit;

namespace VelbeVex.Tests
{
    /// <summary>App's link to the server stand-in, started here on a free loopback port, and LoginPage2's rules.</summary>
    public class ServerLinkTests : PhoneTest, IDisposable
    {
        const string Serial = "VCU0001";
        readonly string serverFolder;
        readonly CloudServer server;

        public ServerLinkTests()
        {
            serverFolder = Path.Combine(DataFolder, "server");
            // server.Port is read only after StartAsync, so VELBEVEX_SERVER replaces PhoneTest's
            // unreachable address with the port this server is listening on.
            server = new CloudServer(serverFolder, 0, TextWriter.Null);
            server.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1:" + server.Port);
            // Gives the app a location; PopupRules clears it to get the GPS alert, and
            // VcuStateReachesScanResult expects App.pos to be set.
            Environment.SetEnvironmentVariable("PHONE_LOCATION", "31.2,121.4");
            // Set after PhoneTest has reset App's statics, so each test starts with a VCU scan
            // result that carries Serial; the not-bound case of BindDeviceNotBoundOrRefused sets
            // it back to null.
            App.scanResult = new ScanResult { Name = "VCU", SerialNumber = Serial, ModelName = "VX48", IsVcu = true, vcu = new VcuState() };
        }

        /// <summary>
        /// Because this class implements IDisposable again, xUnit calls this method rather than the
        /// base's public Dispose; the server is disposed before the base deletes the data folder
        /// that holds the server's folder.
        /// </summary>
        void IDisposable.Dispose()
        {
            Environment.SetEnvironmentVariable("PHONE_LOCATION", null);
            server.Dispose();
            Dispose();
        }

        /// <summary>The password registration through the popup: quickest way to a login.</summary>
        static readonly string[] PasswordLogin = { "wait 0.3", "toggle InputUserSwitch", "type UserName a@b.com",
            "type Password password1", "type ConfirmPassword password1", "tap LogCommand", "wait 1" };

        /// <summary>Runs the phone; CODE is the server's last verify code when the line is read, an Action runs then (and the loop waits 0.6 s).</summary>
        string Phone(params object[] lines)
        {
            var output = new StringWriter();
            // The local Script takes the place of a plain reader, so Actions can run between lines
            // and CODE is filled in at the moment its line is read.
            Xamarin.Forms.Platform.Android.Phone.Run(typeof(Droid.MainActivity).Assembly, new Script(lines, server), output);
            return output.ToString();
        }

        string LoggedIn(params object[] then)
        {
            // NeedLogin makes the app open the login popup; the test's own steps follow the login,
            // and quit ends the run.
            App.NeedLogin = true;
            return Phone(PasswordLogin.Concat(then).Append("quit").ToArray());
        }

        /// <summary>
        /// Script runs a plain Action at once on the reading thread; this wrapper only posts it, so
        /// it runs on the app's main loop during the wait 0.6 that follows.
        /// </summary>
        static Action OnLoop(Action a) { return () => Device.BeginInvokeOnMainThread(a); }

        /// <summary>
        /// Builds an instance without running its constructor, so MessagingCenter gets a sender of
        /// the right page type and no page is created.
        /// </summary>
        static T Sender<T>() { return (T)RuntimeHelpers.GetUninitializedObject(typeof(T)); }

        sealed class Script : TextReader
        {
            readonly Queue<object> lines;
            readonly CloudServer server;

            public Script(object[] lines, CloudServer server) { this.lines = new Queue<object>(lines); this.server = server; }

            public override string ReadLine()
            {
                // A null line marks the end of the input.
                if (lines.Count == 0)
                    return null;
                object line = lines.Dequeue();
                if (line is Action a)
                {
                    a();
                    // The runner reads this line in place of the Action, so the app has 0.6 s to
                    // react before the next line.
                    return "wait 0.6";
                }
                // CODE is read after the earlier tap VerifyCmd has made the server issue a code;
                // WRONG becomes a six-digit code that never matches, e.g. last code "483920" gives
                // "100000", and "100000" gives "100001".
                return ((string)line).Replace("CODE", server.LastVerifyCode).Replace("WRONG", server.LastVerifyCode == "100000" ? "100001" : "100000");
            }
        }

        /// <summary>
        /// A second MQTT client on the same server; payloads are added under a lock because the
        /// handler runs on MQTTnet's threads while the test reads the list afterwards.
        /// </summary>
        IMqttClient Other(string topic, List<string> got)
        {
            var c = new MqttClientFactory().CreateMqttClient();
            c.ApplicationMessageReceivedAsync += e =>
            {
                lock (got)
                    got.Add(e.ApplicationMessage.ConvertPayloadToString());
                return System.Threading.Tasks.Task.CompletedTask;
            };
            c.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", server.Port).Build()).Wait();
            if (topic != null)
                c.SubscribeAsync(topic).Wait();
            return c;
        }

        [Fact]
        public void CodeRequestThenCodeLoginBindsThroughThePopup()
        {
            // A value the app would not set, so the later check for 0 shows that login changed it.
            App.NotBindStat = 99;
            // ok dismisses the email alert shown after the code request.
            string screen = Phone("wait 0.3", "type UserName a@b.com", "tap VerifyCmd", "ok", "wait 1", "type ValidCode CODE", "tap LogCommand", "wait 1", "quit");
            Assert.Contains("== popup LoginPage2 ==", screen);
            Assert.Contains("Please open your Email", screen);
            Assert.Contains("Get Verify Code(5", screen);
            Assert.Equal(0, App.NotBindStat);
            Assert.False(App.NeedLogin);
            Assert.True(App.CAT1_Loggined);
            Assert.Equal((1, 0, 2, Serial), (App.PassOk, App.BindingStat, App.ownertype, App.currentvcudeviceid));
            Assert.True(App.ReceivedVCUFrame);
            Assert.Equal(48, App.scanResult.vcu.ratedvoltage);
            Assert.Equal("VX48", App.scanResult.vcu.ModelType);
        }

        [Fact]
        public void RefusedLoginIsToldAndThePopupComesBackUntilExit()
        {
            App.NeedLogin = true;
            string screen = Phone("wait 0.3", "type UserName 13812345678", "tap VerifyCmd", "wait 1", "type ValidCode WRONG", "tap LogCommand", "wait 1", "wait 1", "tap ExitCommand", "wait 0.5", "quit");
            Assert.Contains("[alert] Login refused. [OK]", screen);
            // Searches only after the refusal, so this checks that the popup opens again rather
            // than finding its first showing.
            Assert.Contains("== popup LoginPage2 ==", screen.Substring(screen.IndexOf("Login refused")));
            Assert.False(App.NeedLogin);
            Assert.False(App.CAT1_Loggined);
            // A refused login leaves the app unbound: PassOk 0, BindingStat -1 and the device id
            // of eight zeros.
            Assert.Equal((0, -1, "00000000"), (App.PassOk, App.BindingStat, App.currentvcudeviceid));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BindDeviceNotBoundOrRefused(bool refused)
        {
            // With no scan result there is no device to bind, yet the login itself is expected to
            // succeed.
            if (!refused)
                App.scanResult = null;
            using (var c = Other(null, null))
            {
                // Three other users log in to the same serial with loginstat 20 first; after that,
                // the app's login to it is expected to be refused.
                for (int i = 0; refused && i < 3; i++)
                    c.PublishStringAsync("velbevex/login", JsonConvert.SerializeObject(new { clientid = "900000" + i, username = i + "@x.cn", loginstat = 20, password = "p", serialnumber = Serial, isvcu = true })).Wait();
                c.DisconnectAsync().Wait();
            }
            string screen = LoggedIn();
            Assert.Equal(refused, screen.Contains("Login refused"));
            Assert.Equal(!refused, App.CAT1_Loggined);
            Assert.Equal((-1, "00000000"), (App.BindingStat, App.currentvcudeviceid));
        }

        [Fact]
        public void VcuStateReachesScanResult()
        {
            // The operator changes battsoc on the server's VCU right after login, and the app's
            // copy has to follow.
            LoggedIn(() => server.OperatorAsync($"set {Serial} battsoc 57").Wait());
            Assert.Equal(57, App.scanResult.vcu.battsoc);
            Assert.True(App.ReceivedVCUFrame);
            Assert.Equal(0, App.scanResult.timeout);
            Assert.Equal("Other", App.localAgent);
            Assert.NotNull(App.pos);
        }

        [Fact]
        public void SendMqttReachesTheServersVcu()
        {
            // KEY1 and LOCK12 go out as MQTT commands; LOCK12 is expected to set lockdelay to 12
            // both on the server and in the app.
            LoggedIn(OnLoop(() => MessagingCenter.Send(Sender<CenterPage>(), "SendMqtt", "KEY1")),
                OnLoop(() => MessagingCenter.Send(Sender<SystemPage>(), "SendMqtt", "LOCK12")));
            Assert.Equal((1, 12), (server.GetVcu(Serial).remoteon, server.GetVcu(Serial).lockdelay));
            Assert.Equal((1, 12), (App.scanResult.vcu.remoteon, App.scanResult.vcu.lockdelay));
        }

        [Fact]
        public void ReconnectsWhenLostAndKeepsServerMessages()
        {
            // Same folder and port, so the app can reconnect to this second server after the first
            // is stopped.
            var again = new CloudServer(serverFolder, server.Port, TextWriter.Null);
            // App.clientid is read only when this Action runs, after the login has set it; the
            // wait 1 gives the app time to reconnect first.
            LoggedIn(() => { server.StopAsync().Wait(); again.StartAsync().Wait(); }, "wait 1", () => again.OperatorAsync("msg " + App.clientid + " back").Wait());
            again.Dispose();
            // Single proves that the message sent after the reconnect arrived exactly once.
            Assert.Equal("back", App.VcuMessages.Single().message);
        }

        [Fact]
        public void RecordsRoundTrip()
        {
            // Relies on the server having created its records folder, because WriteAllText throws
            // when the folder is missing.
            File.WriteAllText(Path.Combine(serverFolder, "records", Serial + ".json"), "[{\"DriveDay\":\"2024-05-01\",\"TotalDistance\":3.5,\"Records\":[]}]");
            List<RecordData> got = null;
            MessagingCenter.Subscribe<App, List<RecordData>>(this, "Records", (a, list) => got = list);
            LoggedIn(OnLoop(() => MessagingCenter.Send(Sender<RecordPage>(), "GetRecords", App.currentvcudeviceid)));
            // Unsubscribing keeps the handler from outliving this test.
            MessagingCenter.Unsubscribe<App, List<RecordData>>(this, "Records");
            Assert.Equal(("2024-05-01", 3.5f), (got.Single().DriveDay, got.Single().TotalDistance));
        }

        [Fact]
        public void CloudFileIsDownloadedIntoFileName()
        {
            File.WriteAllText(Path.Combine(serverFolder, "files", "H3x.hex"), "cloud copy");
            string local = Path.Combine(DataFolder, "H3x.hex");
            // Downloaded 2 asks for the file named by fileName; when the download ends, it is
            // expected to be 1 and the file to hold the server's copy.
            LoggedIn(OnLoop(() => { App.fileName = local; App.Downloaded = 2; }));
            Assert.Equal(new[] { "H3x.hex" }, App.RemoteFileNames);
            Assert.Equal("cloud copy", File.ReadAllText(local));
            Assert.Equal(1, App.Downloaded);
        }

        [Fact]
        public void ChatTextBothWaysWithAnotherUser()
        {
            var got = new List<string>();
            using (var bob = Other("velbevex/chat/bob", got))
            {
                Action say = () =>
                {
                    // Bob first sends a type 3 message with his name, then a type 0 text, both
                    // carrying remoteid 7654321.
                    foreach (var m in new[] { new TalkMsg { type = 3, buf = Encoding.UTF8.GetBytes("bob") }, new TalkMsg { type = 0, frame = 1, buf = Encoding.UTF8.GetBytes("hi, a") } })
                    {
                        m.remoteid = "7654321";
                        bob.PublishStringAsync("velbevex/chat/a@b.com", JsonConvert.SerializeObject(m)).Wait();
                    }
                };
                // sendid 3 with Bob's name is expected to go out as a type 3 message holding the
                // app's own user name; sendid 2 sends "hello" as type 0.
                LoggedIn(OnLoop(() => { App.TalkWith = "bob"; App.sendmsg = "bob"; App.sendid = 3; }),
                    OnLoop(() => { App.sendmsg = "hello"; App.sendid = 2; }), say);
            }
            var sent = got.Select(JsonConvert.DeserializeObject<TalkMsg>).ToList();
            Assert.Equal(new[] { 3, 0 }, sent.Select(m => m.type));
            Assert.Equal(new[] { "a@b.com", "hello" }, sent.Select(m => Encoding.UTF8.GetString(m.buf)));
            Assert.All(sent, m => Assert.Equal(App.clientid, m.remoteid));
            Assert.Equal(0, App.sendid);
            // The app takes remoteid from Bob's messages and keeps only the text in talkmsgs.
            Assert.Equal("7654321", App.remoteid);
            Assert.Equal("hi, a", Encoding.UTF8.GetString(App.talkmsgs.Single().buf));
        }

        /// <summary>
        /// A five-digit code and a code of letters both bring up the same verify-code alert.
        /// </summary>
        [Theory]
        [InlineData("Please Input User Name", "tap VerifyCmd")]
        [InlineData("Please Input Correct Phone Number or Email Address.", "type UserName 1234567", "tap VerifyCmd")]
        [InlineData("Please Input Varify Code.", "type UserName a@b.com", "type ValidCode 12345", "tap LogCommand")]
        [InlineData("Please Input Varify Code.", "type UserName a@b.com", "type ValidCode abcdef", "tap LogCommand")]
        [InlineData("Pleae Open GPS", "toggle InputUserSwitch", "type UserName a@b.com", "tap LogCommand")]
        [InlineData("Username contains space.", "toggle InputUserSwitch", "type UserName a @b.com", "type Password password1", "tap LogCommand")]
        [InlineData("Please Input Password again.", "toggle InputUserSwitch", "type UserName a@b.com", "type Password password1", "tap LogCommand")]
        [InlineData("Password length shoud be 8~16.", "toggle InputUserSwitch", "type UserName a@b.com", "type Password short", "type ConfirmPassword short", "tap LogCommand")]
        [InlineData("Both input Passwords must be same.", "toggle InputUserSwitch", "type UserName a@b.com", "type Password password1", "type ConfirmPassword password2", "tap LogCommand")]
        public void PopupRules(string alert, params string[] lines)
        {
            // Without a location the password login stops at the GPS alert.
            if (alert.Contains("GPS"))
                Environment.SetEnvironmentVariable("PHONE_LOCATION", null);
            App.NeedLogin = true;
            // ok dismisses the alert before quit.
            string screen = Phone(new object[] { "wait 0.3" }.Concat(lines).Concat(new[] { "ok", "quit" }).ToArray());
            Assert.Contains("[alert] " + alert, screen);
            // Every rule stops the popup before a login starts, so loginstat stays 0.
            Assert.Equal(0, App.loginstat);
            Assert.False(App.CAT1_Loggined);
        }
    }
}
