/*
 * Handles taps on a settings page of the partial ProBmsPage class. Four handlers show or hide
 * panels, and the rest let a user edit one numeric controller setting at a time. Each edit handler
 * runs the same chain: NotBindingStat, then NotOwnerStat, then a text prompt titled with the
 * tapped control's current text, then parsing and scaling of the answer, and finally one
 * SendRs232Data call. That call carries a group number, an index within the group and the 16-bit
 * value split into low and high bytes. Group 18 takes whole numbers and group 12 takes
 * twenty-three one-decimal values at indices 0 to 22. A failed check, a cancel, a blank entry or a
 * caught parse error ends the handler with nothing sent.
 */
using SkiaSharp;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Xamarin.Essentials;



namespace VelbeVex
{
    public partial class ProBmsPage : ContentPage
    {

        /// <summary>
        /// Flips BMSpara between shown and hidden, so a second tap restores the state from before
        /// the first. The three handlers below work the same way, each on its own panel.
        /// </summary>
        private void RowText2_Clicked(object sender, EventArgs e)
        {

            BMSpara.IsVisible = !BMSpara.IsVisible;
        }

        /// <summary>
        /// Shows or hides BMSRPara with the same flip.
        /// </summary>
        private void RowTextBMSR_Clicked(object sender, EventArgs e)
        {

            BMSRPara.IsVisible = !BMSRPara.IsVisible;
        }

        /// <summary>
        /// Shows or hides BMSProtect with the same flip.
        /// </summary>
        private void RowText7_Clicked(object sender, EventArgs e)
        {
            BMSProtect.IsVisible = !BMSProtect.IsVisible;
        }

        /// <summary>
        /// Shows or hides Girdbms11 with the same flip.
        /// </summary>
        private void RowText11_Clicked(object sender, EventArgs e)
        {
            Girdbms11.IsVisible = !Girdbms11.IsVisible;
        }

        

        private void CustomCode_TextChanged(object sender, EventArgs e)
        {
          


        }


        /// <summary>
        /// Offers to bind when NotBindingStat finds the controller not ready. It is async void and
        /// NotBindingStat does not await it, so the caller has already returned true and abandoned
        /// the edit before the user answers. Nothing here resumes that edit.
        /// </summary>
        private async void AskToBind()
        {
            bool confirmed;
            // App.CN picks the Chinese wording of the same confirm dialog; otherwise the English
            // wording is used. Both versions pass null as the title.
            if (App.CN)
               confirmed = await UserDialogs.Instance.ConfirmAsync("控制器未绑定登录，请先绑定登录控制器。", null, "绑定", "取消");
            else
               confirmed = await UserDialogs.Instance.ConfirmAsync("Controller is not bound or login, Please bind or login the controller.", null, "Bind", "Cancel");
            // Only a confirmation writes App.NotBindStat, setting it to 99. Cancelling leaves it
            // as it was, and nothing in this file reads it back.
            if (confirmed) App.NotBindStat = 99;

        }

        /// <summary>
        /// Returns true when an edit must stop before prompting. Two states block: App.PassOk equal
        /// to 0 whatever the binding, or App.PassOk equal to 1 with a negative App.BindingStat.
        /// Example: PassOk 1 with BindingStat -1 blocks, while PassOk 1 with BindingStat 0 passes,
        /// as does any PassOk other than 0 or 1.
        /// </summary>
        private bool NotBindingStat()
        {
            
            if ((App.PassOk == 0) || ((App.BindingStat < 0) && (App.PassOk == 1)))
            {
                // Starts the bind dialog without waiting for it, so the true result below is
                // returned while the dialog is still open.
                AskToBind();
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Returns true, after showing an alert, when App.ownertype is 1 or lower; a value of 2 or
        /// more lets the edit go on. Handlers call it after NotBindingStat, so a user who fails
        /// both checks sees only the bind prompt.
        /// </summary>
        private bool NotOwnerStat()
        {

            if (App.ownertype <= 1)
            {
                
                // The alert is shown without waiting for it, and App.CN picks between the Chinese
                // and the English text.
                if(App.CN) UserDialogs.Instance.Alert("只有主用户和工厂用户才能修改这个参数！", null, null);
                else UserDialogs.Instance.Alert("Only master and factory users can modify this parameter.", null, null);
                return (true);
            }
            return (false);
        }


        /// <summary>
        /// Edits the value sent at group 18, index 1. A trailing A or a is stripped before parsing,
        /// and the whole number is scaled by ten before sending.
        /// </summary>
        private async void MaxDSGCurr_TextChanged(object sender, EventArgs e)
        {
            // Both checks run before the prompt opens, so a blocked user never gets to type a
            // value.
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            // The prompt title is the control's current text, so the user sees what they are
            // changing. Awaiting the prompt keeps the UI responsive until OK or Cancel is chosen.
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = MaxDSGCurr.Text
            });
            // Cancel, an empty answer or one made only of spaces ends the handler with nothing
            // sent and no message.
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                
                string st;
                st = result.Text;
                // Trailing A's are removed first and then trailing a's, so "12A", "12a" and "12aA"
                // all become "12". "12Aa" keeps its A and then fails to parse.
                st = st.TrimEnd('A');
                st = st.TrimEnd('a');
               
                try
                {
                    int num;
                    // Convert.ToInt16 reads the text with the current culture's integer rules. A
                    // sign and surrounding spaces are accepted, so "12 A" parses as 12. A decimal
                    // such as "12.5" throws FormatException, and anything outside -32768 to 32767
                    // throws OverflowException.
                    num = Convert.ToInt16(st);
                    // The unit on the wire is tenths of an amp, which is why an entry of 12 is
                    // sent as 120. A result that does not fit the two unsigned bytes (over
                    // 6553 A, or below 0) throws OverflowException.
                    num = checked((ushort)(num * 10));
                    // The value goes out low byte first, then high byte. Example: "300" becomes
                    // 3000, which is 0x0BB8 and is sent as 0xB8 then 0x0B; "12A" becomes 120 and
                    // is sent as 0x78 then 0x00.
                    SendRs232Data(18, 1, (byte)(num), (byte)(num>>8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // Parse failures and numbers outside the 16-bit range are reported this way.
                    // In that case nothing is sent to the controller.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Edits the value sent at group 18, index 4. The entry is a whole number with an optional
        /// trailing s or S, and unlike the current handlers it is sent without scaling.
        /// </summary>
        private async void MaxDSGCurrTime_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = MaxDSGCurrTime.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;
                // Lower-case s is trimmed before upper-case S, so "30s", "30S" and "30Ss" all give
                // "30". "30sS" keeps its s and is rejected by the parse below.
                st = st.TrimEnd('s');
                st = st.TrimEnd('S');
                try
                {
                    int num;
                    // Uses the same integer rules as the current handlers: no decimals, and values
                    // outside the 16-bit signed range throw OverflowException, which the filter
                    // below catches.
                    num = Convert.ToInt16(st);
                    // No scaling is applied, so a parsed value is sent as it is. Example: "300s"
                    // gives 300, or 0x012C, which is sent as 0x2C then 0x01.
                    SendRs232Data(18, 4, (byte)(num), (byte)(num >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // Reached for text that is not an integer after trimming or that is out of the
                    // 16-bit range; nothing is sent.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Edits the value sent at group 18, index 2, with the same steps as
        /// MaxDSGCurr_TextChanged: strip a trailing A or a, parse a whole number, scale it by ten
        /// inside checked, and send low byte then high byte.
        /// </summary>
        private async void MaxCHGCurr_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = MaxCHGCurr.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;
                st = st.TrimEnd('A');
                st = st.TrimEnd('a');
                try
                {
                    int num;
                    num = Convert.ToInt16(st);
                    // As with index 1, a negative entry or one above 6553 fails this checked
                    // conversion and ends in the toast instead of a send. Example: "6553" gives
                    // 65530 and is sent, while "6554" would give 65540 and is rejected.
                    num = checked((ushort)(num * 10));
                    // Example: "50a" gives 500, which is 0x01F4 and is sent as 0xF4 then 0x01.
                    SendRs232Data(18, 2, (byte)(num), (byte)(num >> 8)); 
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // Covers both parse failures and the range check above.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Edits the value sent at group 18, index 3. Like MaxDSGCurrTime_TextChanged, it takes a
        /// whole number with an optional trailing s or S and sends it unscaled.
        /// </summary>
        private async void MaxCHGCurrTime_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = MaxCHGCurrTime.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;
                st = st.TrimEnd('s');
                st = st.TrimEnd('S');
                try
                {
                    int num;
                    num = Convert.ToInt16(st);
                    // Example: "15" gives 15, which is sent as 0x0F then 0x00.
                    SendRs232Data(18, 3, (byte)(num), (byte)(num >> 8));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Edits the value sent at group 12, index 0. It is the first of twenty-three handlers,
        /// BMSR1 to BMSR23, that differ only in the control they read and the index they send. That
        /// index is always the number in the handler's name minus one. The entry is a decimal kept
        /// to one place and sent in tenths.
        /// </summary>
        private async void BMSR1_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR1.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                // No unit suffix is trimmed here, so "3.3x" is a format error. NumberStyles.Float
                // accepts surrounding spaces, a sign and an exponent, so "1e1" gives 100.
                string st;
                st = result.Text;
               
                try
                {
                    int num;
                    // The small offset is added before truncating to tenths because a float such
                    // as 3.3 is stored slightly below its decimal value. Without it, 3.3 × 10
                    // would truncate to 32 instead of 33. With it, "3.3" becomes 33 and "12.5"
                    // becomes 125, which is 0x7D then 0x00. The cast truncates toward zero, so any
                    // digits past the first decimal place are dropped: "3.37" gives 33.
                    // The number is read with the device locale's decimal separator and without
                    // digit grouping, so "3.3" on a comma locale is a format error, not 33.
                    num = (int)((float.Parse(st, NumberStyles.Float)+0.0001f) * 10f);
                    // Only the low two bytes of the result are sent. Example: "25.6" gives 256, or
                    // 0x0100, which is sent as 0x00 then 0x01; "100" gives 1000, which is sent as
                    // 0xE8 then 0x03.
                    SendRs232Data(12, 0, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    // This catch names only FormatException, whereas the group 18 handlers also
                    // name OverflowException.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Sends BMSR2's entry as group 12, index 1, in tenths, parsed and rounded as in
        /// BMSR1_TextChanged. Example: "0.5" gives 5, sent as 0x05 then 0x00.
        /// </summary>
        private async void BMSR2_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR2.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 1, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR3's entry as group 12, index 2, in tenths. Example: "1.2" gives 12; the added
        /// offset keeps it from dropping to 11.
        /// </summary>
        private async void BMSR3_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR3.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 2, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR4's entry as group 12, index 3, in tenths. Example: "4.15" gives 41, since the
        /// second decimal place is cut off.
        /// </summary>
        private async void BMSR4_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR4.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 3, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR5's entry as group 12, index 4, in tenths. Example: "3" gives 30, sent as 0x1E
        /// then 0x00.
        /// </summary>
        private async void BMSR5_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR5.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 4, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR6's entry as group 12, index 5, in tenths. Example: "0.05" gives 0, because
        /// the scaled value is only about 0.5 before truncation.
        /// </summary>
        private async void BMSR6_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR6.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 5, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR7's entry as group 12, index 6, in tenths. Example: "65.5" gives 655, which is
        /// 0x028F and is sent as 0x8F then 0x02.
        /// </summary>
        private async void BMSR7_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR7.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 6, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR8's entry as group 12, index 7, in tenths. Example: "2.99" gives 29.
        /// </summary>
        private async void BMSR8_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR8.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 7, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR9's entry as group 12, index 8, in tenths. Example: "+7.1" is accepted and
        /// gives 71.
        /// </summary>
        private async void BMSR9_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR9.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 8, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR10's entry as group 12, index 9, in tenths. Example: "1.25" gives 12.
        /// </summary>
        private async void BMSR10_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR10.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 9, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR11's entry as group 12, index 10, in tenths. Example: " 8.4 " with spaces is
        /// accepted and gives 84.
        /// </summary>
        private async void BMSR11_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR11.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 10, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR12's entry as group 12, index 11, in tenths. Example: "0" gives 0, sent as two
        /// zero bytes.
        /// </summary>
        private async void BMSR12_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR12.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 11, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR13's entry as group 12, index 12, in tenths. Example: "12.5" gives 125, sent
        /// as 0x7D then 0x00.
        /// </summary>
        private async void BMSR13_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR13.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 12, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR14's entry as group 12, index 13, in tenths. Example: "30" gives 300, sent as
        /// 0x2C then 0x01.
        /// </summary>
        private async void BMSR14_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR14.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 13, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR15's entry as group 12, index 14, in tenths. Example: "abc" throws
        /// FormatException, shows the toast and sends nothing.
        /// </summary>
        private async void BMSR15_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR15.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 14, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR16's entry as group 12, index 15, in tenths. Example: "25.6" gives 256, sent
        /// as 0x00 then 0x01.
        /// </summary>
        private async void BMSR16_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR16.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 15, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR17's entry as group 12, index 16, in tenths. Example: "9.9" gives 99, sent as
        /// 0x63 then 0x00.
        /// </summary>
        private async void BMSR17_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR17.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 16, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR18's entry as group 12, index 17, in tenths. Example: "5.0" gives 50.
        /// </summary>
        private async void BMSR18_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR18.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 17, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR19's entry as group 12, index 18, in tenths. Example: "2.5e1" gives 250
        /// because exponents are allowed.
        /// </summary>
        private async void BMSR19_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR19.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 18, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR20's entry as group 12, index 19, in tenths. Example: "0.1" gives 1.
        /// </summary>
        private async void BMSR20_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR20.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 19, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR21's entry as group 12, index 20, in tenths. Example: "6.6" gives 66.
        /// </summary>
        private async void BMSR21_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR21.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 20, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR22's entry as group 12, index 21, in tenths. Example: "10" gives 100, sent as
        /// 0x64 then 0x00.
        /// </summary>
        private async void BMSR22_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR22.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 21, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }

        /// <summary>
        /// Sends BMSR23's entry as group 12, index 22, the last index in this group, in tenths.
        /// Example: "3.3" gives 33.
        /// </summary>
        private async void BMSR23_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Name,
                OkText = "OK",
                CancelText = "Cancel",
                Title = BMSR23.Text
            });
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {

                string st;
                st = result.Text;

                try
                {
                    int num;
                    num = (int)((float.Parse(st, NumberStyles.Float) + 0.0001f) * 10f);
                    SendRs232Data(12, 22, (byte)(num), (byte)(num >> 8));
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }

        }
    }
}
