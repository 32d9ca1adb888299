// Stand-in for the VelbeVex cloud server: the MQTT broker, the e-mail/SMS gateway (verify codes on the console),
// device binding, cloud files, trip records and the remote VCUs of the bound vehicles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VcuServer
{
    /// <summary>
    /// The state of one remote VCU, with the field names the app reads (App.scanResult.vcu.*).
    /// </summary>
    public class VcuState
    {
        public int battsoc = 80;
        public int restdistance = 40;
        public bool speedlimit;
        public bool overspeedalarm;
        public bool wheelalarm;
        public int lockdelay;
        public int vibalarm;
        public int ratedvoltage = 48;
        public int keydistance;
        public int alarmstat;
        public string ModelType;
        public int vcusoc = 100;
        public int remoteon;
        public int anti_theft;
        public double lat;
        public double lng;
    }

    /// <summary>
    /// The cloud server: start it with StartAsync, read Port, stop it with StopAsync.
    /// What it prints (verify codes, suggestions, commands) goes to the TextWriter it is given.
    /// </summary>
    public class CloudServer : IDisposable
    {
        class DeviceMsg
        {
            public bool online;
            public string serialnumber;
            public string deviceid;
            public string clientid0;
            public string clientid1;
            public string clientid2;
            public string ModelName;
            public bool isvcu;
            public string VCUType;
        }

        class BindDevice
        {
            public List<DeviceMsg> device = new List<DeviceMsg>();
            public string SN6 = "";
            public int count = -1;
        }

        const string Self = "VcuServer";
        readonly string dataFolder;
        readonly TextWriter output;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        readonly Dictionary<string, (string code, DateTime time)> codes = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        readonly Dictionary<string, DeviceMsg> devices = new Dictionary<string, DeviceMsg>();
        readonly Dictionary<string, VcuState> vcus = new Dictionary<string, VcuState>();
        MqttServer server;

        public int Port { get; private set; }
        public string LastVerifyCode { get; private set; }

        /// <param name="dataFolder">holds files/ (cloud files) and records/SERIAL.json (trip records)</param>
        /// <param name="port">0 picks a free loopback port</param>
        /// <param name="output">where the console lines go (Console.Out when null)</param>
        public CloudServer(string dataFolder, int port = 0, TextWriter output = null)
        {
            this.dataFolder = dataFolder;
            Port = port;
            this.output = TextWriter.Synchronized(output ?? Console.Out);
            Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "records"));
        }

        public async Task StartAsync()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var factory = new MqttServerFactory();
            var options = factory.CreateServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(Port)
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointBoundIPV6Address(IPAddress.None).Build();
            server = factory.CreateMqttServer(options);
            server.InterceptingPublishAsync += OnPublish;
            await server.StartAsync();
            Print($"VcuServer on 127.0.0.1:{Port}, data {Path.GetFullPath(dataFolder)}");
        }

        public async Task StopAsync()
        {
            if (server != null)
            {
                await server.StopAsync(new MqttServerStopOptions());
                server.Dispose();
                server = null;
            }
        }

        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>The VCU of a bound device (null when there is none).</summary>
        public VcuState GetVcu(string serial)
        {
            lock (vcus)
            {
                return vcus.TryGetValue(serial, out var v) ? v : null;
            }
        }

        void Print(string line)
        {
            output.WriteLine(line);
            output.Flush();
        }

        Task Publish(string topic, byte[] payload, bool retain = false)
        {
            var msg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).Build();
            return server.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg) { SenderClientId = Self }, CancellationToken.None);
        }

        Task Publish(string topic, object value, bool retain = false)
        {
            return Publish(topic, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), retain);
        }

        async Task OnPublish(InterceptingPublishEventArgs e)
        {
            if (e.ClientId == Self)
            {
                return;
            }
            string topic = e.ApplicationMessage.Topic;
            string[] parts = topic.Split('/');
            bool cmd = parts.Length == 3 && parts[0] == "velbevex" && parts[2] == "cmd";
            if (!cmd && !(parts.Length == 2 && parts[0] == "velbevex" && new[] { "login", "file", "records", "suggest" }.Contains(parts[1])))
            {
                return;
            }
            string text = e.ApplicationMessage.ConvertPayloadToString();
            await gate.WaitAsync();
            try
            {
                if (cmd)
                {
                    await Command(parts[1], text);
                    return;
                }
                JObject o = JObject.Parse(text);
                string clientid = (string)o["clientid"];
                switch (parts[1])
                {
                    case "login":
                        await Login(o);
                        break;
                    case "file":
                        string name = Path.GetFileName((string)o["name"] ?? "");
                        string path = Path.Combine(dataFolder, "files", name);
                        Print($"file {name} for {clientid}");
                        await Publish($"velbevex/{clientid}/file/{name}", File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]);
                        break;
                    case "records":
                        string rec = Path.Combine(dataFolder, "records", Path.GetFileName((string)o["deviceid"] ?? "") + ".json");
                        JArray list = File.Exists(rec) ? JArray.Parse(File.ReadAllText(rec)) : new JArray();
                        await Publish($"velbevex/{clientid}/records", list);
                        break;
                    case "suggest":
                        Print($"suggestion from {clientid}: {(string)o["text"]}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Print($"bad message on {topic}: {ex.Message}");
            }
            finally
            {
                gate.Release();
            }
        }

        async Task Login(JObject o)
        {
            string clientid = (string)o["clientid"];
            string username = ((string)o["username"] ?? "").Trim();
            int loginstat = (int?)o["loginstat"] ?? 0;
            if (loginstat == 1)
            {
                LastVerifyCode = Random.Shared.Next(100000, 1000000).ToString();
                codes[username] = (LastVerifyCode, DateTime.UtcNow);
                Print($"verify code for {username}: {LastVerifyCode}");
                return;
            }
            if (loginstat != 2 && loginstat != 20)
            {
                return;
            }
            var answer = new BindDevice();
            // a password registration carries no code (the popup hides it); a name keeps its first password
            bool good = loginstat == 20 ? !passwords.TryGetValue(username, out var pw) || pw == (string)o["password"]
                : codes.TryGetValue(username, out var c) && c.code == (string)o["verify"] && (DateTime.UtcNow - c.time).TotalSeconds <= 300;
            string serial = (string)o["serialnumber"];
            if (good && !string.IsNullOrEmpty(serial))
            {
                good = Bind(clientid, serial, (string)o["ModelName"], (bool?)o["isvcu"] ?? false);
            }
            if (good)
            {
                if (loginstat == 20)
                {
                    passwords[username] = (string)o["password"];
                    Print($"password stored for {username}");
                }
                answer.device = devices.Values.Where(d => d.clientid0 == clientid || d.clientid1 == clientid || d.clientid2 == clientid)
                    .OrderBy(d => d.serialnumber == serial ? 0 : 1).ToList();
                answer.count = answer.device.Count;
                answer.SN6 = serial == null ? "" : serial.Substring(Math.Max(0, serial.Length - 6));
            }
            Print($"login {username} ({clientid}): " + (good ? $"{answer.count} device(s)" : "refused"));
            await Publish($"velbevex/{clientid}/bind", answer);
            if (good)
            {
                await Publish($"velbevex/{clientid}/files", Directory.GetFiles(Path.Combine(dataFolder, "files")).Select(Path.GetFileName).OrderBy(n => n).ToList());
                foreach (var d in answer.device.Where(d => d.isvcu))
                {
                    await PublishVcu(d.deviceid);
                }
            }
        }

        bool Bind(string clientid, string serial, string model, bool isvcu)
        {
            if (!devices.TryGetValue(serial, out var d))
            {
                d = new DeviceMsg { serialnumber = serial, deviceid = serial, ModelName = model, isvcu = isvcu, online = isvcu, VCUType = isvcu ? model : "" };
                devices[serial] = d;
            }
            if (d.clientid0 != clientid && d.clientid1 != clientid && d.clientid2 != clientid)
            {
                if (string.IsNullOrEmpty(d.clientid0))
                    d.clientid0 = clientid;
                else if (string.IsNullOrEmpty(d.clientid1))
                    d.clientid1 = clientid;
                else if (string.IsNullOrEmpty(d.clientid2))
                    d.clientid2 = clientid;
                else
                {
                    Print($"{serial} already has three clients, {clientid} refused");
                    return false;
                }
                Print($"bound {serial} to {clientid}");
            }
            if (isvcu)
            {
                lock (vcus)
                {
                    if (!vcus.ContainsKey(serial))
                        vcus[serial] = new VcuState { ModelType = model };
                }
            }
            return true;
        }

        Task PublishVcu(string deviceid)
        {
            return Publish($"velbevex/{deviceid}/vcu", GetVcu(deviceid), true);
        }

        /// <summary>Applies a VCU command text (KEY1, FD0, LOCK12, ...) and republishes the state.</summary>
        async Task Command(string deviceid, string cmd)
        {
            VcuState v = GetVcu(deviceid);
            if (v == null)
            {
                Print($"no VCU {deviceid} for {cmd}");
                return;
            }
            Print($"VCU {deviceid}: {cmd}");
            string key = new string(cmd.TakeWhile(char.IsLetter).ToArray());
            int.TryParse(cmd.Substring(key.Length), out int n);
            switch (key)
            {
                case "KEY": v.remoteon = n; break;
                case "FD": v.anti_theft = n; break;
                case "LOCK": v.lockdelay = n; break;
                case "VIBU": v.vibalarm = n; break;
                case "PHONEKEY": v.keydistance = n; break;
                case "WHEEL": v.wheelalarm = n == 1; break;
                case "SPDL": v.speedlimit = n == 1; break;
                case "OSPD": v.overspeedalarm = n == 1; break;
                case "DVOL": v.ratedvoltage = n; break;
                case "ZUOTONG": Print($"VCU {deviceid}: seat unlocked"); break;
                case "RESET":
                    // the settings go back to their defaults; the measured values and the model stay
                    lock (vcus)
                        vcus[deviceid] = new VcuState { battsoc = v.battsoc, restdistance = v.restdistance, ModelType = v.ModelType, vcusoc = v.vcusoc, lat = v.lat, lng = v.lng };
                    break;
                default: Print($"VCU {deviceid}: unknown command {cmd}"); return;
            }
            await PublishVcu(deviceid);
        }

        /// <summary>
        /// One operator line: `set SERIAL FIELD VALUE` or `msg CLIENTID TEXT`.
        /// </summary>
        public async Task OperatorAsync(string line)
        {
            string[] w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            await gate.WaitAsync();
            try
            {
                if (w.Length == 3 && w[0] == "msg")
                {
                    await Publish($"velbevex/{w[1]}/msg", new { oldis = false, topmsg = "Server " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), message = w[2] });
                    Print($"message sent to {w[1]}");
                }
                else if (w.Length == 3 && w[0] == "set" && w[2].Contains(' '))
                {
                    string[] fv = w[2].Split(' ', 2);
                    VcuState v = GetVcu(w[1]);
                    FieldInfo f = typeof(VcuState).GetField(fv[0]);
                    if (v == null || f == null)
                    {
                        Print(v == null ? $"no VCU {w[1]}" : $"no field {fv[0]}");
                        return;
                    }
                    string value = f.FieldType == typeof(bool) && fv[1] != "true" && fv[1] != "false" ? (fv[1] == "1").ToString() : fv[1];
                    f.SetValue(v, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
                    await PublishVcu(w[1]);
                    Print($"{w[1]} {f.Name} = {f.GetValue(v)}");
                }
                else
                {
                    Print("commands: set SERIAL FIELD VALUE | msg CLIENTID TEXT | quit");
                }
            }
            catch (Exception ex)
            {
                Print($"bad line: {ex.Message}");
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>VcuServer [PORT] [DATAFOLDER]: defaults 1883 and ./vcudata; reads operator lines until quit.</summary>
        public static async Task Main(string[] args)
        {
            int port = 1883;
            string folder = "vcudata";
            foreach (string a in args)
            {
                if (int.TryParse(a, out int p))
                    port = p;
                else
                    folder = a;
            }
            using (var s = new CloudServer(folder, port))
            {
                await s.StartAsync();
                string line;
                while ((line = Console.ReadLine()) != "quit")
                {
                    if (line == null)
                        await Task.Delay(Timeout.Infinite);
                    else if (line.Trim().Length > 0)
                        await s.OperatorAsync(line);
                }
            }
        }
    }
}
