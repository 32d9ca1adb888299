/*
 * Shows one chat conversation. On open it reloads saved records from per-day text files, newest
 * day first. A 500 ms timer then keeps the page live by draining App.talkmsgs. Every text or
 * photo, whether received, typed or picked, is drawn through AddChatContext or AddChatImage and
 * appended to today's file through SaveRecord. Nothing is sent from here: the page only fills
 * App.sendmsg or App.sendbuf and sets App.sendid, and while sendid is nonzero the two send buttons
 * ask for nothing.
 */
using System;
using System.IO;
using System.Linq;
using Acr.UserDialogs;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Net.NetworkInformation;
using System.Net.Sockets;

#pragma warning disable CS0612
namespace VelbeVex
{   
    /// <summary>
    /// Draws one text record from a ChatContext. The constructor builds an avatar image and three
    /// labels, then InitView fills them and arranges them either as a left-aligned row or as a
    /// right-aligned column, depending on IsFloatRight.
    /// </summary>
    public class ChatRecordItem : ContentView
    {
        protected Image image;
        protected Label senderNameLabel;
        protected Label timeLabel;
        protected Label textLabel;
        private ChatContext chatContext;
        public ChatRecordItem(ChatContext _chatContext)
        {
            // A 40 by 40 avatar pinned to the top, so a tall message beside it does not pull it to
            // the middle.
            image = new Image() { HeightRequest = 40, WidthRequest = 40 };
            image.VerticalOptions = LayoutOptions.Start;
            senderNameLabel = new Label();
            timeLabel = new Label();
            textLabel = new Label();
            chatContext = _chatContext;
            senderNameLabel.TextColor = Color.Pink;
            senderNameLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            timeLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            textLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            // InitView reads chatContext, so it has to run after that field is set above.
            InitView();
        }
        private void InitView()
        {
            // A null HeaderImage hides the avatar, so it takes no room in the layout.
            if (chatContext.HeaderImage == null)
            {
                image.IsVisible = false;
            }
            else
            {
                image.Source = chatContext.HeaderImage;
            }
            senderNameLabel.Text = chatContext.SenderName;
            timeLabel.Text = chatContext.SendTime.ToString("yyyy-MM-dd HH:mm:ss");
            textLabel.Text = chatContext.Text;
            if (!chatContext.IsFloatRight)
            {
                // 左浮动
                StackLayout flowLayout = new StackLayout() { Margin = new Thickness(0, 10, 0, 0), Orientation = StackOrientation.Horizontal };
                // Left side: one horizontal row holding the avatar, then a name-over-time column
                // with a 20 unit right margin, then the text.
                flowLayout.Children.Add(image);
                var nameAndTime =  new StackLayout() { Orientation = StackOrientation.Vertical, Margin = new Thickness(0, 0, 20, 0) };
                nameAndTime.Children.Add(senderNameLabel);
                nameAndTime.Children.Add(timeLabel);
                flowLayout.Children.Add(nameAndTime);

                flowLayout.Children.Add(textLabel);
                Content = flowLayout;
            }
            else
            {
                // 右浮动
                senderNameLabel.HorizontalTextAlignment = TextAlignment.End;
                timeLabel.HorizontalTextAlignment = TextAlignment.End;
                textLabel.HorizontalTextAlignment = TextAlignment.End;

                // Right side: the labels align to the end, and an end-aligned outer column puts
                // the text block above the avatar. In the name row the time comes before the name,
                // the mirror of the left layout.
                StackLayout flowLayout = new StackLayout() { Margin = new Thickness(0, 10, 0, 0), Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.End , VerticalOptions = LayoutOptions.Start};
                StackLayout flowLayout1 = new StackLayout() { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.End  };

                var nameAndTime = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.End, Margin = new Thickness(20,0, 0, 0) };
                nameAndTime.Children.Add(timeLabel);
                nameAndTime.Children.Add(senderNameLabel);
                flowLayout1.Children.Add(nameAndTime);

                flowLayout1.Children.Add(textLabel);

                flowLayout.Children.Add(flowLayout1);
                flowLayout.Children.Add(image);
                Content = flowLayout;
            }
        }
    }
    public partial class ChatPage : ContentPage
    {
        /// <summary>
        /// Set to 1 once a new contact is chosen in SwitchButton_Clicked; nothing in this page
        /// resets it.
        /// </summary>
        public int request = 0;
        private Friend __friend;
        private double scrollViewDisplayHeight;
        private int maxEditorRowCount = 5;
        int editorRowHight = 25;
        /// <summary>
        /// Running count of records loaded so far; the constructor's day loop stops once it reaches
        /// 60.
        /// </summary>
        public int totalrecord = 0;
        public int height1 = 950;
        public int height2 = 50;
        /// <summary>
        /// insertpos is the slot for the next record of the day being loaded and is reset to 0 for
        /// each day. insertcount counts records loaded over all days. While insertpos is below
        /// insertcount, records go in above what is already shown.
        /// </summary>
        public int insertpos = 0;
        public int insertcount = 0;
        public ChatPage(Friend friend)
        {
            InitializeComponent();
            if (App.CN)
            {
                btn_SendMessage.Text = "发消息";
                btn_SendFile.Text = "发照片";
                room.Text = "会议";
                returnback.Text = "返回";
            }
            // The friend's Name is replaced by App.TalkWith, the contact shown on the button,
            // while the title shows the friend's ID.
            this.__friend = friend;
            this.__friend.Name = App.TalkWith;
            this.Title = this.__friend.ID;
            // ts reaches back 365 days to mark the loop's last day; ts1 steps back one day per
            // pass.
            System.TimeSpan ts = new TimeSpan(-365, 0, 0, 0);
            System.TimeSpan ts1 = new TimeSpan(-1, 0, 0, 0);
            DateTime dt1 = DateTime.Now.Add(ts);

            string st1 = dt1.ToString("yyyyMMdd");
            DateTime dt = DateTime.Now;
            insertcount = 0;
            string st;
            // Loads days from today backwards until the day a year ago has been loaded or at least
            // 60 records are in. The check runs after each load, so the total can overshoot 60.
            // For example, 40 lines today and 30 yesterday give totalrecord 70, and the loop ends
            // after yesterday.
            do
            {
                insertpos = 0;
                st = dt.ToString("yyyyMMdd");
                LoadRecord(st);
                dt = dt.Add(ts1);
            } while (st != st1 && totalrecord < 60);
         
            btn_SwitchHelper.Text = App.TalkWith;
            // This polls every 500 ms while the page is shown (a popped page has no Parent and
            // stops it). It marks the chat as open, refreshes the online label and drains
            // queued incoming messages.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (Parent == null) return false;
                App.ChatClosed = false;

                if (App.CN)
                {
                    // A remoteid of exactly seven characters shows the connected label; any other
                    // length shows the offline one.
                    if (App.remoteid.Length == 7)
                        btn_SwitchHelper.Text = App.TalkWith + " 连线";
                    else
                        btn_SwitchHelper.Text = App.TalkWith + " 离线";
                }
                else
                {
                    if (App.remoteid.Length == 7)
                        btn_SwitchHelper.Text = App.TalkWith + " Connected";
                    else
                        btn_SwitchHelper.Text = App.TalkWith + " Lost";
                }
                // The lock is held for the whole scan, so code taking the same lock cannot change
                // the list between reading an index and removing it.
                lock (App.talkmsgs)
                {
                    // The loop walks forwards so that several messages queued in one tick are
                    // added in the order they came; RemoveAt(i--) keeps the index on the next one.
                    for (int i = 0; i < App.talkmsgs.Count; i++)
                    {
                        var m = App.talkmsgs[i];
                        if (m.type == 1)
                        {
                            // A type 1 message is a photo and is handled only when frame is 1.
                            // With any other frame it is neither shown nor removed, and it is
                            // checked again on the next tick.
                            if (m.frame == 1)
                            {
                                // The bytes are written to a fresh file first, because both the
                                // shown image and the saved record refer to the photo by path.
                                string path = NewReceiptPath();
                                File.WriteAllBytes(path, m.buf);

                                ImageSource photoSource = ImageSource.FromFile(path);
                                ChatContext chatContext = new ChatContext(path, DateTime.Now, true)
                                {
                                    HeaderImage = ImageSource.FromResource("VelbeVex.images.8.png"),
                                    SenderName = m.remoteid,
                                    IsFloatRight = false
                                };
                                AddChatImage(chatContext, photoSource, 90, false, 0);
                                SaveRecord(chatContext, path);
                                btn_SwitchHelper.Text = this.__friend.Name + "Answer";
                                App.talkmsgs.RemoveAt(i--);
                            }
                        }
                        else
                        {
                            // Any type other than 1 is read as UTF-8 text from the remote side and
                            // shown on the left.
                            ChatContext chatContext = new ChatContext(Encoding.UTF8.GetString(m.buf), DateTime.Now, true)
                            {
                                HeaderImage = ImageSource.FromResource("VelbeVex.images.7.png"),
                                SenderName = m.remoteid,
                                IsFloatRight = false
                            };
                            btn_SwitchHelper.Text = this.__friend.Name + "Answer";
                            AddChatContext(chatContext, false, 0);
                            SaveRecord(chatContext, null);
                            App.talkmsgs.RemoveAt(i--);
                        }
                    }
                }
                return true;
            });

        }
        /// <summary>
        /// Decodes the stream, scales it down to maxWidth keeping the aspect ratio, and returns
        /// JPEG bytes at the given quality. A 4000 by 3000 photo with maxWidth 1000 becomes 1000 by
        /// 750, while one 800 wide keeps its size. Sizes are cast to int, and null comes back when
        /// Resize yields no bitmap.
        /// </summary>
        private byte[] CompressImage(Stream filestream, decimal maxWidth, int quality)
        {

            var originalBitmap = SkiaSharp.SKBitmap.Decode(filestream);
            decimal originalWidth = originalBitmap.Width;
            decimal originalHeight = originalBitmap.Height;
            decimal newWidth = originalWidth;
            decimal newHeight = originalHeight;

            if (originalWidth > maxWidth)
            {
                newWidth = maxWidth;
                newHeight = (originalHeight / originalWidth) * maxWidth;
            }

            using (var scaledBitmap = originalBitmap.Resize(new SkiaSharp.SKImageInfo((int)newWidth, (int)newHeight), SkiaSharp.SKFilterQuality.Medium))
            {
                if (scaledBitmap != null)
                {
                    return SkiaSharp.SKImage.FromBitmap(scaledBitmap).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, quality).ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Asks for a new contact, prefilled with the current one. A cancelled or blank answer
        /// changes nothing. Otherwise the name is stored in SecureStorage under TalkWith, shown on
        /// the button, and queued as sendmsg with sendid 3.
        /// </summary>
        async void SwitchButton_Clicked(object sender, System.EventArgs e)
        {
            string prompt = "Enter phone or email";
            if (App.CN)
            {
                prompt = "输入将要联系的电话或email";
            }

            var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Text = App.TalkWith,
                Title = prompt,
            });

            if (pResult.Ok && !string.IsNullOrWhiteSpace(pResult.Text))
            {
                await SecureStorage.SetAsync("TalkWith", pResult.Text);
                App.TalkWith = pResult.Text;
                this.__friend.Name = App.TalkWith;
                btn_SwitchHelper.Text = App.TalkWith;
                App.sendmsg = App.TalkWith;
                App.sendid = 3;
                request = 1;
            }
        }
        /// <summary>
        /// Appends one line to the file named by today's date plus r.txt under
        /// LocalApplicationData. The line reads sender, time, kind, content, where kind 0 marks
        /// text and 1 a photo path. The file is chosen by the current date, not by the record's
        /// SendTime.
        /// </summary>
        private void SaveRecord(ChatContext chat, string imagefile)
        {
            string filepath = DateTime.Now.ToString("yyyyMMdd") + "r.txt";
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string totalfilename = string.Format("{0}/{1}", folder, filepath);
            string Information;
            // Only the text or path comes last, so LoadRecord's four-way split keeps any commas
            // inside the message. A comma in the sender name would shift the fields.
            // A line break in the text becomes a space, so the record stays one line.
            if (imagefile == null)
                Information = string.Format("{0},{1},0,{2}", chat.SenderName, chat.SendTime, chat.Text.Replace('\r', ' ').Replace('\n', ' '));
            else
                Information = string.Format("{0},{1},1,{2}", chat.SenderName, chat.SendTime, imagefile);
            // SendTime is written in the current culture's default format, which
            // Convert.ToDateTime in LoadRecord reads back.
            File.AppendAllLines(totalfilename, new[] { Information }, Encoding.UTF8);
        }
        //当聊天开启时
        private void LoadRecord(string day)
        {
            // Shows at most the last 60 records of one day's file, oldest first, and adds their
            // number to totalrecord; a missing file adds nothing.
            string filepath = day + "r.txt";
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string totalfilename = string.Format("{0}/{1}", folder, filepath);
            if (!File.Exists(totalfilename)) { return; }
            string[] lines = File.ReadAllLines(totalfilename);
            int start;
            if (lines.Length > 60)
            {
                start = lines.Length - 60;
                totalrecord = totalrecord + 60;
            }
            else
            {
                start = 0;
                totalrecord = totalrecord + lines.Length;
            }

            for (int p = start; p < lines.Length; p++)
            {
                try
                {
                    // The split stops at four parts, so commas in the text stay in info[3]. A line
                    // that fails to parse is written to the console and skipped. The counters rise
                    // only after a record is added, so the next line takes the skipped line's
                    // slot.
                    string[] info = lines[p].Split(new[] { ',' }, 4);
                    DateTime sendtime = Convert.ToDateTime(info[1]);
                    int imagetype = Convert.ToInt32(info[2]);
                    ChatContext chatContext = new ChatContext(info[3], sendtime, true)
                    {
                        HeaderImage = ImageSource.FromResource("VelbeVex.images.8.png"),
                        SenderName = info[0],
                        IsFloatRight = (info[0] == App.clientid)
                    };
                    if (imagetype == 1)
                    {
                        // On iOS only the file name of the saved path is kept and rebuilt under
                        // the current Receipts folder; other platforms use the path as saved.
                        string filepath1 = info[3].Substring(info[3].LastIndexOf('/') + 1);
                        string totalfilename1 = info[3];
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            totalfilename1 = string.Format("{0}/Receipts/{1}", folder, filepath1);
                        }
                        ImageSource source = ImageSource.FromFile(totalfilename1);
                        chatContext.Text = totalfilename1;
                        // Records of the first day loaded are appended, since there insertpos
                        // equals insertcount. On each older day insertpos restarts at 0 and stays
                        // below insertcount, so records go in above the newer ones. Example: 3
                        // records today fill slots 0 to 2; 2 from yesterday take slots 0 and 1,
                        // pushing today's to 2 to 4.
                        if (insertpos >= insertcount)
                        {
                            AddChatImage(chatContext, source, 90, false, 0);
                        }
                        else
                        {
                            AddChatImage(chatContext, source, 90, true, insertpos);
                        }
                     
                    }
                    else
                    {
                        if (insertpos >= insertcount)
                        {
                            AddChatContext(chatContext, false, 0);
                        }
                        else
                        {
                            AddChatContext(chatContext, true, insertpos);
                        }
                    }
                    insertpos++;
                    insertcount++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        
        /// <summary>
        /// A new path under Receipts (made when missing) for a sent or received photo, named by the
        /// current second and a unique suffix, so two photos in the same second both stay.
        /// </summary>
        static string NewReceiptPath()
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(string.Format("{0}/Receipts", folder));
            return string.Format("{0}/Receipts/{1}", folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N") + ".jpg");
        }

        /// <summary>
        /// The picked photo is scaled to at most 1000 wide as JPEG quality 80 and written under
        /// Receipts. It is handed over in sendbuf with sendid 1, then shown on the right and saved
        /// by path. Cancelling the picker does nothing.
        /// </summary>
        async void Button_Clicked_SendFile(object sender, System.EventArgs e)
        {
            // As with a text, a pending send asks for nothing.
            if (App.sendid != 0) return;
            var photo = await MediaPicker.PickPhotoAsync();
            if (photo == null) return;
            byte[] data;
            using (var stream = await photo.OpenReadAsync())
            {
                data = CompressImage(stream, 1000, 80);
            }
            // The sent photo is kept under Receipts like a received one.
            string path = NewReceiptPath();
            File.WriteAllBytes(path, data);
            ChatContext chatContext = new ChatContext(path, DateTime.Now, true)
            {
                HeaderImage = ImageSource.FromResource("VelbeVex.images.8.png"),
                SenderName = App.clientid,
                IsFloatRight = true
            };
            App.sendbuf = data;
            App.sendid = 1;
            AddChatImage(chatContext, ImageSource.FromFile(path), 90, false, 0);
            SaveRecord(chatContext, path);
        }

        private async void Return_Clicked(object sender, EventArgs e)
        {
            // ChatClosed is the flag the timer sets false on each tick while the page is shown;
            // here it is set before the modal page is popped.
            App.ChatClosed = true;
            await Navigation.PopModalAsync();
        }
        async void Button_Clicked_SendMessage(object sender, System.EventArgs e)
        {
            // A send is already pending (sendid is nonzero), so no message is asked for: it
            // could be neither sent, shown nor saved.
            if (App.sendid != 0) return;
            string prompt = "Send Message";
            if (App.CN)
            {
                prompt = "发消息";
            }
            var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = prompt,
            });
            // Only a confirmed, non-blank message is queued as sendmsg with sendid 2 and then
            // shown and saved.
            if (pResult.Ok && !string.IsNullOrWhiteSpace(pResult.Text))
            {
                ChatContext chatContext = new ChatContext(pResult.Text, DateTime.Now, true)
                {
                    HeaderImage = ImageSource.FromResource("VelbeVex.images.8.png"),
                    SenderName = App.clientid,
                    IsFloatRight = true
                };
                App.sendmsg = pResult.Text;
                App.sendid = 2;
                AddChatContext(chatContext, false, 0);
                SaveRecord(chatContext, null);
            }
        }
        /// <summary>
        /// With isPush it scrolls to the top, and only when there are items; otherwise it scrolls
        /// to the content height, the bottom. The scroll is started but not awaited.
        /// </summary>
        public void ScrollViewToEnd(bool isPush)
        {
            if (isPush)
            {
                if (stackLayout.Children.Count > 0)
                {
                    scrollView.ScrollToAsync(0, 0, false);
                }
            }
            else
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    scrollView.ScrollToAsync(0, scrollView.ContentSize.Height, false);
                }
                else
                {
                    scrollView.ScrollToAsync(0, scrollView.ContentSize.Height, false);
                }
            }
        }
        /// <summary>
        /// 追加聊天记录
        /// </summary>
        /// <param name="chat"></param>
        private void AddChatContext(ChatContext chat, bool insert, int num)
        {
            // The view change is queued on the main thread, where the controls may be changed;
            // LoadRecord's insert slots assume these calls run in the order queued. HasNewMessage
            // ends true on every branch below.
            Device.BeginInvokeOnMainThread(() =>
            {
                var chatRecordItem = new ChatRecordItem(chat);
                if (insert)
                {
                    stackLayout.Children.Insert(num, chatRecordItem);
                }
                else
                {
                    stackLayout.Children.Add(chatRecordItem);//追加消息
                }
                ScrollViewToEnd(false);
                if (chat.IsFloatRight == false)
                {
                    if (Navigation.NavigationStack.Count > 0)//如果当前在聊天页面中.
                    {
                        __friend.HasNewMessage = true;
                    }
                    else
                    {
                        __friend.HasNewMessage = true;
                    }
                }
                else
                {
                    __friend.HasNewMessage = true;

                }
            });
        }
        /// <summary>
        /// Works like AddChatContext but builds a ChatImageItem from the source and rot, which
        /// every caller here passes as 90.
        /// </summary>
        private void AddChatImage(ChatContext chat, ImageSource source, int rot, bool insert, int num)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var chatRecordImage = new ChatImageItem(chat, source, rot);
                if (insert)
                {
                    stackLayout.Children.Insert(num, chatRecordImage);
                }
                else
                {
                    stackLayout.Children.Add(chatRecordImage);//追加消息
                }
                ScrollViewToEnd(false);
                if (chat.IsFloatRight == false)
                {
                    if (Navigation.NavigationStack.Count > 0)//如果当前在聊天页面中.
                    {
                        __friend.HasNewMessage = true;
                    }
                    else
                    {
                        __friend.HasNewMessage = true;
                    }
                }
                else
                {
                    __friend.HasNewMessage = true;

                }
            });
        }
        async void Room_Clicked(object sender, EventArgs e)
        {
            // Asks for a group name prefilled with App.nickname; a confirmed, non-blank answer
            // becomes the nickname and is stored under NickName.
            var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Text = App.nickname,
                Title = "GroupName",
            });
            if (pResult.Ok && !string.IsNullOrWhiteSpace(pResult.Text))
            {
                App.nickname = pResult.Text;
                await SecureStorage.SetAsync("NickName", pResult.Text);
            }
        }
    }

    /// <summary>
    /// Field-only classes: CityAddress holds a status and a Result, which holds a Location of lng
    /// and lat, an AddressComponent of address parts, and a few address fields.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class AddressComponent
    {
        public string city;
        public string direction;
        public string distance;
        public string district;
        public string province;
        public string street;
        public string street_number;
    }

    public class Location
    {
        public double lng;
        public double lat;
    }

    public class Result
    {
        public Location location;
        public string formatted_address;
        public string business;
        public AddressComponent addressComponent;
        public int cityCode;
    }

    public class CityAddress
    {
        public string status;
        public Result result;
    }

}
