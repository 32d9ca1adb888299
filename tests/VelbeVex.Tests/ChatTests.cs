/*
 * Tests drive the chat screen by feeding scripted lines to Run and checking the screen text it
 * returns, the per-day history files in DataFolder, the photos in the Receipts folder and App's
 * static fields. Script lines tap or pick controls, wait, dump the screen with "show", or answer
 * an open prompt with plain text, where an empty line gives an empty answer. The constructor
 * stores the own client id and the partner name before every test. Open adds the accept-and-allow
 * steps only to the first chat of a test. Incoming messages go into App.talkmsgs before the chat
 * opens, or between steps through OnMain during a Phone script.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xamarin.Essentials;
using Xunit;

namespace VelbeVex.Tests
{
    public class ChatTests : PhoneTest
    {
        /// <summary>
        /// Set by the first Open call, so a second chat in the same test skips the accept and allow
        /// steps; xUnit builds a new instance for each test, so every test starts with it false.
        /// </summary>
        bool started;

        public ChatTests()
        {
            // Blocks because a constructor cannot await; "7654321" is the id the tests later
            // expect on lines the user sent.
            SecureStorage.SetAsync("ClientId", "7654321").Wait();
            // The partner name shown in the chat, as in "bob Connected".
            SecureStorage.SetAsync("TalkWith", "bob").Wait();
        }

        /// <summary>The lines that open the chat as SystemPage's Contact Help does.</summary>
        string[] Open()
        {
            // The first call gives five lines and later calls give three, because by then the
            // terms are accepted and Bluetooth is allowed.
            var open = started ? new string[0] : new[] { "tap AcceptButton", "allow" };
            started = true;
            return open.Concat(new[] { "pick DeviceList 0", "tap SystemButton", "tap ServicePro" }).ToArray();
        }

        /// <summary>Opens the chat, then types the lines.</summary>
        string Chat(params string[] lines)
        {
            return Run(Open().Concat(lines).ToArray());
        }

        /// <summary>
        /// Day(0) is today's history file and Day(1) is yesterday's, named by date plus "r.txt".
        /// </summary>
        string Day(int back) => Path.Combine(DataFolder, DateTime.Now.AddDays(-back).ToString("yyyyMMdd") + "r.txt");

        /// <summary>
        /// A history line holds the sender id, the local time, a type (0 text, 1 photo path) and
        /// the text, which may itself contain commas.
        /// </summary>
        static string Line(string who, string text) => who + "," + DateTime.Now + ",0," + text;

        /// <summary>
        /// Trimming strips indentation and any '\r' so that whole lines can be matched exactly.
        /// </summary>
        static string[] Lines(string screen) => screen.Split('\n').Select(l => l.Trim()).ToArray();

        string Png(int width, int height)
        {
            // The name depends only on the width, so each test uses a distinct width for each
            // photo it needs.
            string path = Path.Combine(DataFolder, width + ".png");
            using (var bitmap = new SKBitmap(width, height))
            using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        [Fact]
        public void HistoryShowsOlderDaysFirstAndOwnLinesRight()
        {
            File.WriteAllLines(Day(3), new[] { Line("1111111", "oldest") });
            File.WriteAllLines(Day(1), new[] { Line("1111111", "middle, with, commas"), Line("7654321", "mine") });
            File.WriteAllLines(Day(0), new[] { Line("1111111", "newest") });
            // Positions are taken by last occurrence so that the checks use the chat listing even
            // if a text appears earlier on the screen.
            var screen = Lines(Chat("show", "quit")).ToList();
            int oldest = screen.LastIndexOf("oldest"), middle = screen.LastIndexOf("middle, with, commas");
            int mine = screen.LastIndexOf("mine"), newest = screen.LastIndexOf("newest");
            // Older day files come first, and inside a day the file order is kept.
            Assert.True(0 < oldest && oldest < middle && middle < mine && mine < newest);
            // received: name then time; own (right): time then name
            Assert.Equal("1111111", screen[middle - 2]);
            Assert.Equal("7654321", screen[mine - 1]);
        }

        [Fact]
        public void HistoryKeepsTheLast60LinesOfADay()
        {
            File.WriteAllLines(Day(1), new[] { Line("1111111", "yesterday") });
            // Today holds 70 lines, t0 to t69; keeping the last 60 leaves t10 to t69.
            File.WriteAllLines(Day(0), Enumerable.Range(0, 70).Select(i => Line("1111111", "t" + i)));
            var screen = Lines(Chat("show", "quit"));
            Assert.Contains("t10", screen);
            Assert.Contains("t69", screen);
            // Exact-line matching means "t69" does not satisfy this check; only a line that is
            // exactly "t9" would.
            Assert.DoesNotContain("t9", screen);
            // Yesterday's line is not loaded either when today's file already fills the 60 lines.
            Assert.DoesNotContain("yesterday", screen);
        }

        [Fact]
        public void SendMessageShowsAndSavesItAndNothingWhileASendIsPending()
        {
            // The empty answer to the first prompt sends nothing, the second sends "a, b, c", and
            // the third tap comes while that send is pending, so it shows no prompt and "show"
            // runs as a script step.
            string screen = Chat("tap btn_SendMessage", "", "tap btn_SendMessage", "a, b, c", "tap btn_SendMessage", "show", "quit");
            Assert.Contains("a, b, c", Lines(screen));
            Assert.Equal(2, Lines(screen).Count(l => l.StartsWith("[prompt] Send Message")));
            Assert.Equal(2, App.sendid);
            Assert.Equal("a, b, c", App.sendmsg);
            // Single proves the empty answer was not saved.
            string saved = File.ReadAllLines(Day(0)).Single();
            Assert.StartsWith("7654321,", saved);
            Assert.EndsWith(",0,a, b, c", saved);
            // Reopening the chat reloads the saved line from today's file.
            Assert.Contains("a, b, c", Lines(Chat("show", "quit")));
        }

        [Fact]
        public void ReceivedTextAndPhotoAreShownSavedAndThePhotoOpens()
        {
            byte[] photo = File.ReadAllBytes(Png(40, 30));
            // Matches the sender id of the queued messages.
            App.remoteid = "1111111";
            App.talkmsgs.Add(new TalkMsg { type = 0, frame = 1, buf = Encoding.UTF8.GetBytes("hi there"), remoteid = "1111111" });
            App.talkmsgs.Add(new TalkMsg { type = 1, frame = 1, buf = photo, remoteid = "1111111" });
            // The one-second wait gives the chat time to take both queued messages.
            string screen = Chat("wait 1", "show", "quit");
            string path = Directory.GetFiles(Path.Combine(DataFolder, "Receipts")).Single();
            Assert.Equal(photo, File.ReadAllBytes(path));
            Assert.Contains("bob Connected", screen);
            // The photo follows the text, in queue order.
            Assert.True(screen.LastIndexOf("hi there") < screen.LastIndexOf("image " + path));
            Assert.Empty(App.talkmsgs);
            string[] saved = File.ReadAllLines(Day(0));
            Assert.EndsWith(",0,hi there", saved[0]);
            // A photo line stores the path of the saved copy, not the bytes.
            Assert.EndsWith(",1," + path, saved[1]);

            // Tapping the shown path opens ImagePage; Return goes back, so the output ends with
            // the chat's returnback button.
            screen = Chat("tap " + path, "show", "tap Return", "quit");
            Assert.Contains("== ImagePage ==\nimage " + path + "\n[Return]", screen);
            Assert.EndsWith("returnback: [Back]\n", screen);
        }

        [Fact]
        public void TwoPhotosInOneTickAreBothKept()
        {
            byte[] first = File.ReadAllBytes(Png(40, 30)), second = File.ReadAllBytes(Png(30, 20));
            foreach (byte[] photo in new[] { first, second })
                App.talkmsgs.Add(new TalkMsg { type = 1, frame = 1, buf = photo, remoteid = "1111111" });
            Chat("wait 1", "quit");
            // Both photos must have their own files; each path is read from after ",1," and must
            // give back the original bytes, in order.
            Assert.Equal(new[] { first, second }, File.ReadAllLines(Day(0)).Select(l => File.ReadAllBytes(l.Substring(l.IndexOf(",1,") + 3))));
        }

        [Fact]
        public void AClosedChatLeavesMessagesQueued()
        {
            var later = new TalkMsg { type = 0, frame = 1, buf = Encoding.UTF8.GetBytes("later"), remoteid = "1111111" };
            // Phone walks Steps lazily, so the OnMain call runs only after the chat has been
            // closed.
            Phone(Steps());
            Assert.Contains(later, App.talkmsgs);

            IEnumerable<string> Steps()
            {
                foreach (string line in Open().Concat(new[] { "wait 0.6", "tap returnback" }))
                    yield return line;
                OnMain(() => App.talkmsgs.Add(later));
                yield return "wait 1";
            }
        }

        [Fact]
        public void SendPhotoCompressesShowsAndSavesIt()
        {
            string wide = Png(2000, 500), narrow = Png(300, 200);
            // The 2000x500 photo is sent on the second tap; the third tap comes while that send is
            // pending, so "quit" is not taken as an answer.
            string screen = Chat("tap btn_SendFile", "", "tap btn_SendFile", wide, "tap btn_SendFile", "quit");
            Assert.Equal(1, App.sendid);
            using (var sent = SKBitmap.Decode(App.sendbuf))
                Assert.Equal((1000, 250), (sent.Width, sent.Height));
            string path = Directory.GetFiles(Path.Combine(DataFolder, "Receipts")).Single();
            Assert.Equal(App.sendbuf, File.ReadAllBytes(path));
            Assert.Contains("image " + path, screen);
            Assert.EndsWith(",1," + path, File.ReadAllLines(Day(0)).Single());

            // Clearing sendid makes the next tap a fresh send rather than a pending one.
            App.sendid = 0;
            // The earlier photo still shows because the chat reloads it from history; the 300x200
            // photo is sent unchanged.
            Assert.Contains("image " + path, Chat("tap btn_SendFile", narrow, "quit"));
            using (var sent = SKBitmap.Decode(App.sendbuf))
                Assert.Equal((300, 200), (sent.Width, sent.Height));
        }

        [Fact]
        public async Task SwitchContactMeetingAndBack()
        {
            // The empty answer changes nothing; "carol" switches the partner; "Team A" answers the
            // room prompt and becomes the nickname.
            string screen = Chat("tap btn_SwitchHelper", "", "tap btn_SwitchHelper", "carol", "tap room", "Team A", "wait 1", "show",
                "tap returnback", "wait 1", "show", "quit");
            Assert.Equal("carol", await SecureStorage.GetAsync("TalkWith"));
            Assert.Equal("Team A", await SecureStorage.GetAsync("NickName"));
            // Switching sends a type 3 message whose text is the new partner's name.
            Assert.Equal(("carol", 3, "carol"), (App.TalkWith, App.sendid, App.sendmsg));
            // With no reply from carol, the button shows her as lost.
            Assert.Contains("btn_SwitchHelper: [carol Lost]", screen);
            // After returnback, the last screen shows ServicePro again.
            Assert.Contains("ServicePro", screen.Substring(screen.LastIndexOf("[Back]")));
            Assert.True(App.ChatClosed);
        }

        [Fact]
        public async Task ChatsWithAnotherUserThroughTheServer()
        {
            // Port 0 lets the server take a free port, which is read back from server.Port.
            using var server = new VcuServer.CloudServer(Path.Combine(DataFolder, "server"), 0, TextWriter.Null);
            await server.StartAsync();
            Environment.SetEnvironmentVariable("VELBEVEX_SERVER", "127.0.0.1:" + server.Port);
            var got = new BlockingCollection<JObject>();
            using var bob = new MqttClientFactory().CreateMqttClient();
            // Bob records every message; a type 3 greeting makes him answer with a text and then a
            // photo on ann's topic.
            bob.ApplicationMessageReceivedAsync += e =>
            {
                var m = JObject.Parse(e.ApplicationMessage.ConvertPayloadToString());
                got.Add(m);
                if ((int)m["type"] == 3)
                    _ = Task.Run(async () =>
                    {
                        foreach (var reply in new[] { new TalkMsg { type = 0, frame = 1, buf = Encoding.UTF8.GetBytes("hello"), remoteid = "7777777" },
                            new TalkMsg { type = 1, frame = 1, buf = File.ReadAllBytes(Png(20, 10)), remoteid = "7777777" } })
                            await bob.PublishStringAsync("velbevex/chat/ann", JObject.FromObject(reply).ToString());
                    });
                return Task.CompletedTask;
            };
            await bob.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", server.Port).WithClientId("7777777").Build());
            await bob.SubscribeAsync("velbevex/chat/bob");
            (App.username, App.password, App.loginstat) = ("ann", "12345678", 20);

            string screen = Chat("wait 1", "tap btn_SwitchHelper", "bob", "wait 2", "show", "tap btn_SendMessage", "hi bob", "wait 1", "quit");
            // Each take waits up to five seconds; the greeting must come before the text.
            Assert.True(got.TryTake(out var told, 5000));
            Assert.True(got.TryTake(out var text, 5000));
            // Json.NET turns the base64 "buf" back into bytes; the greeting carries the sender's
            // user name and client id.
            Assert.Equal((3, "ann", "7654321"), ((int)told["type"], Encoding.UTF8.GetString((byte[])told["buf"]), (string)told["remoteid"]));
            Assert.Equal((0, "hi bob"), ((int)text["type"], Encoding.UTF8.GetString((byte[])text["buf"])));
            Assert.Contains("bob Connected", screen);
            string path = Directory.GetFiles(Path.Combine(DataFolder, "Receipts")).Single();
            var shown = Lines(screen).ToList();
            // A received text shows the sender id two lines above it.
            Assert.Equal("7777777", shown[shown.LastIndexOf("hello") - 2]);
            Assert.True(screen.LastIndexOf("hello\n") < screen.LastIndexOf("image " + path));
        }
    }
}
