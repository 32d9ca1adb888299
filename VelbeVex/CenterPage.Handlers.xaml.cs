/*
 * The page's event handlers and its map and location helpers. GetCurrentPhonePos stores the
 * phone's location in App.pos. GetCurrentMap reads App.pos and the scanned vehicle position, then
 * loads an AMap web page into webView with a vehicle marker and a user marker. GetCurrentLoc moves
 * those markers through the page's callJS function, so it can only work once that page has loaded.
 * Most command handlers first call NoBindMessageID, then publish a short command string under the
 * "SendMqtt" key of MessagingCenter. State is shared through static App fields and the page's
 * cached coordinate fields.
 */
using Acr.UserDialogs;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    public partial class CenterPage : ContentPage
    {
        /// <summary>
        /// Builds the whole map page. It returns early when there is no phone position, or when
        /// neither the phone nor the vehicle has moved since the last run. Otherwise it refreshes
        /// App.userlng/userlat and App.vculng/vculat and replaces webView.Source.
        /// </summary>
        private void GetCurrentMap()
        {
            try
            {
                if (App.pos == null)
                {
                    return;
                }
                // The change is the larger of the absolute longitude and latitude differences from
                // the last phone position used (cplng/cplat). For example, a move of 0.000004 in
                // longitude and 0.000008 in latitude gives 0.000008.
                double x = cplng - App.pos.Longitude;
                if (x < 0)
                {
                    x = -x;
                }
                double y = cplat - App.pos.Latitude;
                if (y < 0)
                {
                    y = -y;
                }
                if (y < x)
                {
                    y = x;
                }
                // A change below 0.00001 degrees is ignored, but only while the vehicle's raw
                // position still equals the cached clng/clat. A new vehicle fix forces a redraw
                // even if the phone has not moved.
                if (y < 0.00001)
                {
                    if (App.scanResult == null || App.scanResult.vcu == null || (clng == App.scanResult.vcu.lng && clat == App.scanResult.vcu.lat))
                    {
                        return;
                    }
                }
                // The converted user position is read back from tlng/tlat straight after this
                // call. The same fields are reused for the vehicle below, so the order of these
                // steps matters.
                wgs84togcj02(App.pos.Longitude, App.pos.Latitude);
                App.userlng = tlng;
                App.userlat = tlat;
                // The raw phone coordinates are cached, not the converted ones, so the next
                // comparison uses the same units as App.pos.
                cplng = App.pos.Longitude;
                cplat = App.pos.Latitude;

                if (App.scanResult != null && App.scanResult.IsVcu)
                {
                    // A zero latitude or longitude is treated as having no vehicle fix. Only a
                    // real fix updates clng/clat.
                    if (App.scanResult.vcu.lat != 0 && App.scanResult.vcu.lng != 0)
                    {
                        clng = App.scanResult.vcu.lng;
                        clat = App.scanResult.vcu.lat;
                        wgs84togcj02(App.scanResult.vcu.lng, App.scanResult.vcu.lat);
                        App.vculng = tlng;
                        App.vculat = tlat;
                    }
                    else
                    {
                        // With no usable vehicle fix, the vehicle marker is placed 0.0001 degrees
                        // east and north of the user's converted position. A user at (x, y) gives
                        // a vehicle at (x+0.0001, y+0.0001), so the two markers do not overlap
                        // exactly.
                        App.vculng = tlng + 0.0001;
                        App.vculat = tlat + 0.0001;
                    }
                }
                else
                {
                    App.vculng = tlng + 0.0001;
                    App.vculat = tlat + 0.0001;
                }
                HtmlWebViewSource source = new HtmlWebViewSource();
                // Both markers start at the map centre, which is the vehicle position, at zoom 17.
                // The script's callJS(lng, lat, userlng, userlat) pans to the vehicle and moves
                // both markers. The InvariantCulture formatting keeps a dot as the decimal
                // separator, because a locale that writes 113,5 would break the JavaScript array.
                source.Html = @"<html>
<head>
<meta charset = ""utf-8"" >
<meta http - equiv = ""X-UA-Compatible"" content = ""IE=edge"" >
<meta name = ""viewport"" content = ""initial-scale=1.0, user-scalable=no, width=device-width"" >
<title> AMap JSAPI Loader</title>
    <style>
        html, body, #container
        {
        height: 100%;
        width: 100%;
        margin: 0;
        }
    </style>
</head>
<body>
<div id=""container"" tabindex=""0""></div>
<script type=""text/javascript"" src=""https://webapi.amap.com/maps?v=1.4.15&key=YOUR_AMAP_KEY""></script>
<script  type=""text/javascript"">
var map;
    map = new AMap.Map(""container"", {
      resizeEnable: true,
      center: ["
+ App.vculng.ToString(CultureInfo.InvariantCulture) + "," + App.vculat.ToString(CultureInfo.InvariantCulture) +@"],
      zoom: 17
    });
    var markvcu=new AMap.Marker({position:map.getCenter(),icon:'http://203.0.113.10:6868/image/MAPICO.ico'});
    var markuser=new AMap.Marker({position:map.getCenter(),icon:'http://203.0.113.10:6868/image/MAN.ico',offset: new AMap.Pixel(0, 0)});
    markvcu.setMap(map);
    markuser.setMap(map);
    function callJS(lng,lat,userlng,userlat){
        map.panTo([lng,lat]);
        markvcu.setPosition([lng,lat]);
        markuser.setPosition([userlng,userlat]);
    }
</script>
</body>
</html>";
                webView.Source = source;
                // The getmap flag records that a map page has been assigned to webView.
                getmap = true;
            }
            catch (Exception ex)
            {
                // Any exception in this method, whatever its cause, ends in the GPS permission
                // alert in the current language.
                if (App.CN)
                {
                    UserDialogs.Instance.Alert("请授予APP的GPS权限");
                }
                else
                {
                    UserDialogs.Instance.Alert("Pleae Open GPS权限");
                }
                return;
            }
        }

        /// <summary>
        /// Repeats GetCurrentMap's movement test and coordinate conversion. Instead of reloading
        /// the page, it calls callJS inside the page already loaded, so it only has an effect after
        /// GetCurrentMap has run. Exceptions are swallowed without a message.
        /// </summary>
        private void GetCurrentLoc()
        {
            try
            {

                if (App.pos == null)
                {
                    return;
                }
                double x = cplng - App.pos.Longitude;
                if (x < 0)
                {
                    x = -x;
                }
                double y = cplat - App.pos.Latitude;
                if (y < 0)
                {
                    y = -y;
                }
                if (y < x)
                {
                    y = x;
                }
                if (y < 0.00001)
                {
                    if (App.scanResult == null || App.scanResult.vcu == null || (clng == App.scanResult.vcu.lng && clat == App.scanResult.vcu.lat))
                    {
                        return;
                    }
                }
                wgs84togcj02(App.pos.Longitude, App.pos.Latitude);
                App.userlng = tlng;
                App.userlat = tlat;
                cplng = App.pos.Longitude;
                cplat = App.pos.Latitude;

                if (App.scanResult != null && App.scanResult.IsVcu)
                {
                    if (App.scanResult.vcu.lat != 0 && App.scanResult.vcu.lng != 0)
                    {
                        clng = App.scanResult.vcu.lng;
                        clat = App.scanResult.vcu.lat;
                        wgs84togcj02(App.scanResult.vcu.lng, App.scanResult.vcu.lat);
                        App.vculng = tlng;
                        App.vculat = tlat;
                    }
                    else
                    {
                        App.vculng = tlng + 0.0001;
                        App.vculat = tlat + 0.0001;
                    }
                }
                else
                {
                    App.vculng = tlng + 0.0001;
                    App.vculat = tlat + 0.0001;
                }
                // The page is updated only when at least one of the four coordinates differs
                // exactly from the values last sent (vculng, vculat, lng, lat). These cached
                // fields are written before the call, so an unchanged result never triggers a
                // repeat evaluation.
                if (App.vculng != vculng
                   || App.vculat != vculat
                   || App.userlng != lng
                   || App.userlat != lat
                   )
                {
                    vculat = App.vculat;
                    vculng = App.vculng;
                    lng = App.userlng;
                    lat = App.userlat;
                    // Arguments go in callJS's order: vehicle longitude and latitude first, then
                    // user longitude and latitude, each formatted with InvariantCulture.
                    webView.Eval("javascript:callJS(" + vculng.ToString(CultureInfo.InvariantCulture) + "," + vculat.ToString(CultureInfo.InvariantCulture) + "," + lng.ToString(CultureInfo.InvariantCulture) + "," + lat.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// This async void method stores a best-accuracy fix in App.pos for the map helpers to read
        /// later. Callers cannot await it, so App.pos may still hold the previous value when they
        /// run.
        /// </summary>
        private async void GetCurrentPhonePos()
        {
            try
            {
                App.pos = await Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Best));
                if (App.pos == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed location request, such as one with location permission refused, shows
                // the permission alert. App.pos then keeps its earlier value.
                if (App.CN)
                {
                    UserDialogs.Instance.Alert("请授予APP的GPS权限");
                }
                else
                {
                    UserDialogs.Instance.Alert("Pleae Open GPS权限");
                }
                return;
            }
        }

        private async void MapButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new MapPage());
        }

        /// <summary>
        /// Toggles the remote key. A stored remoteon of 0 sends KEY1, and any other value sends
        /// KEY0. The key image and button are then hidden and App.NewVcuMessage is reset to 0.
        /// </summary>
        private void KEYON_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            try
            {
                if (App.scanResult.vcu.remoteon == 0) //on
                {
                    MessagingCenter.Send(this, "SendMqtt", "KEY1");
                }
                else
                {
                    MessagingCenter.Send(this, "SendMqtt", "KEY0");
                }
                KeyonImage.IsVisible = false;
                KeyOn.IsVisible = false;
                App.NewVcuMessage = 0;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Works the same way as KEYON_Clicked for anti-theft: anti_theft 0 sends FD1, and any
        /// other value sends FD0.
        /// </summary>
        private void AntiTheft_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            try
            {
                if (App.scanResult.vcu.anti_theft == 0)
                {
                    MessagingCenter.Send(this, "SendMqtt", "FD1");
                }
                else
                {
                    MessagingCenter.Send(this, "SendMqtt", "FD0");
                }
                FDImage.IsVisible = false;
                AntiThief.IsVisible = false;
                App.NewVcuMessage = 0;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true when no bound device id has arrived yet, after showing a localized "try
        /// again later" alert. Every command handler that calls it stops on true, so nothing is
        /// published.
        /// </summary>
        private bool NoBindMessageID()
        {

            if (App.currentvcudeviceid == "00000000")//No Bind     
            {
                if (App.CN)
                {
                    UserDialogs.Instance.Alert("还未获取到服务器绑定信息，请稍后再试");
                }
                else
                {
                    UserDialogs.Instance.Alert("Can not get Server bound messsage, please try again later.");
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Always sends ZUOTONG1, with no toggle on the current state. The inner braces only form a
        /// scope block.
        /// </summary>
        private void Zuotong_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            {
                MessagingCenter.Send(this, "SendMqtt", "ZUOTONG1");
                ZuotongImage.IsVisible = false;
                Zuotong.IsVisible = false;
                App.NewVcuMessage = 0;
            }
        }

        /// <summary>
        /// The sheet's "5" is passed as the destruction button, so it appears as a choice next to
        /// the others. A numeric pick such as "12" sends LOCK12.
        /// </summary>
        private async void AutoLock_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string result;
            if (App.CN)
            {
                result = await DisplayActionSheet("自动锁车时间:(秒)", "取消", "5", new string[] { "6", "7", "8", "9", "10", "12", "14", "16", "18", "20", "22", "24", "26", "28", "30", "关闭" });
            }
            else
            {
                result = await DisplayActionSheet("Auto Lock Time:(seconds)", "cancel", "5", new string[] { "6", "7", "8", "9", "10", "12", "14", "16", "18", "20", "22", "24", "26", "28", "30", "Disable" });
            }
            // DisplayActionSheet returns null when the sheet is dismissed. Both the Chinese and
            // English cancel labels are filtered out.
            if (result != null && result != "cancel" && result != "取消")
            {
                int delay = 0;
                try
                {
                    delay = Convert.ToInt16(result);
                    MessagingCenter.Send(this, "SendMqtt", "LOCK" + delay.ToString());
                }
                catch (Exception ex)
                {
                    // "关闭" or "Disable" cannot be parsed by Convert.ToInt16, so that choice lands
                    // here and sends LOCK0.
                    MessagingCenter.Send(this, "SendMqtt", "LOCK0");
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as AutoLock_Clicked. Picking "3" sends VIBU3, and the disable
        /// entry fails to parse and sends VIBU0.
        /// </summary>
        private async void VibuAlarm_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string result;
            if (App.CN)
            {
                result = await DisplayActionSheet("震动感应灵敏度", "取消", "1", new string[] { "2", "3", "4", "5", "关闭" });
            }
            else
            {
                result = await DisplayActionSheet("Vibration sensitivity", "cancel", "1", new string[] { "2", "3", "4", "5", "Disable" });
            }
            if (result != null && result != "cancel" && result != "取消")
            {
                int sensitivity = 0;
                try
                {
                    sensitivity = Convert.ToInt16(result);
                    MessagingCenter.Send(this, "SendMqtt", "VIBU" + sensitivity.ToString());
                }
                catch (Exception ex)
                {
                    MessagingCenter.Send(this, "SendMqtt", "VIBU0");
                }
            }
        }

        private async void PhoneKey_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string result;
            if (App.CN)
            {
                result = await DisplayActionSheet("手机钥匙感应距离", "取消", "1", new string[] { "2", "3", "4", "5", "关闭" });
            }
            else
            {
                result = await DisplayActionSheet("Phone key sensing distance", "cancel", "1", new string[] { "2", "3", "4", "5", "Disable" });
            }
            if (result != null && result != "cancel" && result != "取消")
            {
                int distance = 0;
                try
                {
                    // A failed parse leaves distance at 0, so "关闭"/"Disable" sends PHONEKEY0.
                    // Unlike the other sheets, the send sits outside the try.
                    distance = Convert.ToInt16(result);
                }
                catch (Exception ex)
                {
                }
                MessagingCenter.Send(this, "SendMqtt", "PHONEKEY" + distance.ToString());
            }
        }


        /// <summary>
        /// Sends the opposite of the switch state read at click time. A toggled switch sends
        /// WHEEL0, and an untoggled one sends WHEEL1.
        /// </summary>
        private void WheelAlarm_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string alarm = "1";
            if (WheelAlarm.IsToggled)
            {
                alarm = "0";
            }
            App.NewVcuMessage = 0;
            MessagingCenter.Send(this, "SendMqtt", "WHEEL" + alarm);
        }

        /// <summary>
        /// App.Link0 is used only if it contains "http". Otherwise the built-in manual address is
        /// opened in MyWebPage.
        /// </summary>
        private async void UserManual_Clicked(object sender, EventArgs e)
        {
            string Link0;
            if (App.Link0.Contains("http"))
            {
                Link0 = App.Link0;
            }
            else
            {
                Link0 = "http://203.0.113.10:6868/VeltaVoUserManual.pdf";
            }
            await Navigation.PushModalAsync(new MyWebPage(Link0));
        }

        /// <summary>
        /// The alert title comes from the MessageName label's text, and the body comes from
        /// MessagesText.
        /// </summary>
        private async void Message_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert(MessageName.Text, MessagesText(), "OK");
        }

        /// <summary>
        /// The VCU and server messages App keeps, a line each (SystemPage's Message shows them too).
        /// </summary>
        internal static string MessagesText()
        {
            if (App.VcuMessages.Count == 0)
                return App.CN ? "没有消息" : "No messages";
            // Each entry becomes "topmsg: message", and entries are joined by newlines. Two stored
            // messages therefore give a two-line alert.
            return string.Join("\n", App.VcuMessages.ConvertAll(m => m.topmsg + ": " + m.message));
        }

        /// <summary>
        /// The record page opens only once a scan result with vehicle data exists. Before that, the
        /// tap does nothing.
        /// </summary>
        private async void Distance_Clicked(object sender, EventArgs e)
        {
            if (App.scanResult != null && App.scanResult.vcu != null)
            {
                await Navigation.PushModalAsync(new RecordPage());
            }
        }

        /// <summary>
        /// Flips ch2 each time it is pressed. It then publishes the new channel number under
        /// "SwitchCH" and mirrors it in App.channel, so the two always agree after a click.
        /// </summary>
        private void SwitchCH_Clicked(object sender, EventArgs e)
        {
            ch2 = !ch2;
            if (ch2)
            {
                MessagingCenter.Send(this, "SwitchCH", "2");
                App.channel = 2;
            }
            else
            {
                MessagingCenter.Send(this, "SwitchCH", "1");
                App.channel = 1;
            }
        }

        /// <summary>
        /// Needs a confirmation before sending RESET. On confirm, the reset button is disabled and
        /// resetcount is zeroed.
        /// </summary>
        private async void ResetButton_Clicked(object sender, EventArgs e)
        {
            bool sure;
            if (App.CN)
            {
                sure = await UserDialogs.Instance.ConfirmAsync("对VCU复位检查更新", null, "复位", "取消");
            }
            else
            {
                sure = await UserDialogs.Instance.ConfirmAsync("VCU Reset and check update", null, "Reset", "Cancel");
            }
            if (sure)
            {
                MessagingCenter.Send(this, "SendMqtt", "RESET");
                ResetButton.IsEnabled = false;
                resetcount = 0;
            }
        }

        /// <summary>
        /// Uses the same inverted-switch rule as WheelAlarm_Clicked: toggled sends SPDL0, untoggled
        /// sends SPDL1.
        /// </summary>
        private void SpeedLimit_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string alarm = "1";
            if (SpeedLimit.IsToggled)
            {
                alarm = "0";
            }
            App.NewVcuMessage = 0;
            MessagingCenter.Send(this, "SendMqtt", "SPDL" + alarm);
        }

        /// <summary>
        /// Also inverted: toggled sends OSPD0, untoggled sends OSPD1.
        /// </summary>
        private void OverSpeedAlarm_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string alarm = "1";
            if (OverSpeedAlarm.IsToggled)
            {
                alarm = "0";
            }
            App.NewVcuMessage = 0;
            MessagingCenter.Send(this, "SendMqtt", "OSPD" + alarm);
        }

        /// <summary>
        /// Every choice begins with two digits, so Substring(0, 2) turns "48V" into "48", which is
        /// sent as DVOL48. A failure in parsing or sending is swallowed, and then nothing is sent.
        /// </summary>
        private async void RatedVoltage_Clicked(object sender, EventArgs e)
        {
            if (NoBindMessageID())
            {
                return;
            }
            string result;
            if (App.CN)
            {
                result = await DisplayActionSheet("额定电压", "取消", "36V", new string[] { "48V", "60V", "72V" });
            }
            else
            {
                result = await DisplayActionSheet("RatedVoltage", "cancel", "36V", new string[] { "48V", "60V", "72V" });
            }
            if (result != "cancel" && result != "取消")
            {
                int voltage = 0;
                try
                {
                    result = result.Substring(0, 2);
                    voltage = Convert.ToInt16(result);
                    MessagingCenter.Send(this, "SendMqtt", "DVOL" + voltage.ToString());
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
