/*
 * Prompts the user for a new numeric setting and sends it to the connected device as a two-byte
 * value through SendRs232Data. Every handler takes the same path. It returns early when
 * NotBindingStat or NotOwnerStat returns true, then shows a numeric prompt titled with a control's
 * current text. It may strip unit letters typed after the number, converts the text to an integer
 * in the unit the command expects, and sends a command group, a code, the low byte and the high
 * byte. Decimal settings go through float.Parse and are scaled by 10, 100 or 1000, while
 * whole-number settings go through Convert.ToInt16. Parse failures show a toast, and some handlers
 * silently drop values outside a fixed range.
 */
using Acr.UserDialogs;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Xamarin.Essentials.Permissions;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProBmsPage : ContentPage
    {
        /// <summary>
        /// Sends the value in tenths with no range check: "2.5" becomes 2.5001 × 10 = 25.001, is
        /// truncated to 25 and goes out as bytes 25 and 0.
        /// </summary>
        private async void BMSR24_TextChanged(object sender, EventArgs e)
        {
            // Both guards run before the prompt opens. If either returns true, no dialog appears
            // and nothing is sent; every handler below starts the same way.
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            // The handler waits on the dialog without blocking the page. The title is the
            // control's current text.
            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BMSR24.Text
            });

            // Cancel, or OK with empty or all-whitespace text, ends the handler without a message.
            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text)) {
                String inWord = input.Text;
                try
                {
                    // The cast to int truncates toward zero, so the 0.0001 offset lifts a float
                    // that lands just below the intended step back onto it first. float.Parse uses
                    // the current culture's decimal separator.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 10);
                    // The 16-bit value goes out low byte first, then high byte, after the command
                    // group and code.
                    SendRs232Data(12, 23, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd_verion 
                }
                catch (FormatException)
                {
                    // Only parse failures are caught here; the toast reports them and nothing is
                    // sent.
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Accepts a whole number, optionally followed by S or s: "30s" becomes 30 and is sent as
        /// bytes 30 and 0.
        /// </summary>
        private async void AutoDownTime_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.AutoDownTime.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                // Upper-case S is trimmed first, then lower-case. Each call removes every trailing
                // copy of its character, so "30sS" also becomes "30".
                inWord = inWord.TrimEnd('S');
                inWord = inWord.TrimEnd('s');
                try
                {
                    // Convert.ToInt16 accepts only integers from -32768 to 32767. Text such as
                    // "2.5" or "40000" throws and reaches the toast below.
                    short value = Convert.ToInt16(inWord);
                    // Entries of 1000 or more are dropped without a message.
                    if (value < 1000)
                    {
                        SendRs232Data(17, 11, (byte)value, (byte)(value >> 8)); // CD_PC_setAutoDownTime
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Capacity goes out in hundredths: "100Ah" trims to "100", 100.0001 × 100 = 10000.01
        /// truncates to 10000 = 0x2710, and that is sent as bytes 0x10 and 0x27.
        /// </summary>
        private async void BattRatedCap_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BattRatedCap.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                // Each TrimEnd strips only trailing copies of its own character, so the H goes
                // before the A: "50AH", "50Ah" and "50ah" all become "50".
                inWord = inWord.TrimEnd('H');
                inWord = inWord.TrimEnd('h');
                inWord = inWord.TrimEnd('A');
                inWord = inWord.TrimEnd('a');
                try
                {
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 100);
                    // Only 500 to 60000 is sent, which is an entry from 5 to 600. 60000 still fits
                    // in two bytes as 0xEA60. Anything outside that range is dropped without a
                    // message.
                    if ((value >= 500) && (value <= 60000))
                    {
                        SendRs232Data(17, 19, (byte)value, (byte)(value >> 8)); // CD_PC_setBatterryRatedCap
                    }
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Takes a raw integer coefficient with no suffix trimming or scaling. The prompt title
        /// comes from the VolGain control, not from a control named after this handler.
        /// </summary>
        private async void VolCoeff_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.VolGain.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    short value = Convert.ToInt16(inWord);
                    // Only 1000 to 6000 is sent: 4096 = 0x1000 goes out as bytes 0 and 16.
                    // Out-of-range input is dropped without a toast.
                    if ((value >= 1000) && (value <= 6000))
                    {
                        SendRs232Data(1, 1, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd 0x01:CD_Modify_vol_coeff
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same flow as VolCoeff_TextChanged in the same command group, with code 2 instead of 1
        /// and its own accepted range.
        /// </summary>
        private async void VolZero_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.VolZero.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    short value = Convert.ToInt16(inWord);
                    // Zero is allowed here. Values from 0 to 2000 are sent, and anything else is
                    // ignored without a toast.
                    if ((value >= 0) && (value <= 2000))
                    {
                        SendRs232Data(1, 2, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd 0x02:CD_Modify_vol_zero
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Raw integer coefficient with no trimming or scaling, sent in command group 2 with code
        /// 1.
        /// </summary>
        private async void CurrCoeff_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.CurrCoeff.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    short value = Convert.ToInt16(inWord);
                    // Accepts 500 to 8000: 1000 = 0x03E8 goes out as bytes 0xE8 and 0x03, and
                    // values outside the range are dropped.
                    if ((value >= 500) && (value <= 8000))
                    {
                        SendRs232Data(2, 1, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd 0x2:CD_Modify_current_coeff, Modify_current
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Takes a voltage and sends it in thousandths: "3.4V" trims to "3.4", 3.4001 × 1000 =
        /// 3400.1 truncates to 3400 = 0x0D48, and that is sent as bytes 0x48 and 0x0D.
        /// </summary>
        private async void BalanceStartVol_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BalanceStartVol.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                // The four trims run in the order m, V, M, v, and each removes only trailing
                // copies of its one character, so the text that remains depends on that order.
                inWord = inWord.TrimEnd('m');
                inWord = inWord.TrimEnd('V');
                inWord = inWord.TrimEnd('M');
                inWord = inWord.TrimEnd('v');
                try
                {
                    // No range check follows, so any value that parses is sent.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(17, 14, (byte)value, (byte)(value >> 8)); // CD_PC_setCellBalanceStartVol = 14,     //单体电池平衡启动电压
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same trimming, parsing and thousandths scaling as BalanceStartVol_TextChanged; only the
        /// command code (15) differs.
        /// </summary>
        private async void BalanceLimitVol_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BalanceLimitVol.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('m');
                inWord = inWord.TrimEnd('V');
                inWord = inWord.TrimEnd('M');
                inWord = inWord.TrimEnd('v');
                try
                {
                    // "0.05" gives 0.0501 × 1000 = 50.1, which truncates to 50 and is sent as
                    // bytes 50 and 0.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(17, 15, (byte)value, (byte)(value >> 8)); //CD_PC_setCellBalanceLimitVol = 15,     //单体电池平衡限制电压
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same path again, with command code 16 in group 17.
        /// </summary>
        private async void BalanceDeltaVol_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BalanceDeltaVol.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('m');
                inWord = inWord.TrimEnd('V');
                inWord = inWord.TrimEnd('M');
                inWord = inWord.TrimEnd('v');
                try
                {
                    // A small difference such as "0.01" gives 0.0101 × 1000 = 10.1, which
                    // truncates to 10. Without the offset, a float just under 0.01 could truncate
                    // to 9.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(17, 16, (byte)value, (byte)(value >> 8)); //CD_PC_setCellBalanceDeltaVol = 16,     //单体电池平衡压差
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Takes a whole number with an optional trailing A or a, sent unscaled: "200A" becomes
        /// 200, sent as bytes 200 and 0.
        /// </summary>
        private async void CurrentRange_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.CurrentRange.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('A');
                inWord = inWord.TrimEnd('a');
                try
                {
                    // The Int16 result is stored in an int, and no range check follows, so any
                    // value that parses is sent.
                    int value = Convert.ToInt16(inWord);
                    SendRs232Data(17, 13, (byte)value, (byte)(value >> 8)); //CD_PC_setCurrentRange = 13,          电流程范围
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// The entry is a whole number multiplied by 10 after parsing: "48V" becomes 48, then 480 =
        /// 0x01E0, sent as bytes 0xE0 and 0x01.
        /// </summary>
        private async void RatedVoltage2_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.RatedVoltage2.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    int value = Convert.ToInt16(inWord);
                    // The product is an int, so the multiplication itself cannot overflow for any
                    // Int16 input: 32767 × 10 = 327670.
                    value *= 10;
                    SendRs232Data(2, 3, (byte)value, (byte)(value >> 8)); //CD_PC_Receive_cmd 0x03:CD_Modify_rated_voltage = 3,
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Sends the entered integer unchanged in group 2 with code 2, so "16" goes out as bytes 16
        /// and 0. No suffix is trimmed, so "16S" fails to parse and shows the toast.
        /// </summary>
        private async void Series_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.Series.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    int value = Convert.ToInt16(inWord);
                    SendRs232Data(2, 2, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd 0x02:V_Con_Factor
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// A second current coefficient, with the same range check as CurrCoeff_TextChanged but
        /// code 4 in group 2.
        /// </summary>
        private async void CurrCoeff2_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.CurrCoeff2.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    int value = Convert.ToInt16(inWord);
                    // Values outside 500 to 8000 are dropped without a message; 8000 = 0x1F40 goes
                    // out as bytes 0x40 and 0x1F.
                    if (value >= 500 && value <= 8000)
                    {
                        SendRs232Data(2, 4, (byte)value, (byte)(value >> 8)); // CD_PC_Receive_cmd 0x04:CD_Modify_current2_coeff, Modify_current2
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Raw integer with no trimming or scaling, sent with code 17 in group 17.
        /// </summary>
        private async void ZeroBattCoeff2_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.ZeroBattCoeff2.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    int value = Convert.ToInt16(inWord);
                    // Only an upper bound of 100 is applied here before sending.
                    if (value <= 100)
                    {
                        SendRs232Data(17, 17, (byte)value, (byte)(value >> 8)); // CD_PC_setZeroBatteryCoeff = 17,       //0%电量对应系数
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Raw integer with no trimming or scaling, sent with code 18 in group 17.
        /// </summary>
        private async void FullBattCoeff2_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.FullBattCoeff2.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                try
                {
                    int value = Convert.ToInt16(inWord);
                    // Accepts 1800 to 2100: 2000 = 0x07D0 goes out as bytes 0xD0 and 0x07, and
                    // anything else is dropped without a toast.
                    if (value <= 2100 && value >= 1800)
                    {
                        SendRs232Data(17, 18, (byte)value, (byte)(value >> 8)); // CD_PC_setFullBatteryCoeff = 18,       //100%电量对应系数 
                    }
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Single voltage in thousandths: "4.2V" gives 4.2001 × 1000 = 4200.1, which truncates to
        /// 4200 = 0x1068 and is sent as bytes 0x68 and 0x10.
        /// </summary>
        private async void OverSVolProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.OverSVolProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                // Lower-case v is trimmed before upper-case V, and either one on its own is
                // removed.
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 5, (byte)value, (byte)(value >> 8)); //CD_PC_SetOVP_Single_Vol = 5
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same trimming, parsing and thousandths scaling as OverSVolProtect_TextChanged, with code
        /// 6 in group 18.
        /// </summary>
        private async void OverSVolRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.OverSVolRestore.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    // "4.1" gives 4100.1, which truncates to 4100 = 0x1004 and is sent as bytes
                    // 0x04 and 0x10.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 6, (byte)value, (byte)(value >> 8));  //CD_PC_SetOVP_Single_Release = 6
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same path as the two handlers above, with code 7 in group 18.
        /// </summary>
        private async void LowSVolProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.LowSVolProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    // "2.8V" gives 2800 = 0x0AF0, sent as bytes 0xF0 and 0x0A.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 7, (byte)value, (byte)(value >> 8)); //CD_PC_SetLVP_Single_Vol = 7
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same path again, with code 8 in group 18.
        /// </summary>
        private async void LowSVolRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.LowSVolRestore.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    // "3.0" gives 3000.1, which truncates to 3000 = 0x0BB8 and is sent as bytes
                    // 0xB8 and 0x0B.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 8, (byte)value, (byte)(value >> 8)); //CD_PC_SetLVP_Single_Release  = 8
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same path, with code 9 in group 18; the entry is a difference, still sent in
        /// thousandths.
        /// </summary>
        private async void DeltaSVolProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.DeltaSVolProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    // "0.3" gives 300.1, which truncates to 300 = 0x012C and is sent as bytes 0x2C
                    // and 0x01.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 9, (byte)value, (byte)(value >> 8));  //CD_PC_SetDeltaV_Protect = 9
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same path, with code 10 in group 18.
        /// </summary>
        private async void DeltaSVolRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.DeltaSVolRestore.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 1000);
                    SendRs232Data(18, 10, (byte)value, (byte)(value >> 8)); //CD_PC_SetDeltaV_Recover = 10
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Unlike the single-voltage handlers in group 18, this one scales by 10, not 1000: "58.4V"
        /// gives 58.4001 × 10 = 584.001, which truncates to 584 = 0x0248 and is sent as bytes 0x48
        /// and 0x02.
        /// </summary>
        private async void OverTVolProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.OverTVolProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 10);
                    SendRs232Data(18, 11, (byte)value, (byte)(value >> 8));  //CD_PC_SetHTVP_T_Vol = 11
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same tenths scaling as OverTVolProtect_TextChanged, with code 12 in group 18.
        /// </summary>
        private async void OverTVolRestore_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.OverTVolRestore.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('v');
                inWord = inWord.TrimEnd('V');
                try
                {
                    // "54.6" gives 546.001, which truncates to 546 = 0x0222 and is sent as bytes
                    // 0x22 and 0x02.
                    int value = (int)((float.Parse(inWord, NumberStyles.Float) + 0.0001f) * 10);
                    SendRs232Data(18, 12, (byte)value, (byte)(value >> 8)); //CD_PC_SetHTVP_T_Vol_In = 12
                }
                catch (FormatException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Whole number sent unscaled with code 13 in group 18.
        /// </summary>
        private async void BalanceCurrent_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.BalanceCurrent.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                // The milliamp suffix is trimmed one character at a time, the A before the m. The
                // number that remains is sent as a whole value with no scaling.
                inWord = inWord.TrimEnd('A');
                inWord = inWord.TrimEnd('a');
                inWord = inWord.TrimEnd('m');
                inWord = inWord.TrimEnd('M');
                try
                {
                    // "100mA" trims to "100m" and then "100", which is sent as bytes 100 and 0. A
                    // decimal such as "0.1A" fails the Int16 parse and shows the toast.
                    int value = Convert.ToInt16(inWord);
                    SendRs232Data(18, 13, (byte)value, (byte)(value >> 8));  //CD_PC_SetEquili_Cur = 13
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Same suffix trimming and unscaled integer as BalanceCurrent_TextChanged, with code 14 in
        /// group 18.
        /// </summary>
        private async void SndOverCurrentProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.SndOverCurrentProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('A');
                inWord = inWord.TrimEnd('a');
                inWord = inWord.TrimEnd('m');
                inWord = inWord.TrimEnd('M');
                try
                {
                    // "150A" becomes 150, sent as bytes 150 and 0, while "300" becomes 0x012C,
                    // sent as bytes 0x2C and 0x01.
                    int value = Convert.ToInt16(inWord);
                    SendRs232Data(18, 14, (byte)value, (byte)(value >> 8));  //CD_PC_SetOverCurrentProtection = 14,
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }

        /// <summary>
        /// Trims only a trailing A or a, then sends the integer unscaled with code 15 in group 18.
        /// </summary>
        private async void ShortProtect_TextChanged(object sender, EventArgs e)
        {
            if (NotBindingStat()) return;
            if (NotOwnerStat()) return;

            PromptResult input = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.Number,
                OkText = "OK",
                CancelText = "Cancel",
                Title = this.ShortProtect.Text
            });

            if (input.Ok && !string.IsNullOrWhiteSpace(input.Text))
            {
                String inWord = input.Text;
                inWord = inWord.TrimEnd('A');
                inWord = inWord.TrimEnd('a');
                try
                {
                    // "500" is 0x01F4, sent as bytes 0xF4 and 0x01. Overflowing or non-integer
                    // text shows the toast and sends nothing.
                    int value = Convert.ToInt16(inWord);
                    SendRs232Data(18, 15, (byte)value, (byte)(value >> 8));  //CD_PC_Setequip_short_time = 15
                }
                catch (Exception e1) when (e1 is FormatException || e1 is OverflowException)
                {
                    UserDialogs.Instance.Toast("FormatException Input");
                }
            }
        }
    }
}
