/*
 * Builds the vehicle control page. The constructor fills the labels in Chinese or English
 * according to App.CN, then starts a 400 ms timer that reads shared App state and redraws the page
 * on each tick. Each tick colours the four status grids from the login, pairing and connection
 * flags. When App.ReceivedVCUFrame is set and App.scanResult is a VCU, the tick copies its
 * battery, settings, alarm, power and lock values into labels, switches and icons. Tick counters
 * turn tick counts into delays: resetcount and displaytime here, App.NewVcuMessage and
 * scanResult.timeout in App. They delay enabling the update button, revealing the controls,
 * clearing alarm text and marking the unit offline. A separate helper, wgs84togcj02, shifts a
 * longitude/latitude pair by an ellipsoid-scaled offset and leaves the result in tlng and tlat.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CenterPage : ContentPage
    {
        /// <summary>
        /// Holds the same value as Math.PI once rounded to a double; every degree-to-radian
        /// conversion and sine argument in the transform below uses it.
        /// </summary>
        const double PI = 3.1415926535897932384626;
        /// <summary>
        /// Semi-major axis, in metres, of the ellipsoid that wgs84togcj02 uses to turn metre
        /// offsets into degrees.
        /// </summary>
        const double a = 6378245.0;
        /// <summary>
        /// Squared eccentricity of that ellipsoid; it enters the radius-of-curvature terms through
        /// magic = 1 - ee·sin²(lat).
        /// </summary>
        const double ee = 0.00669342162296594323;
        /// <summary>
        /// Longitude output of wgs84togcj02: the shifted value, or the input unchanged when
        /// outofchina rejects the point.
        /// </summary>
        public double tlng;
        /// <summary>
        /// Latitude output of wgs84togcj02, set together with tlng on every call.
        /// </summary>
        public double tlat;
        public double clng;
        public double clat;
        //current phone pos
        public double cplng;
        public double cplat;
        //current vcu pos
        public double vculat;
        public double vculng;

        public double lat;
        public double lng;

        /// <summary>
        /// While this is false, every timer tick calls GetCurrentMap again, so map loading is
        /// retried at 400 ms intervals until it becomes true.
        /// </summary>
        private bool getmap=false;
        public bool ch2 = false;

        

        /// <summary>
        /// Returns true when the point is outside a fixed rectangle: longitude 72.004 to 137.8347,
        /// latitude 0.8293 to 55.8271. The tests are strict, so a point exactly on an edge counts
        /// as inside. Example: (139.7, 35.7) fails the longitude test and returns true.
        /// </summary>
        public bool outofchina(double lng, double lat)
        {
            if (lng < 72.004 || lng > 137.8347)
                return true;
            if (lat < 0.8293 || lat > 55.8271)
                return true;
            return false;

        }

        /// <summary>
        /// Returns a northward offset in metres as a polynomial plus three sine series.
        /// wgs84togcj02 passes coordinates already reduced by 105 and 35, so at (105, 35) every
        /// sine and root term is zero and the result is -100.
        /// </summary>
        public double translat(double lng, double lat)
        {
            double ret = -100.0 + 2.0 * lng + 3.0 * lat + 0.2 * lat * lat +
                0.1 * lng * lat + 0.2 * Math.Sqrt(Math.Abs(lng));
            ret += (20.0 * Math.Sin(6.0 * lng * PI) + 20.0 *
                    Math.Sin(2.0 * lng * PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(lat * PI) + 40.0 *
                    Math.Sin(lat / 3.0 * PI)) * 2.0 / 3.0;
            ret += (160.0 * Math.Sin(lat / 12.0 * PI) + 320 *
                    Math.Sin(lat * PI / 30.0)) * 2.0 / 3.0;
            return ret;
        }
        /// <summary>
        /// Eastward counterpart of translat, built the same way but with other coefficients and
        /// with its last two series driven by the longitude offset; at the reduced origin (0, 0) it
        /// returns 300.
        /// </summary>
        public double translng(double lng, double lat)
        {
            double ret = 300.0 + lng + 2.0 * lat + 0.1 * lng * lng + 0.1 * lng * lat + 0.1 * Math.Sqrt(Math.Abs(lng));

            ret += (20.0 * Math.Sin(6.0 * lng * PI) + 20.0 *
                    Math.Sin(2.0 * lng * PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(lng * PI) + 40.0 *
                    Math.Sin(lng / 3.0 * PI)) * 2.0 / 3.0;
            ret += (150.0 * Math.Sin(lng / 12.0 * PI) + 300.0 *
                    Math.Sin(lng / 30.0 * PI)) * 2.0 / 3.0;
            return ret;
        }

        /// <summary>
        /// Results go to tlng and tlat rather than being returned, so a caller must read those
        /// fields straight after the call, before another call overwrites them.
        /// </summary>
        public void wgs84togcj02(double lng, double lat)
        {
            if (outofchina(lng, lat))
            {
                tlng = lng;
                tlat = lat;
                return;
            }
            // Both offset series are evaluated relative to the reference point 105°E, 35°N, while
            // the radius terms below use the unreduced latitude.
            double dlat = translat(lng - 105.0, lat - 35.0);
            double dlng = translng(lng - 105.0, lat - 35.0);
            // magic becomes 1 - ee·sin²(lat); at 35° latitude sin² is about 0.329, giving magic ≈
            // 0.99780 and sqrtmagic ≈ 0.99890.
            double radlat = lat / 180.0 * PI;
            double magic = Math.Sin(radlat);
            magic = 1 - ee * magic * magic;
            double sqrtmagic = Math.Sqrt(magic);
            // Divides the metre offset by metres per degree of latitude, the meridian radius
            // a(1-ee)/magic^1.5 times π/180. At 35° that is about 110,940 m, so the -100 m at the
            // reference point becomes about -0.000901°.
            dlat = (dlat * 180.0) / ((a * (1 - ee)) / (magic * sqrtmagic) * PI);
            // Divides by metres per degree along the parallel, a/√magic·cos(lat)·π/180, about
            // 91,290 m at 35°. The 300 m offset becomes about 0.003286°, so (105, 35) maps to
            // roughly (105.003286, 34.999099).
            dlng = (dlng * 180.0) / (a / sqrtmagic * Math.Cos(radlat) * PI);
            tlat = lat + dlat;
            tlng = lng + dlng;
        }

        /// <summary>
        /// Tick counter that gates ResetButton: the timer adds one per tick while it is below 100
        /// and enables the button once it is 100 or more. From the initial 100 the first tick
        /// enables it; from 0 it takes 101 ticks, about 40 s.
        /// </summary>
        public Int32 resetcount = 100;
        /// <summary>
        /// Ticks since the last shaking or fall alarm; the alarm switch in the timer keeps alarm
        /// text until this reaches 75. Starting at 100 means no wait applies before the first such
        /// alarm.
        /// </summary>
        public Int32 displaytime = 100;
        /// <summary>
        /// Runs on every appearance, not only the first, so the phone position and map are
        /// requested again each time the user returns. Together with the constructor's call, the
        /// first display requests the position twice.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
           
            GetCurrentPhonePos();
            GetCurrentMap();
        }

        public CenterPage()
        {
            // Must come first, because every label, image and grid used below and in the timer is
            // created by it.
            InitializeComponent();
            GetCurrentPhonePos();
            RestImage.Source = "restdistance.png";
            // The language is chosen once here from App.CN. The English branch also sets
            // ModelNmae, BattSOCName, RestDistanceName, ModelSOCName, ModelTypeName and
            // ModelSNName, which the Chinese branch leaves at their initial text.
            if (App.CN)
            {
                SwitchCHName.Text = "切换通道";
                RatedVoltageName.Text = "额定电压";
                SpeedLimitName.Text = "限速";
                OverSpeedAlarmName.Text = "超速报警";
                AutoLockName.Text = "自动锁车";
                AutoLockDsName.Text = "自动锁车的延时5-30秒";
                VibAlarmName.Text = "震动报警";
                VibAlarmDsName.Text = "设置震动报警开关:开";
                WheelAlarmName.Text = "轮动报警";
                WheelAlarmDsName.Text = "轮动报警开关";
                PhoneKeyName.Text = "手机钥匙";
                PhoneKeyDsName.Text = "手机钥匙蓝牙连接距离感应：";
                DistanceName.Text = "行驶记录";
                DistanceDsName.Text = "各段行驶的里程能耗轨迹";
                MessageName.Text = "消息通知";
                MessageDsName.Text = "中控发送的消息和服务器下发的通知";
                UserManualName.Text = "用户手册";
                UserManualDsName.Text = "远驱控制器的参数说明";
                ResetButton.Text = "中控升级";
            }
            else
            {
                SwitchCHName.Text = "Switch CH";
                RatedVoltageName.Text = "RatedVoltage";
                SpeedLimitName.Text = "SpeedLimit";
                OverSpeedAlarmName.Text = "OverSpeedAlarm";
                ModelNmae.Text = "My VeltaVo's Control System: No VCU Connected";
                BattSOCName.Text = "Rest SOC";
                RestDistanceName.Text = "Rest Distance";
                ModelSOCName.Text = "VCU SOC";
                ModelTypeName.Text = "VCU ModelType";
                ModelSNName.Text = "VCU SerialNumber";
                AutoLockName.Text = "AutoLock";
                AutoLockDsName.Text = "AutoLock Delay 5-30s";
                VibAlarmName.Text = "Vibration Alarm";
                VibAlarmDsName.Text = "Vibration Alarm:On";
                WheelAlarmName.Text = "Wheel Motion Alarm";
                WheelAlarmDsName.Text = "Wheel motion alarm";
                PhoneKeyName.Text = "Phone Key";
                PhoneKeyDsName.Text = "Phone Key bluetooth sensor distance: 1";
                DistanceName.Text = "Driving Record";
                DistanceDsName.Text = "Driving stage tracking record";
                MessageName.Text = "Message";
                MessageDsName.Text = "Messages of VCU and Server";
                UserManualName.Text = "Usermanual";
                UserManualDsName.Text = "User manual of veltavo controller";
                ResetButton.Text = "VCU Update";
            }
            // Stays disabled until a tick finds resetcount at 100 or more; with the initial value
            // of 100 that is the first tick, about 400 ms after construction.
            ResetButton.IsEnabled = false;


            // The callback returns true on every path, including after a caught exception, so the
            // timer repeats for as long as the app runs and keeps updating this page even while
            // another page is shown.
            Device.StartTimer(TimeSpan.FromMilliseconds(400), () =>
            {
                try
                {
                    
                    
                    if (getmap == false)
                    {
                        GetCurrentMap();
                    }
                    // App.NewVcuMessage counts ticks up to 10. The tick that finds it exactly 10
                    // reveals the six control images and labels and sets it to 11, so the reveal
                    // happens once. From 0 that is the eleventh tick, about 4.4 s; any value above
                    // 10 leaves visibility alone.
                    if(App.NewVcuMessage<10)
                    App.NewVcuMessage++;
                    else
                    {
                        if (App.NewVcuMessage == 10)
                        {
                            App.NewVcuMessage = 11;
                            KeyonImage.IsVisible = true;
                            KeyOn.IsVisible = true;
                            FDImage.IsVisible = true;
                            AntiThief.IsVisible = true;
                            ZuotongImage.IsVisible = true;
                            Zuotong.IsVisible = true;
                        }
                    }
                    // Once resetcount has reached 100 the counter stops, and the button is set
                    // enabled again on every later tick.
                    if (resetcount < 100)
                    {
                        resetcount++;
                    }
                    else
                    {
                        ResetButton.IsEnabled = true;
                    }
                    // Called on every tick whatever the connection state, before any of the
                    // display updates below.
                    GetCurrentLoc();
                    
                    // The title is re-evaluated on every tick, so it follows later changes of
                    // App.CN, unlike the labels set in the constructor.
                    if (App.CN)
                        Title = "中控";
                    else
                        Title = "VCU";

                    // Grid colour priority: a positive App.RcvRemoteCount gives orange whatever
                    // the login state. Otherwise, with CAT1_Loggined, light blue when PassOk is 0
                    // or PassOk is 1 with a negative BindingStat, else light cyan when
                    // isConnected, else light green. Without login, light gray.
                    if (App.RcvRemoteCount > 0)
                    {
                        grid3.BackgroundColor = Color.Orange;
                        grid4.BackgroundColor = Color.Orange;
                        grid5.BackgroundColor = Color.Orange;
                        grid6.BackgroundColor = Color.Orange;
                    }
                    else
                    {
                        if (App.CAT1_Loggined )
                        {




                            if (((App.PassOk == 0) || (App.BindingStat < 0 && App.PassOk == 1)))
                            {
                                grid3.BackgroundColor = Color.LightBlue;
                                grid4.BackgroundColor = Color.LightBlue;
                                grid5.BackgroundColor = Color.LightBlue;
                                grid6.BackgroundColor = Color.LightBlue;
                            }
                            else if (App.isConnected)
                            {
                                grid3.BackgroundColor = Color.LightCyan;
                                grid4.BackgroundColor = Color.LightCyan;
                                grid5.BackgroundColor = Color.LightCyan;
                                grid6.BackgroundColor = Color.LightCyan;
                            }
                            else
                            {
                                grid3.BackgroundColor = Color.LightGreen;
                                grid4.BackgroundColor = Color.LightGreen;
                                grid5.BackgroundColor = Color.LightGreen;
                                grid6.BackgroundColor = Color.LightGreen;
                            }
                        }
                        else
                        {
                            grid3.BackgroundColor = Color.LightGray;
                            grid4.BackgroundColor = Color.LightGray;
                            grid5.BackgroundColor = Color.LightGray;
                            grid6.BackgroundColor = Color.LightGray;
                        }
                    }


                    // Display fields are refreshed only when a frame is flagged as received and
                    // the scan result is a VCU; otherwise the values from the last refresh stay on
                    // screen.
                    if (App.ReceivedVCUFrame)
                    {
                        if (App.scanResult != null)
                        {
                            if (App.scanResult.IsVcu == true)
                            {
                                BattSOC.Text = App.scanResult.vcu.battsoc.ToString() + "%";
                                // Integer division picks one of eleven icons: 57% gives 5 and
                                // bat5.ico, and 100% gives 10 and falls to batfull.ico. C#
                                // truncates toward zero, so -5 also maps to bat0.ico, while -10
                                // and below reach the default.
                                int socTens = App.scanResult.vcu.battsoc / 10;
                                switch (socTens)
                                {
                                    case 0:
                                        SOCImage.Source = "bat0.ico";
                                        break;
                                    case 1:
                                        SOCImage.Source = "bat1.ico";
                                        break;
                                    case 2:
                                        SOCImage.Source = "bat2.ico";
                                        break;
                                    case 3:
                                        SOCImage.Source = "bat3.ico";
                                        break;
                                    case 4:
                                        SOCImage.Source = "bat4.ico";
                                        break;
                                    case 5:
                                        SOCImage.Source = "bat5.ico";
                                        break;
                                    case 6:
                                        SOCImage.Source = "bat6.ico";
                                        break;
                                    case 7:
                                        SOCImage.Source = "bat7.ico";
                                        break;
                                    case 8:
                                        SOCImage.Source = "bat8.ico";
                                        break;
                                    case 9:
                                        SOCImage.Source = "bat9.ico";
                                        break;
                                    default:
                                        SOCImage.Source = "batfull.ico";
                                        break;
                                }
                                RestDistance.Text = App.scanResult.vcu.restdistance.ToString() + "Km";

                                // The switches are reset from the VCU state on every tick, so a
                                // user toggle is overwritten on the next tick unless scanResult
                                // already reports the new value.
                                SpeedLimit.IsToggled = App.scanResult.vcu.speedlimit;
                                OverSpeedAlarm.IsToggled = App.scanResult.vcu.overspeedalarm;
                                WheelAlarm.IsToggled = App.scanResult.vcu.wheelalarm;
                                // Description texts are rebuilt on every tick in the current
                                // language; a lockdelay or keydistance of zero or below is shown
                                // as off rather than as a number.
                                if (App.CN)
                                {
                                    if (App.scanResult.vcu.lockdelay > 0)
                                        AutoLockDsName.Text = "自动锁车的延时" + App.scanResult.vcu.lockdelay.ToString() + "秒";
                                    else
                                        AutoLockDsName.Text = "自动锁车的延时: 关";
                                    VibAlarmDsName.Text = "设置震动报警:" + App.scanResult.vcu.vibalarm.ToString();
                                    if (App.scanResult.vcu.wheelalarm == true)
                                        WheelAlarmDsName.Text = "轮动报警:开";
                                    else
                                        WheelAlarmDsName.Text = "轮动报警:关";

                                    if (App.scanResult.vcu.overspeedalarm == true)
                                        OverSpeedAlarmDsName.Text = "超速报警:开";
                                    else
                                        OverSpeedAlarmDsName.Text = "超速报警:关";

                                    if (App.scanResult.vcu.speedlimit == true)
                                        SpeedLimitDsName.Text = "限速:开";
                                    else
                                        SpeedLimitDsName.Text = "限速:关";
                                    RatedVoltageDsName.Text = string.Format("额定电压: {0}V", App.scanResult.vcu.ratedvoltage);
                                    if (App.scanResult.vcu.keydistance > 0)
                                        PhoneKeyDsName.Text = "手机钥匙蓝牙连接距离感应：" + App.scanResult.vcu.keydistance.ToString();
                                    else
                                        PhoneKeyDsName.Text = "手机钥匙蓝牙连接距离感应：关";
                                }
                                else
                                {
                                    if (App.scanResult.vcu.lockdelay > 0)
                                        AutoLockDsName.Text = "AutoLock Delay " + App.scanResult.vcu.lockdelay.ToString() + "s";
                                    else
                                        AutoLockDsName.Text = "AutoLock Delay: Off";
                                    VibAlarmDsName.Text = "Vibration Alarm:" + App.scanResult.vcu.vibalarm.ToString();
                                    if (App.scanResult.vcu.wheelalarm == true)
                                        WheelAlarmDsName.Text = "Wheel Motion Alarm: On";
                                    else
                                        WheelAlarmDsName.Text = "Wheel Motion Alarm: Off";

                                    if (App.scanResult.vcu.overspeedalarm == true)
                                        OverSpeedAlarmDsName.Text = "OverSpeedAlarm: On";
                                    else
                                        OverSpeedAlarmDsName.Text = "OverSpeedAlarm: Off";

                                    if (App.scanResult.vcu.speedlimit == true)
                                        SpeedLimitDsName.Text = "SpeedLimit: On";
                                    else
                                        SpeedLimitDsName.Text = "SpeedLimit: Off";

                                    RatedVoltageDsName.Text = string.Format("RatedVoltage: {0}V", App.scanResult.vcu.ratedvoltage);
                                    if (App.scanResult.vcu.keydistance > 0)
                                        PhoneKeyDsName.Text = "Phone Key bluetooth sensor distance: " + App.scanResult.vcu.keydistance.ToString();
                                    else
                                        PhoneKeyDsName.Text = "Phone Key bluetooth sensor distance: Off";
                                }
                                // Alarm states 1 to 4 set red text at once and on every tick they
                                // persist; 2 and 3 also reset displaytime to 0. Any other value
                                // keeps the last alarm text until displaytime has counted to 75,
                                // about 30 s, then restores the plain name in black. States 1 and
                                // 4 leave displaytime alone, so if it is already 75 their text
                                // clears on the first tick without an alarm.
                                switch(App.scanResult.vcu.alarmstat)
                                {
                                    case 1:
                                        {
                                            ModelNmae.TextColor = Color.Red;
                                            if (App.CN)
                                                ModelNmae.Text = "我的远驱控制系统:" + App.scanResult.Name + " 电池断开";
                                            else
                                                ModelNmae.Text = "My VeltaVo's Control System: " + App.scanResult.Name + " Battery Disconnect";
                                        }
                                        break;
                                    case 2:
                                        {
                                            displaytime = 0;
                                            ModelNmae.TextColor = Color.Red;
                                            if (App.CN)
                                                ModelNmae.Text = "我的远驱控制系统:" + App.scanResult.Name + " 震动";
                                            else
                                                ModelNmae.Text = "My VeltaVo's Control System: " + App.scanResult.Name + " Shaking";
                                        }
                                        break;
                                    case 3:
                                        {
                                            displaytime = 0;
                                            ModelNmae.TextColor = Color.Red;
                                            if (App.CN)
                                                ModelNmae.Text = "我的远驱控制系统:" + App.scanResult.Name + " 跌落";
                                            else
                                                ModelNmae.Text = "My VeltaVo's Control System: " + App.scanResult.Name + " Fell";
                                        }
                                        break;
                                    case 4:
                                        {
                                            ModelNmae.TextColor = Color.Red;
                                            if (App.CN)
                                                ModelNmae.Text = "我的远驱控制系统:" + App.scanResult.Name + " 睡眠";
                                            else
                                                ModelNmae.Text = "My VeltaVo's Control System: " + App.scanResult.Name + " Sleep";
                                        }
                                        break;
                                    default:
                                        {
                                            if(displaytime<75)
                                            {
                                                displaytime++;
                                            }
                                            else
                                            {
                                                if (App.CN)
                                                    ModelNmae.Text = "我的远驱控制系统:" + App.scanResult.Name;
                                                else
                                                    ModelNmae.Text = "My VeltaVo's Control System: " + App.scanResult.Name ;
                                                ModelNmae.TextColor = Color.Black;
                                            }
                                        }
                                        break;
                                }


                                // scanResult.timeout rises by one per tick while below 5000; from
                                // 0 the offline branch is reached after 5000 ticks, about 33
                                // minutes, unless it is reset elsewhere. This check runs after the
                                // alarm switch, so its red colour overrides the black set by the
                                // default case.
                                if (App.scanResult.timeout < 5000)
                                    App.scanResult.timeout++;
                                else
                                {
                                    // The suffix is appended once to whatever text the alarm
                                    // switch left in place this tick.
                                    ModelNmae.TextColor = Color.Red;
                                    if (App.CN && !ModelNmae.Text.EndsWith("离线"))
                                        ModelNmae.Text += "离线";
                                    else if (!App.CN && !ModelNmae.Text.EndsWith("Offline"))
                                        ModelNmae.Text += "Offline";
                                }
                                ModelType.Text = App.scanResult.vcu.ModelType;


                                // Substring throws when the model type text is shorter than 20
                                // characters, and Convert.ToInt16 throws on text that is not a
                                // number or is out of range. The empty catch absorbs both, so the
                                // rest of the tick still runs.
                                try
                                {
                                    Int16 model = Convert.ToInt16(ModelType.Text.Substring(16, 4));
                                }
                                catch (Exception ex)
                                {
                                
                                }
                                Int32 len = ModelType.Text.Length;

                                ModelSN.Text = App.scanResult.SerialNumber;

                                // The VCU's own SOC is shown apart from the battery SOC that
                                // drives the icon above.
                                ModelSOC.Text = App.scanResult.vcu.vcusoc.ToString() + "%";
                                // The label offers the action opposite to the reported state:
                                // remoteon 1 shows the power-on icon with a turn-off label. Any
                                // other value, not only 0, shows the power-off icon with a turn-on
                                // label.
                                if (App.scanResult.vcu.remoteon == 1)
                                {
                                    if (App.CN)
                                        KeyOnName.Text = "关闭设备";
                                    else
                                        KeyOnName.Text = "Turn Off";
                                    KeyonImage.Source = "poweron.ico";
                                }
                                else
                                {
                                    if (App.CN)
                                        KeyOnName.Text = "开启设备";
                                    else
                                        KeyOnName.Text = "Turn On";
                                    KeyonImage.Source = "poweroff.ico";
                                }
                                // Same inverted pairing for anti_theft: 1 shows the lock icon and
                                // an unlock label, and any other value shows the unlock icon and a
                                // lock label.
                                if (App.scanResult.vcu.anti_theft == 1)
                                {
                                    if (App.CN)
                                        AntiThiefName.Text = "开锁";
                                    else
                                        AntiThiefName.Text = "Unlock";
                                    FDImage.Source = "lock.ico";
                                }
                                else
                                {
                                    if (App.CN)
                                        AntiThiefName.Text = "锁车";
                                    else
                                        AntiThiefName.Text = "Lock";
                                    FDImage.Source = "unlock.ico";
                                }
                                // The seat button's text and icon are fixed and do not depend on
                                // any VCU field.
                                if (App.CN)
                                    ZuotongLockName.Text = "打开坐桶";
                                else
                                    ZuotongLockName.Text = "Open Seat";
                                ZuotongImage.Source = "zuotonglock.ico";
                            }
                        }
                    }
                    
                    // Runs on every tick whether or not a VCU frame was processed, so the channel
                    // number stays current even with no VCU connected.
                    SwitchCHNumber.Text = "CH " + App.channel.ToString();
                }
                catch (Exception ex)
                {
                    // Any exception in the tick is shown in a dialog and ends that tick early. The
                    // timer still continues, because the return below is outside the try.
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Center " + ex.ToString());
                }
                return true;
            });
        }
    }
}
