/*
 * Chooses the start page from a stored privacy-policy flag, loads the chat identity from secure
 * storage and keeps an MQTT link open from a background loop. Pages talk to it in two ways: they
 * set public static fields, which Tick polls every 200 ms and turns into published messages, and
 * they send MessagingCenter messages. Incoming messages are moved to the main thread, split by
 * topic segment and handled in Received, which writes the same static fields or passes data on to
 * pages. Both loops stop once Current no longer refers to this instance, and Link then disconnects
 * and disposes the client.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using Newtonsoft.Json;
using VelbeVex.Interfaces;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    /// <summary>
    /// The application: picks the first page and holds the state the pages share.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// True when the UI language is Chinese; Bound uses it to pick the alert text.
        /// </summary>
        public static bool CN;
        public static string username, password = "", verify = "";
        /// <summary>
        /// Values 1, 2 and 20 make Tick publish a login request and reset this to 0; the login
        /// popup only opens while it is 0.
        /// </summary>
        public static int loginstat;
        public static bool NeedLogin;
        public static string localAgent = "None";
        public static Xamarin.Essentials.Location pos;
        public static double userlng, userlat, vculng, vculat;
        public static ScanResult scanResult;
        public static bool ReceivedVCUFrame;
        public static int NewVcuMessage;
        public static int RcvRemoteCount = 0;
        public static bool CAT1_Loggined;
        /// <summary>
        /// BindingStat is the index of the scanned device in the last bind reply, or -1 when none
        /// matched; NotBindStat set to 99 makes Tick ask for a login.
        /// </summary>
        public static int PassOk = 0, BindingStat = -1, ownertype = 0, NotBindStat;
        public static string currentvcudeviceid = "00000000";
        public static bool isConnected, bms;
        public static string ModelName = "";
        public static char HardVer;
        public static int Softver1;
        public static int channel = 1;
        public static string Link0 = "", Link1 = "", Link2 = "", Link3 = "";
        public static string TalkWith = "", nickname = "", autosave = "1", clientid = "", remoteid = "";
        /// <summary>
        /// Received adds to this list under a lock, so readers should take the same lock.
        /// </summary>
        public static List<TalkMsg> talkmsgs = new List<TalkMsg>();
        /// <summary>
        /// Tick reads and clears this: 1 sends sendbuf, 2 sends sendmsg as text, 3 sends the
        /// username.
        /// </summary>
        public static int sendid;
        public static string sendmsg = "";
        public static bool ChatClosed = true;
        public static List<string> RemoteFileNames = new List<string>();
        public static string fileName;
        public static bool loadfile;
        /// <summary>
        /// Set to 2 to ask for the file named by fileName; Received writes the file and sets it to
        /// 1.
        /// </summary>
        public static int Downloaded;
        public static List<VCUSMsg> VcuMessages = new List<VCUSMsg>();
        public static byte[] sendbuf;

        // The code's own server; the setting VELBEVEX_SERVER (host[:port]) replaces it.
        const string Server = "203.0.113.10";
        /// <summary>
        /// One client serves the whole app lifetime; Link disposes it when its loop ends, after
        /// which Publish calls fail silently.
        /// </summary>
        readonly IMqttClient mqtt = new MqttClientFactory().CreateMqttClient();
        /// <summary>
        /// Every topic asked for so far; Link resubscribes all of them after each reconnect, and
        /// the lock is needed because Link runs off the main thread.
        /// </summary>
        readonly List<string> topics = new List<string>();
        LoginPage2 login;
        /// <summary>
        /// True after a login sent with loginstat 2 or 20 until the bind reply arrives; while set,
        /// Tick opens no login popup.
        /// </summary>
        bool pending;
        /// <summary>
        /// Name of the file currently requested; it stops Tick from asking again while Downloaded
        /// stays 2, and Received accepts only a reply whose topic carries this name.
        /// </summary>
        string fetching;

        public App()
        {
            InitializeComponent();
            CN = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
            // On first run the privacy page is shown; AdapterPage only opens once the preference
            // is set.
            if (Preferences.Get("PrivacyPolicyAccepted", false))
                MainPage = new NavigationPage(new AdapterPage());
            else
                MainPage = new PrivacyPolicyPage();
        }

        protected override async void OnStart()
        {
            TalkWith = await SecureStorage.GetAsync("TalkWith") ?? "";
            nickname = await SecureStorage.GetAsync("NickName") ?? "";
            autosave = await SecureStorage.GetAsync("AutoSave") ?? "1";
            clientid = await SecureStorage.GetAsync("ClientId");
            if (clientid == null)
            {
                // The id is a seven-digit number from 1000000 to 9999999, stored so the broker
                // sees the same client id on every start.
                clientid = new Random().Next(1000000, 10000000).ToString();
                await SecureStorage.SetAsync("ClientId", clientid);
            }
            // A SendMqtt string from either page is sent as raw bytes to the current device's cmd
            // topic.
            MessagingCenter.Subscribe<CenterPage, string>(this, "SendMqtt", (p, cmd) => SendCmd(cmd));
            MessagingCenter.Subscribe<SystemPage, string>(this, "SendMqtt", (p, cmd) => SendCmd(cmd));
            MessagingCenter.Subscribe<SystemPage, string>(this, "Suggest", (p, text) =>
            {
                if (Current == this)
                    Publish("velbevex/suggest", new { clientid, text });
            });
            MessagingCenter.Subscribe<RecordPage, string>(this, "GetRecords", (p, id) =>
            {
                if (Current == this)
                    Publish("velbevex/records", new { clientid, deviceid = id });
            });
            // The handler runs on an MQTTnet thread, so the payload is turned into an array first
            // and all state is then changed on the main thread.
            mqtt.ApplicationMessageReceivedAsync += e =>
            {
                string topic = e.ApplicationMessage.Topic;
                byte[] data = e.ApplicationMessage.Payload.ToArray();
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Messages that arrive after this App is replaced are ignored.
                        if (Current == this)
                            Received(topic.Split('/'), data);
                    }
                    catch (Exception)
                    {
                        // a malformed message is dropped
                    }
                });
                return Task.CompletedTask;
            };
            // Registered before Link starts so the first connect subscribes to it through Topics.
            Subscribe("velbevex/" + clientid + "/#");
            _ = Task.Run(Link);
            Device.StartTimer(TimeSpan.FromMilliseconds(200), Tick);
            try
            {
                // If the location lookup fails, pos stays null and Tick leaves localAgent as
                // "None".
                pos = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Keeps the link to the server up while this is the running app.</summary>
        async Task Link()
        {
            // For example, "host:8883" gives host and port 8883, while "host" alone uses the
            // default port 1883.
            string[] server = (Environment.GetEnvironmentVariable("VELBEVEX_SERVER") is string s && s != "" ? s : Server).Split(':');
            var options = new MqttClientOptionsBuilder().WithTcpServer(server[0], server.Length > 1 ? int.Parse(server[1]) : 1883)
                .WithClientId(clientid).Build();
            // Checks the connection every 500 ms; after each reconnect every recorded topic is
            // subscribed again.
            while (Current == this)
            {
                if (!mqtt.IsConnected)
                {
                    try
                    {
                        await mqtt.ConnectAsync(options);
                        foreach (string topic in Topics())
                            await mqtt.SubscribeAsync(topic);
                    }
                    catch (Exception)
                    {
                    }
                }
                await Task.Delay(500);
            }
            try
            {
                await mqtt.DisconnectAsync();
            }
            catch (Exception)
            {
            }
            mqtt.Dispose();
        }

        string[] Topics()
        {
            // Returns a copy taken under the lock, so Link can await SubscribeAsync without
            // holding the lock.
            lock (topics)
                return topics.ToArray();
        }

        /// <summary>
        /// Duplicate topics are ignored; when offline the topic is only recorded, and Link
        /// subscribes to it on the next connect.
        /// </summary>
        async void Subscribe(string topic)
        {
            lock (topics)
            {
                if (topics.Contains(topic))
                    return;
                topics.Add(topic);
            }
            try
            {
                if (mqtt.IsConnected)
                    await mqtt.SubscribeAsync(topic);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A byte[] is sent as it is and any other value as UTF-8 JSON; if publishing fails the
        /// message is dropped, not queued.
        /// </summary>
        async void Publish(string topic, object value)
        {
            try
            {
                byte[] data = value as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
                await mqtt.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(data).Build());
            }
            catch (Exception)
            {
            }
        }

        void SendCmd(string cmd)
        {
            // Before any bind the device id is still "00000000".
            if (Current == this)
                Publish("velbevex/" + currentvcudeviceid + "/cmd", Encoding.UTF8.GetBytes(cmd));
        }

        /// <summary>Hands each value the pages set on once.</summary>
        bool Tick()
        {
            // Returning false stops the timer for an App that has been replaced.
            if (Current != this)
                return false;
            if (localAgent == "None" && pos != null)
                localAgent = "Other";
            if (NotBindStat == 99)
            {
                NotBindStat = 0;
                NeedLogin = true;
            }
            // Because login is cleared on Dismissed, a later NeedLogin can open the popup again,
            // but only one popup is open at a time.
            if (NeedLogin && login == null && loginstat == 0 && !pending)
            {
                login = new LoginPage2();
                login.Dismissed += (s, e) => login = null;
                MainPage.Navigation.ShowPopup(login);
            }
            // The steps below need a connection; their flags stay set while offline, so the
            // requests are sent later rather than lost.
            if (!mqtt.IsConnected)
                return true;
            if (loginstat == 1 || loginstat == 2 || loginstat == 20)
            {
                Publish("velbevex/login", new
                {
                    clientid, username, loginstat, verify, password, serialnumber = scanResult?.SerialNumber,
                    scanResult?.ModelName, isvcu = scanResult?.IsVcu ?? false
                });
                // With loginstat 1 no bind reply is awaited; with 2 or 20 the popup is held back
                // until Bound runs.
                pending = loginstat != 1;
                loginstat = 0;
            }
            if (Downloaded == 2 && fileName != null && fetching != Path.GetFileName(fileName))
            {
                fetching = Path.GetFileName(fileName);
                Publish("velbevex/file", new { clientid, name = fetching });
            }
            // Publishes the message for TalkWith and then clears sendid, so each request is sent
            // once.
            if (sendid != 0)
            {
                // 2 text, 1 photo (sendbuf), 3 tells the new contact who we are (no bubble there)
                byte[] buf = sendid == 1 ? sendbuf : Encoding.UTF8.GetBytes(sendid == 3 ? username ?? "" : sendmsg);
                // Text goes out as type 0, while photo and introduction keep types 1 and 3; frame
                // is always 1.
                Publish("velbevex/chat/" + TalkWith, new TalkMsg { type = sendid == 2 ? 0 : sendid, frame = 1, buf = buf, remoteid = clientid });
                sendid = 0;
            }
            return true;
        }

        /// <summary>A message from the server (or a chat partner), on the main loop.</summary>
        void Received(string[] topic, byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            // Chat topics look like velbevex/chat/name, so segment 1 is "chat"; other topics look
            // like velbevex/id/kind, with kind in segment 2.
            if (topic[1] == "chat")
            {
                var m = JsonConvert.DeserializeObject<TalkMsg>(text);
                remoteid = m.remoteid ?? "";
                // A type 3 introduction only updates remoteid and adds no bubble.
                if (m.type != 3)
                    lock (talkmsgs)
                        talkmsgs.Add(m);
                return;
            }
            switch (topic[2])
            {
                case "bind":
                    Bound(JsonConvert.DeserializeObject<BindDevice>(text));
                    break;
                case "vcu":
                    // Frames for any device other than the current one are ignored; a matching
                    // frame resets scanResult.timeout.
                    if (topic[1] == currentvcudeviceid && scanResult != null)
                    {
                        scanResult.vcu = JsonConvert.DeserializeObject<VcuState>(text);
                        scanResult.timeout = 0;
                        ReceivedVCUFrame = true;
                    }
                    break;
                case "files":
                    RemoteFileNames = JsonConvert.DeserializeObject<List<string>>(text);
                    break;
                case "file":
                    // The file name is in segment 3, for example velbevex/id/file/name; the reply
                    // must match both fetching and the pending request.
                    if (Downloaded == 2 && fileName != null && topic[3] == fetching && fetching == Path.GetFileName(fileName))
                    {
                        File.WriteAllBytes(fileName, data);
                        fetching = null;
                        Downloaded = 1;
                    }
                    break;
                case "records":
                    MessagingCenter.Send(this, "Records", JsonConvert.DeserializeObject<List<RecordData>>(text));
                    break;
                case "msg":
                    VcuMessages.Add(JsonConvert.DeserializeObject<VCUSMsg>(text));
                    break;
            }
        }

        void Bound(BindDevice b)
        {
            pending = false;
            // A negative count means the login was refused; pending has already been cleared, so
            // the popup can open again.
            if (b.count < 0)
            {
                if (CN)
                    Acr.UserDialogs.UserDialogs.Instance.Alert("登录失败");
                else
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Login refused.");
                return;
            }
            CAT1_Loggined = true;
            PassOk = 1;
            NeedLogin = false;
            // Gives -1 when no listed device has the scanned serial number.
            BindingStat = b.device.FindIndex(d => d.serialnumber == scanResult?.SerialNumber);
            if (BindingStat >= 0)
            {
                DeviceMsg d = b.device[BindingStat];
                // 2 when this client is recorded as clientid0 for the device, otherwise 1.
                ownertype = d.clientid0 == clientid ? 2 : 1;
                currentvcudeviceid = d.deviceid;
                Subscribe("velbevex/" + d.deviceid + "/vcu");
            }
            // Peers publish to velbevex/chat/ plus their TalkWith value, so this receives chats
            // sent to our username.
            Subscribe("velbevex/chat/" + username);
        }
    }

    /// <summary>
    /// Shared-code contract for the Bluetooth access request; platform projects provide the
    /// implementation.
    /// </summary>
    public interface IPermissionService
    {
        System.Threading.Tasks.Task<bool> RequestBluetoothPermission();
    }
}

namespace VelbeVex.Interfaces
{
    /// <summary>
    /// Lets shared code close the app without referencing platform APIs.
    /// </summary>
    public interface IAppCloser
    {
        void CloseApp();
    }
}
