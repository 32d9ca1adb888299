/*
 * Shows a popup where the user enters a phone number or email and either requests a six-digit
 * verify code (quick login) or sets a password to register. It then closes, leaving its outcome in
 * static App fields. The constructor localizes labels from App.CN, shows the code fields and
 * starts a one-second timer that runs the resend countdown on VerifyCmd from timecnt.
 * ButtonVerify_Clicked validates the address and restarts that countdown. Command_Clicked
 * validates input for the mode the switch selects and sets App.loginstat to 2 or 20 before
 * dismissing. IputUserSwitch_Switched flips quicklogin and the visible fields, and
 * ExitCommand_Clicked clears App.NeedLogin and dismisses.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Xamarin.CommunityToolkit.UI.Views;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage2 : Popup
    {
        /// <summary>
        /// Seconds since the last code request; the timer shows 60 minus this on VerifyCmd.
        /// Starting at 60 means the button is enabled on open. A request resets it to 0, and after
        /// 60 ticks it is back at 60, so the next tick re-enables the button.
        /// </summary>
        int timecnt = 60; //倒计时 快捷登录验证码发送后60秒倒计时
        /// <summary>
        /// Starts at 310 so it stays above the 300 cap until a code is requested. A request resets
        /// it to 0, and the timer then counts it up by one each second, stopping at 300.
        /// </summary>
        int validtimecnt = 310;//判断验证码经过的时间，小于 300秒 验证码还有效

        /// <summary>
        /// True for verify-code quick login, false for password registration.
        /// IputUserSwitch_Switched keeps it in step with InputUserSwitch, and it starts true to
        /// match the switch the constructor turns on.
        /// </summary>
        bool quicklogin = true;//快捷登录


        public LoginPage2()
        {
            InitializeComponent();

            // Marks a fresh attempt; later steps raise it to 1 (code requested), 2 (quick login
            // submitted) or 20 (registration submitted).
            App.loginstat = 0;

            // Quick-login layout by default: code entry and request button visible, password
            // fields hidden. IputUserSwitch_Switched shows the same set when the switch is on.
            ValidCode.IsVisible = true;
            InputValidCode.IsVisible = true;
            VerifyCmd.IsVisible = true;
            Password.IsVisible = false;
            ConfirmPassword.IsVisible = false;
            PasswordName.IsVisible = false;
            ConfirmPasswordName.IsVisible = false;

            InputUserSwitch.IsToggled = true;

            // Prefills the stored user name; both submit paths write the trimmed text back to
            // App.username.
            UserName.Text = App.username;
            ValidCode.Text = "";

            if (App.CN)
            {
                InputUserName.Text = "手机号码或者Email";

                QuickLogin.Text = "验证码快速注册";

                LogCommand.Text = "登录";
                ExitCommand.Text = "返回";
                VerifyCmd.Text = "获取验证码";
                InputValidCode.Text = "输入验证码";
                PasswordName.Text = "输入密码";
                ConfirmPasswordName.Text = "再次输入密码";

            }
            else
            {
                ExitCommand.Text = "Return";

                InputUserName.Text = "PhoneNumber or Email";

                QuickLogin.Text = "Verify Code Quick Register";

                InputValidCode.Text = "Input Verify Code";

                LogCommand.Text = "Registering";

                VerifyCmd.Text = "Get Verify Code";

                PasswordName.Text = "Input  Password";
                ConfirmPasswordName.Text = "Repeat Password";

            }

            // A dismissed popup stops the timer below.
            bool shown = true;
            Dismissed += (s, e) => shown = false;
            //计数60秒
            Device.StartTimer(TimeSpan.FromSeconds(1.0), () =>
            {
                // Returning false unregisters the timer on the first tick after dismissal, so no
                // further control updates reach the closed popup.
                if (!shown) return false;
                // Countdown branch. For example, a request sets timecnt to 0, so the first tick
                // makes it 1 and shows (59). The tick that reaches 60 shows (0), and only the tick
                // after that takes the else branch.
                if (timecnt < 60)
                {
                    timecnt++;

                    if (App.CN)
                    {
                        VerifyCmd.Text = $"获取验证码({60 - timecnt})";
                    }
                    else
                    {
                        VerifyCmd.Text = $"Get Verify Code({60 - timecnt})";
                    }

                    VerifyCmd.IsEnabled = false;

                }
                else
                {
                    // Once the countdown is over, this branch runs on every tick, reapplying the
                    // plain label and the enabled state each second.
                    if (App.CN)
                    {
                        VerifyCmd.Text = "获取验证码";
                    }
                    else
                    {
                        VerifyCmd.Text = "Get Verify Code";
                    }

                    VerifyCmd.IsEnabled = true;

                }

                if (validtimecnt < 300)
                {
                    validtimecnt++;
                }

                // Returning true keeps the one-second timer repeating until the popup is
                // dismissed.
                return true;

            });

        }




        //验证码
        private void ButtonVerify_Clicked(object sender, EventArgs e)
        {

            // A null Text gives the user-name alert. An empty string is not null, so it falls
            // through to the format checks, fails both and gets the invalid-address alert.
            if (UserName.Text != null)
            {
                //Email
                if (UserName.Text.Contains("@") && UserName.Text.Contains("."))
                {
                    // Any text containing both an '@' and a '.' counts as an email here. The
                    // checks run on the untrimmed text, while the trimmed text is what gets
                    // stored.
                    App.username = UserName.Text.Trim();//去除空格

                    timecnt = 0; //等待发送短信
                    validtimecnt = 0;//已经发送短信验证码 300秒有效

                    // Disables the button immediately instead of waiting up to a second for the
                    // next tick, which would also disable it now that timecnt is below 60.
                    VerifyCmd.IsEnabled = false; //按键禁止，不允许频繁发送，允许验证码使用

                    // loginstat 1 records that a code was requested; for email the alert tells the
                    // user to take the code from the inbox.
                    App.loginstat = 1;
                    if (App.CN)
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("请打开Email收件箱，根据邮箱收到的信息输入验证码");
                    }
                    else
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("Please open your Email, and enter the Verify Code based on the information you received in your email.");
                    }
                }
                else
                //PhoneNumber
                if (Regex.IsMatch(UserName.Text, "^((\\(\\d{3}\\))|(\\d{3}\\-))?1[3|4|5|6|7|8|9][0-9]\\d{8}"))
                {
                    // The pattern accepts an optional '(ddd)' or 'ddd-' prefix, then 1, a second
                    // digit from the class, then nine more digits, e.g. '13812345678' or
                    // '(010)13812345678'. It is anchored only at the start, so trailing extra
                    // characters still match.
                    App.username = UserName.Text.Trim();//去除空格

                    //联通： 130、131、132、155、156、185、186、145、176
                    //电信：133、153、180 、189、181、177、173、170（虚拟运营商）、149
                    //移动：134、135、136、137、138、139、150、151、152、157、158、159、182、183、184、187、188、147、178
                    //其他：199、198、191

                    timecnt = 0; //等待发送短信
                    validtimecnt = 0;//已经发送短信验证码 300秒有效

                    // Same state change as the email branch, but phone numbers get no alert.
                    App.loginstat = 1;
                    VerifyCmd.IsEnabled = false; //按键禁止，不允许频繁发送，允许验证码使用
                }
                else //不是有效的手机号码或者邮箱
                {
                    if (App.CN)
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("请输入正确的手机号码 或 Email地址");
                    }
                    else
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Correct Phone Number or Email Address.");
                    }


                }

            }
            else
            {
                if (App.CN)
                {
                    Acr.UserDialogs.UserDialogs.Instance.Alert("请输入用户名");
                }
                else
                {
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input User Name");

                }

            }

        }


        //登录，快捷登录
        private void Command_Clicked(object sender, EventArgs e)
        {
            // A null name gets the alert at the end. Every other path either returns after an
            // alert or dismisses with a new loginstat.
            if (UserName.Text != null)
            {

                if (quicklogin) //快捷登录
                {
                    // The constructor sets ValidCode.Text to an empty string, so an untouched
                    // field usually reaches Convert.ToInt32 instead. That call throws, and the
                    // catch below shows the same prompt.
                    if (ValidCode.Text == null)
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请输入验证码");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Varify Code.");

                        }
                        return;

                    }

                    //验证码必须是6位数字
                    int code = 0;
                    try
                    {
                        code = Convert.ToInt32(ValidCode.Text);
                        // Accepts only values from 100000 to 999999. A code with a leading zero,
                        // such as "012345", parses to 12345 and is rejected.
                        if (code > 999999 || code < 100000)
                        {
                            if (App.CN)
                            {
                                Acr.UserDialogs.UserDialogs.Instance.Alert("请输入验证码");
                            }
                            else
                            {
                                Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Varify Code.");
                            }
                            return;
                        }
                    }
                    catch (Exception t)
                    {
                        // Any conversion failure, such as letters or a value beyond int range,
                        // ends here with the same prompt as a missing code.
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请输入验证码");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Varify Code.");

                        }
                        return;
                    }

                    // The name is checked again with the same email and phone rules as
                    // ButtonVerify_Clicked, because the field can change after a code was
                    // requested.
                    if (UserName.Text.Contains("@") && UserName.Text.Contains("."))
                    {
                        //mailaddress ok
                    }
                    else
                    if (Regex.IsMatch(UserName.Text, "^((\\(\\d{3}\\))|(\\d{3}\\-))?1[3|4|5|6|7|8|9][0-9]\\d{8}"))
                    {
                        //联通： 130、131、132、155、156、185、186、145、176
                        //电信：133、153、180 、189、181、177、173、170（虚拟运营商）、149
                        //移动：134、135、136、137、138、139、150、151、152、157、158、159、182、183、184、187、188、147、178
                        //其他：199、198、191


                        //PhoneNumber Ok
                    }
                    else
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请输入正确的手机号码 或 Email地址");
                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Correct Phone Number or Email Address.");
                        }

                        return;
                    }

                    App.username = UserName.Text.Trim();//去除空格

                    // The "000000" format pads to six digits, but after the range check the code
                    // already has six digits, so 123456 stays "123456".
                    App.verify = code.ToString("000000");//6位数

                    // The outcome is set before Dismiss so it is already in place when the popup
                    // closes; the entered code is handed over through App.verify.
                    App.loginstat = 2;//发送登录短信5秒,等待验证码查收
                    Dismiss(null);

                }
                else	// 密码登录 
                {

                    // Password registration depends on App.localAgent. "None" asks for GPS, any
                    // value other than "Other" redirects to quick login, and only "Other"
                    // continues.
                    if (App.localAgent == "None")
                    {

                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请打开GPS");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Pleae Open GPS");

                        }

                        return;

                    }

                    if (App.localAgent != "Other")//必须完成代理商认证，才能注册
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请使用快捷登录");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please use quick login");

                        }


                        return;

                    }

                    // Rejects a space anywhere in the name, not only at its ends.
                    if (UserName.Text.Contains(" "))
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("用户名不能有空格");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Username contains space.");

                        }

                        return;

                    }

                    if (string.IsNullOrEmpty(Password.Text))
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请输入密码");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Password.");

                        }

                        return;
                    }

                    if (string.IsNullOrEmpty(ConfirmPassword.Text))
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请再次输入密码");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Password again.");

                        }

                        return;
                    }

                    // Rejects when the first entry is shorter than 8 or the second is longer than
                    // 16. Combined with the equality check below, any pair that passes both checks
                    // is 8 to 16 characters long.
                    if (Password.Text.Length < 8 || ConfirmPassword.Text.Length > 16)
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("密码长度8~16");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Password length shoud be 8~16.");

                        }

                        return;

                    }

                    if (Password.Text != ConfirmPassword.Text)
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("两次输入的密码必须相同");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Both input Passwords must be same.");

                        }

                        return;
                    }

                    // In this mode the address format is checked last, so a malformed name is
                    // reported only after the passwords pass.
                    if (UserName.Text.Contains("@") && UserName.Text.Contains("."))
                    {
                        //mailaddress ok
                    }
                    else
                    if (Regex.IsMatch(UserName.Text, "^((\\(\\d{3}\\))|(\\d{3}\\-))?1[3|4|5|6|7|8|9][0-9]\\d{8}"))
                    {
                        //联通： 130、131、132、155、156、185、186、145、176
                        //电信：133、153、180 、189、181、177、173、170（虚拟运营商）、149
                        //移动：134、135、136、137、138、139、150、151、152、157、158、159、182、183、184、187、188、147、178
                        //其他：199、198、191

                        //PhoneNumber ok
                    }
                    else
                    {
                        if (App.CN)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("请输入正确的手机号码 或 Email地址");

                        }
                        else
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input Correct Phone Number or Email Address.");

                        }

                        return;
                    }




                    App.username = UserName.Text.Trim();//去除空格
                    // The password is stored exactly as entered, unlike the trimmed user name.
                    App.password = Password.Text;

                    // loginstat 20 marks a registration request, distinct from 2 for quick login.
                    App.loginstat = 20;//注册
                    Dismiss(null);

                }

            }
            else
            {
                if (App.CN)
                {
                    Acr.UserDialogs.UserDialogs.Instance.Alert("请输入用户名");

                }
                else
                {
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Please Input User Name.");

                }


            }

        }



        //退出登录
        private void ExitCommand_Clicked(object sender, EventArgs e)
        {
            // Clears App.NeedLogin and leaves App.loginstat as it was (0, or 1 after a code
            // request), so the popup closes without a submitted login.
            App.NeedLogin = false;

            Dismiss(null);
        }


        private void IputUserSwitch_Switched(object sender, ToggledEventArgs e)
        {
            // e.Value is the switch's new state. On selects quick login and shows the
            // constructor's default controls; off hides the code controls and shows the password
            // pair.
            quicklogin = e.Value;

            if (quicklogin)
            {
                ValidCode.IsVisible = true;
                InputValidCode.IsVisible = true;
                VerifyCmd.IsVisible = true;
                Password.IsVisible = false;
                ConfirmPassword.IsVisible = false;
                PasswordName.IsVisible = false;
                ConfirmPasswordName.IsVisible = false;

            }
            else
            {
                ValidCode.IsVisible = false;
                InputValidCode.IsVisible = false;
                VerifyCmd.IsVisible = false;
                Password.IsVisible = true;
                ConfirmPassword.IsVisible = true;
                PasswordName.IsVisible = true;
                ConfirmPasswordName.IsVisible = true;

            }

        }




    }
}
