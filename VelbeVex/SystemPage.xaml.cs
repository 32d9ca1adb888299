/*
 * Shows a modal status-and-service page for a vehicle controller. The constructor sets Chinese or
 * English captions according to App.CN. It then starts a timer that reads the shared
 * App.scanResult and rewrites the labels, colours and visibility. Link buttons open a configured
 * App.Link address, or a built-in one, in MyWebPage; other buttons open the chat or record pages.
 * Suggest and the command buttons only post MessagingCenter messages ("Suggest" and "SendMqtt");
 * the command buttons first pass the NoBind check against App.currentvcudeviceid.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VelbeVex;


namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemPage : ContentPage
    {
        int mapDelaycnt;
        Friend friend;
        public SystemPage()
        {
            InitializeComponent();
            // This single Friend with a fixed ID and Name is built once per page and handed to
            // every ChatPage opened from ServicePro.
            friend = new Friend();
            friend.ID = "1234";
            friend.Name = "user1";

            #region Init i18n

            // These captions carry no colon and no readings; they stay until the first timer tick
            // that finds a scan result.
            if (App.CN)
            {
                ModelType.Text = "中控型号";
                ModelSN.Text = "中控编号";
                ModelPower.Text = "远程开机";
                ModelSOC.Text = "中控电量";
                BattSOC.Text = "电池电量";
                RestDistance.Text = "剩余里程";
                Distance.Text = "单次里程";

                AntiThief.Text = "设防状态";
                PhoneKey.Text = "手机钥匙";

                ServicePro.Text = "联系帮助";
                ServiceNet.Text = "服务网点";
                Community.Text = "社区";
                Message.Text = "消息";
                Market.Text = "商城";

                Suggest.Text = "建议反馈";
                UserManual.Text = "用户手册";
                Energy.Text = "里程能耗";
                ReturnButton.Text = "返回";
            }
            else
            {
                ModelType.Text = "VCU Model";
                ModelSN.Text = "VCU SN";
                ModelPower.Text = "Remote On";
                ModelSOC.Text = "VCU SOC";
                BattSOC.Text = "SOC";
                RestDistance.Text = "CLTC";
                Distance.Text = "TRIP";

                AntiThief.Text = "Anti-Theft On";
                PhoneKey.Text = "Mobile Key";

                ServicePro.Text = "Contact Help";
                ServiceNet.Text = "Service Network";
                Community.Text = "Community";
                Message.Text = "Message";
                Market.Text = "Market";

                Suggest.Text = "Suggest";
                UserManual.Text = "UserManual";
                Energy.Text = "Energy";
                ReturnButton.Text = "Return";
            }
            #endregion
            // Polls every 500 ms while the page is shown: a closed page (popped, so it has no
            // Parent) stops the timer. Each tick rebuilds every label from scratch, because the
            // += appends below would otherwise grow the text on each tick.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (Parent == null) return false;
                // Until a scan exists the timer keeps ticking without touching the labels, so the
                // constructor's captions remain visible.
                if (App.scanResult == null)
                {
                    return true;
                }

                if (App.CN)
                {
                    // IsVcu chooses between VCU captions and controller captions, which are "FOC"
                    // in English, for the model and serial labels.
                    if (App.scanResult.IsVcu)
                    {
                        ModelType.Text = "中控型号: ";
                        ModelSN.Text = "中控编号: ";
                    }
                    else
                    {
                        ModelType.Text = "控制器型号: ";
                        ModelSN.Text = "控制器编号: ";
                    }

                    // Any remoteon value above zero counts as on, both for this text and for the
                    // green background set further down.
                    if (App.scanResult.vcu.remoteon > 0)
                    {
                        ModelPower.Text = "远程已开机";
                    }
                    else
                    {
                        ModelPower.Text = "远程已关机";
                    }

                    ModelSOC.Text = "中控电量:";
                    BattSOC.Text = "电池电量:";
                    RestDistance.Text = "剩余里程:";
                    Distance.Text = "单次里程:";


                    // As with remoteon, only a value above zero shows the armed caption.
                    if (App.scanResult.vcu.anti_theft > 0)
                    {
                        AntiThief.Text = "设防状态";
                    }
                    else
                    {
                        AntiThief.Text = "不设防状态";
                    }
                }
                else
                {
                    if (App.scanResult.IsVcu)
                    {
                        ModelType.Text = "VCU Model:";
                        ModelSN.Text = "VCU SN:";
                    }
                    else
                    {
                        ModelType.Text = "FOC Model:";
                        ModelSN.Text = "FOC SN:";
                    }

                    if (App.scanResult.vcu.remoteon > 0)
                    {
                        ModelPower.Text = "Remote is On";
                    }
                    else
                    {
                        ModelPower.Text = "Remote is Off";
                    }


                    ModelSOC.Text = "VCU SOC:";
                    BattSOC.Text = "SOC:";
                    RestDistance.Text = "CLTC:";
                    Distance.Text = "TRIP:";

                    if (App.scanResult.vcu.anti_theft > 0)
                    {
                        AntiThief.Text = "Anti-Theft On";
                    }
                    else
                    {
                        AntiThief.Text = "Anti-Theft Off";
                    }
                }

                // Appends to the captions just reset above, so a VCU result with serial S shows
                // "VCU SN:S" in English.
                ModelType.Text += App.scanResult.ModelName;
                ModelSN.Text += App.scanResult.SerialNumber;



                if (App.scanResult.vcu.remoteon > 0)
                {
                    ModelPower.BackgroundColor = Color.Green;
                }
                else
                {
                    ModelPower.BackgroundColor = Color.LightBlue;
                }

                // A controller result hides the remote-power, VCU SOC and anti-theft items; a VCU
                // result shows them again, so the page follows each new scan.
                if (App.scanResult.IsVcu)
                {
                    ModelPower.IsVisible = true;
                    ModelSOC.IsVisible = true;
                    AntiThief.IsVisible = true;
                }
                else
                {
                    ModelPower.IsVisible = false;
                    ModelSOC.IsVisible = false;
                    AntiThief.IsVisible = false;
                }

                return true;
            });

        }

        private async void ReturnButton_Clicked(object sender, EventArgs e)
        {
            // Closes this modal page; with no Parent left, the timer ends on its next tick.
            await Navigation.PopModalAsync();
        }

        private async void UserManual_Clicked(object sender, EventArgs e)
        {
            string sUrl;
            // A configured link is used whenever it contains "http" anywhere in the string;
            // otherwise the built-in manual address is opened.
            if (App.Link0.Contains("http"))
            {
                sUrl = App.Link0;
            }
            else
            {
                sUrl = "http://203.0.113.10:6868/UserManual.pdf";
            }

            await Navigation.PushModalAsync(new MyWebPage(sUrl));
        }

        private async void ServicePro_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new ChatPage(friend));
        }

        private async void ServiceNet_Clicked(object sender, EventArgs e)
        {
            string sUrl;
            // Same rule as the user manual button, using App.Link1 and a different fallback site.
            if (App.Link1.Contains("http"))
            {
                sUrl = App.Link1;
            }
            else
            {
                sUrl = "http://www.vendor.example";
            }

            await Navigation.PushModalAsync(new MyWebPage(sUrl));
        }

        private async void Community_Clicked(object sender, EventArgs e)
        {
            string sUrl;
            // Same rule, using App.Link2.
            if (App.Link2.Contains("http"))
            {
                sUrl = App.Link2;
            }
            else
            {
                sUrl = "http://www.vendor.example";
            }

            await Navigation.PushModalAsync(new MyWebPage(sUrl));
        }

        private async void Market_Clicked(object sender, EventArgs e)
        {
            string sUrl;
            // Same rule, using App.Link3.
            if (App.Link3.Contains("http"))
            {
                sUrl = App.Link3;
            }
            else
            {
                sUrl = "http://www.vendor.example";
            }

            await Navigation.PushModalAsync(new MyWebPage(sUrl));
        }

        private async void Energy_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new RecordPage());
        }

        private async void Suggest_Clicked(object sender, EventArgs e)
        {
            // App sends the text to the server (velbevex/suggest).
            string text = await DisplayPromptAsync(Suggest.Text, App.CN ? "请输入您的建议" : "Your suggestion", App.CN ? "发送" : "Send", App.CN ? "取消" : "Cancel");
            // DisplayPromptAsync returns null when the prompt is cancelled, so this check drops
            // both cancelled and blank input before anything is sent.
            if (!string.IsNullOrWhiteSpace(text))
            {
                MessagingCenter.Send(this, "Suggest", text);
            }
        }

        private async void Message_Clicked(object sender, EventArgs e)
        {
            // The alert title follows the current language through the Message button caption, and
            // the body comes from CenterPage.MessagesText().
            await DisplayAlert(Message.Text, CenterPage.MessagesText(), "OK");
        }

        // AntiThief, ModelPower and PhoneKey send CenterPage's FD, KEY and PHONEKEY commands, behind
        // the same not-bound guard.
        private bool NoBind()
        {
            // Any id other than this one counts as bound and returns false with no alert. A match
            // shows the language-specific alert and returns true, so callers send nothing.
            if (App.currentvcudeviceid != "00000000")
            {
                return false;
            }
            Acr.UserDialogs.UserDialogs.Instance.Alert(App.CN ? "还未获取到服务器绑定信息，请稍后再试" : "Can not get Server bound messsage, please try again later.");
            return true;
        }

        private void AntiThief_Clicked(object sender, EventArgs e)
        {
            if (!NoBind())
            {
                // Toggles from the last scanned state: anti_theft equal to 0 sends "FD1", and any
                // other value sends "FD0".
                MessagingCenter.Send(this, "SendMqtt", App.scanResult.vcu.anti_theft == 0 ? "FD1" : "FD0");
            }
        }

        private void ModelPower_Clicked(object sender, EventArgs e)
        {
            if (!NoBind())
            {
                // Same toggle on remoteon: 0 sends "KEY1", and any other value sends "KEY0".
                MessagingCenter.Send(this, "SendMqtt", App.scanResult.vcu.remoteon == 0 ? "KEY1" : "KEY0");
            }
        }

        private async void PhoneKey_Clicked(object sender, EventArgs e)
        {
            if (NoBind())
            {
                return;
            }
            string cancel = App.CN ? "取消" : "cancel";
            // Offers sensing distances 1 to 5 plus a disable option; the chosen button text comes
            // back as the result.
            string result = await DisplayActionSheet(App.CN ? "手机钥匙感应距离" : "Phone key sensing distance", cancel, "1", "2", "3", "4", "5", App.CN ? "关闭" : "Disable");
            // A dismissed sheet can return null instead of the cancel text, so both cases are
            // filtered out.
            if (result != null && result != cancel)
            {
                // "关闭"/"Disable" does not parse and sends PHONEKEY0.
                int.TryParse(result, out int distance);
                // Picking "3", for example, parses to 3 and sends "PHONEKEY3".
                MessagingCenter.Send(this, "SendMqtt", "PHONEKEY" + distance);
            }
        }
    }
}
