/*
 * Event handlers on the BMS settings page that let the user change one protection or alarm setting
 * at a time, and that reset or save the controller. Each setting handler does the same steps. It
 * stops early if NotBindingStat or NotOwnerStat returns true, then prompts for a value. It strips
 * trailing unit characters, parses the number and passes a group byte, an index byte and the
 * value's low and high bytes to SendRs232Data. A failed parse shows a toast and sends nothing. The
 * save handler reads the shared rcv_GPara0 field to choose between a password prompt and a
 * confirmed save.
 */
using System;
using System.Globalization;
using System.Text;

using Xamarin.Essentials;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.Threading;
using Plugin.BLE.Abstractions.Contracts;

namespace VelbeVex
{
    public partial class ProBmsPage : ContentPage
    {
        /// <summary>
        /// Writes index 16 of group 18 as a signed 16-bit whole number. The prompt is titled with
        /// the tapped control's own text, so the user sees the current setting while typing the new
        /// one.
        /// </summary>
        private async void SndOverCurrentDelay_TextChanged(object sender, EventArgs e)
        {
            // Both guards run before any dialog opens. If either returns true, the handler exits
            // without showing anything or sending anything.
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            // Awaiting the prompt hands control back to the UI loop, and the rest of the method
            // runs only after the dialog closes. The guards above were checked before the dialog
            // opened, not again before the send.
            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.SndOverCurrentDelay.Text
                }
            );

            // Cancel gives Ok false, and an empty or whitespace-only entry is handled the same
            // way, so in both cases nothing reaches the device.
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                // These four trims, run in this order, remove a trailing s or ms in any mix of
                // case. For example, "100mS" loses 'S' and then 'm', and "100Ms" loses 's' and
                // then 'M'; both end as "100".
                str1 = str1.TrimEnd('s');
                str1 = str1.TrimEnd('S');
                str1 = str1.TrimEnd('M');
                str1 = str1.TrimEnd('m');

                try
                {
                    // A value outside -32768..32767 throws OverflowException, which gets the same
                    // toast as a format error.
                    Int16 send = Convert.ToInt16(str1);
                    // The value goes out low byte first. For -5, send is 0xFFFB, so send & 0xFF
                    // gives 0xFB. send >> 8 is an arithmetic shift giving -1, which casts to the
                    // byte 0xFF.
                    SendRs232Data(18, 16, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // Both kinds of parse failure share this toast. The prompt does not reopen, so
                    // the user has to tap the control again to retry.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as SndOverCurrentDelay_TextChanged, including the ms/s trimming, but writes
        /// index 17 of group 18.
        /// </summary>
        private async void ShortDelay_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ShortDelay.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('s');
                str1 = str1.TrimEnd('S');
                str1 = str1.TrimEnd('M');
                str1 = str1.TrimEnd('m');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    // Only the index byte differs from the neighbouring delay handler; both write
                    // to group 18.
                    SendRs232Data(18, 17, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Accepts a decimal number and writes it, multiplied by 1000, to index 18 of group 18.
        /// </summary>
        private async void OverSVolAlarm_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.OverSVolAlarm.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                // Each trim removes only the characters at the end of the string at the moment it
                // runs. For "3.65V" the 'm' trim changes nothing, the 'V' trim leaves "3.65", and
                // the last two change nothing.
                str1 = str1.TrimEnd('m');
                str1 = str1.TrimEnd('V');
                str1 = str1.TrimEnd('M');
                str1 = str1.TrimEnd('v');

                try
                {
                    // float.Parse uses the current culture's decimal separator, and
                    // NumberStyles.Float accepts a sign, surrounding spaces and an exponent. The
                    // int cast truncates toward zero, so the 0.0001 is added before scaling. For
                    // example, 3.3 becomes (3.3 + 0.0001) × 1000 ≈ 3300.1, which truncates to
                    // 3300.
                    int send = (int)((float.Parse(str1, NumberStyles.Float) + 0.0001f) * 1000f);
                    // Only the low 16 bits of send reach the device, because the two byte casts
                    // drop anything above bit 15. 3300 is 0x0CE4, so it goes out as 0xE4 and then
                    // 0x0C.
                    SendRs232Data(18, 18, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as OverSVolAlarm_TextChanged, but writes index 19 of group 18.
        /// </summary>
        private async void LowSVolAlarm_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.LowSVolAlarm.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                // The trim order here is m, v, M, V. A single trailing V or v is still removed, so
                // "3.0v" and "3.0V" both become "3.0".
                str1 = str1.TrimEnd('m');
                str1 = str1.TrimEnd('v');
                str1 = str1.TrimEnd('M');
                str1 = str1.TrimEnd('V');

                try
                {
                    // Uses the same 0.0001 offset and ×1000 scaling as the over-voltage alarm. For
                    // example, 2.9 becomes about 2900.1 and is sent as 2900.
                    int send = (int)((float.Parse(str1, NumberStyles.Float) + 0.0001f) * 1000f);
                    SendRs232Data(18, 19, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Writes index 20 of group 18 as a signed 16-bit whole number.
        /// </summary>
        private async void LowSocAlarm_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.LowSocAlarm.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                // TrimEnd removes every trailing percent sign, so both "20%" and "20%%" become
                // "20".
                str1 = str1.TrimEnd('%');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(18, 20, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// One of the temperature handlers, which write indices 0x01 through 0x0A of group 17 as
        /// signed 16-bit whole numbers. They differ only in the control used for the prompt title
        /// and in the index byte.
        /// </summary>
        private async void ChargeTempProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ChargeTempProtect.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                // Trailing '°' characters are removed first, then trailing 'C' characters. "45C"
                // and "45°" both reduce to "45".
                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    // Negative settings go through as two's complement, low byte first. For
                    // example, -20 is 0xFFEC and is sent as 0xEC and then 0xFF.
                    SendRs232Data(17, 0x01, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x02 of group 17.
        /// </summary>
        private async void ChargeTempRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ChargeTempRestore.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x02, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x03 of group 17.
        /// </summary>
        private async void DisChargeTempProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.DisChargeTempProtect.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x03, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x04 of group 17.
        /// </summary>
        private async void DisChargeTempRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.DisChargeTempRestore.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x04, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x05 of group 17.
        /// </summary>
        private async void BMSMosTempProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.BMSMosTempProtect.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x05, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x06 of group 17.
        /// </summary>
        private async void BMSMosTempRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.BMSMosTempRestore.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x06, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x07 of group 17.
        /// </summary>
        private async void ChargeLowTempProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ChargeLowTempProtect.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    // A value below zero, such as -10, is sent as 0xF6 and then 0xFF.
                    SendRs232Data(17, 0x07, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x08 of group 17.
        /// </summary>
        private async void ChargeLowTempRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ChargeLowTempRestore.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x08, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x09 of group 17.
        /// </summary>
        private async void DisChargeLowTempProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.DisChargeLowTempProtect.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x09, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same steps as ChargeTempProtect_TextChanged, writing index 0x0A of group 17.
        /// </summary>
        private async void DisChargeLowTempRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.DisChargeLowTempRestore.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('°');
                str1 = str1.TrimEnd('C');

                try
                {
                    Int16 send = Convert.ToInt16(str1);
                    SendRs232Data(17, 0x0A, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Uses the voltage steps (decimal input, 0.0001 offset, ×1000 scaling) but writes to group
        /// 17, index 0x0C.
        /// </summary>
        private async void ShutDownVol_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;


            PromptResult result = await UserDialogs.Instance.PromptAsync(
                new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "OK",
                    CancelText = "Cancel",
                    Title = this.ShutDownVol.Text
                }
            );

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                string str1 = result.Text;

                str1 = str1.TrimEnd('m');
                str1 = str1.TrimEnd('V');
                str1 = str1.TrimEnd('M');
                str1 = str1.TrimEnd('v');

                try
                {
                    // For example, 2.8 becomes about 2800.1, which truncates to 2800 (0x0AF0) and
                    // is sent as 0xF0 and then 0x0A.
                    int send = (int)((float.Parse(str1, NumberStyles.Float) + 0.0001f) * 1000f);
                    SendRs232Data(17, 0x0C, (byte)(send & 0xFF), (byte)(send >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }


        /// <summary>
        /// Asks for confirmation in the language selected by App.CN, then sends group 4 with
        /// argument 1. Only NotBindingStat is checked here; the owner check used by the setting
        /// handlers is not applied.
        /// </summary>
        private async void OnButtonResetClicked(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            bool confirm;
            if (App.CN)
                confirm = await UserDialogs.Instance.ConfirmAsync("即将复位BMS",null,"复位","取消");
            else
                confirm = await UserDialogs.Instance.ConfirmAsync("Will Reset BMS",null, "Reset", "Cancel");
            // A declined dialog returns false and nothing is sent.
            if (confirm)
            {
                SendRs232Data(4, 1, 0, 0);

            };
        }

        /// <summary>
        /// Saving depends on bits 12 and 13 of rcv_GPara0. Only when they equal 2 does the save
        /// confirmation appear. Any other value opens a password prompt, and the handler returns
        /// without saving.
        /// </summary>
        private async void ButtonSaveName_Clicked(object sender, EventArgs e)
        {
            if (NotBindingStat())
                return;
            if (NotOwnerStat())
                return;

            bool confirm;

            if (App.CN)
            {
                // For example, rcv_GPara0 = 0x2000 gives (0x2000 >> 12) & 3 = 2, so the handler
                // asks for save confirmation. 0x1000 gives 1, so it asks for the password.
                if (((rcv_GPara0 >> 12) & 0x03) != 0x02)
                {
                    // DisplayPromptAsync starts with an empty field, limits input to 30 characters
                    // and returns null when cancelled.
                    string result = await DisplayPromptAsync("密码保护", "控制器受强密码保护，请输入密码", "确认", "取消", null, 30, null, "");
                    // The password is published as UTF-8 bytes through MessagingCenter under
                    // "InputPassword". This handler neither waits for a reply nor retries the save
                    // afterwards.
                    if (result != null)
                        MessagingCenter.Send<ProBmsPage, byte[]>(this, "InputPassword", Encoding.UTF8.GetBytes(result));
                    return;
                }
                else
                {
                    confirm = await UserDialogs.Instance.ConfirmAsync("即将保存bms数据", null, "保存", "取消");
                }
            }
            else
            {
                // Same bit test as the Chinese branch; only the dialog text differs.
                if (((rcv_GPara0 >> 12) & 0x03) != 0x02)
                {
                    string result = await DisplayPromptAsync("Password Protect", "Device password protected,please input password", "OK", "CANCEL", null, 30, null, "");
                    if (result != null)
                        MessagingCenter.Send<ProBmsPage, byte[]>(this, "InputPassword", Encoding.UTF8.GetBytes(result));
                    return;
                }
                else
                {
                    confirm = await UserDialogs.Instance.ConfirmAsync("Will Save Controller Data", null, "Save", "Cancel");
                }
            };

            if (confirm)
            {
                // 同步时间
                DateTime Dtime;

                // DateTime.Now is read once, so the time and date frames describe the same instant
                // even if midnight passes between the two sends.
                Dtime = DateTime.Now;
                // Frame 0x15 carries each time field plus one. At 13:05:00 the bytes are 14, 6 and
                // 1.
                SendRs232Data(0x15, (byte)(Dtime.Hour + 1), (byte)(Dtime.Minute + 1), (byte)(Dtime.Second + 1));
                // Thread.Sleep blocks the calling UI thread for 10 ms, spacing consecutive frames
                // at least that far apart.
                Thread.Sleep(10);
                // The year is sent as a one-byte offset from 2000, followed by the month and day
                // unchanged.
                SendRs232Data(0x14, (byte)(Dtime.Year - 2000), (byte)(Dtime.Month), (byte)(Dtime.Day));
                Thread.Sleep(10);

                // The save command goes last, after both clock frames and their delays.
                SendRs232Data(0x05, 0x01, 0x5F, 0x5F);
            }
        }
    }
}
