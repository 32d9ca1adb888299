/*
 * Shows the settings of a battery management system, which arrive as 16-byte frames that
 * ConnectPage publishes under "ReadParaMeter", in Chinese or English depending on App.CN. The
 * subscription handler checks each frame's header, length and checksum, then decodes it by its
 * command byte into the rcv_ fields. Those fields are the only state the handler shares with the
 * display side. A 500 ms timer started in the constructor reads them, rewrites the labels, and
 * colours three buttons from the App link and login flags, until the page has no Parent and the
 * timer unsubscribes the handler and stops. SendRs232Data builds 8-byte command frames and hands
 * them to "WriteParaMeter" subscribers.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace VelbeVex
{
    public partial class ProBmsPage : ContentPage
    {
        /// <summary>
        /// 20 bytes hold both serial parts: 8 from frame 0x13, 12 from 0x14.
        /// </summary>
        private byte[] bstr = new byte[20];
        /// <summary>
        /// One slot per cell connection, indexes 0..23, filled by frames 0x33 and 0x34.
        /// </summary>
        private float[] rcv_BMSR = new float[24];
        /// <summary>
        /// The timer shows this value until a 0x29 frame arrives. With rcv_Series still 0, the
        /// English ModelPower label reads "144V0s".
        /// </summary>
        private int rcv_RatedVoltage = 144;
        /// <summary>
        /// Replaced by bytes 11 and 12 of frame 0x29, each raw byte cast straight to one char, so
        /// 0x31 becomes '1'.
        /// </summary>
        private char rcv_kzqVersion0 = '1';
        private char rcv_kzqVersion1 = '0';
        /// <summary>
        /// Set from byte 13 of frame 0x29 (0..255). App.Softver1 is only updated when that frame
        /// arrives, never from this default.
        /// </summary>
        private int rcv_SoftVer = 1;
        /// <summary>
        /// m_ParaIndex2 and m_ParaIndex3 come from bytes 2 and 9 of frame 0x12. The two custom-code
        /// chars come from bytes 12 and 13 of frame 0x2f.
        /// </summary>
        private char m_ParaIndex2, m_ParaIndex3, rcv_CustomCode0, rcv_CustomCode1;
        /// <summary>
        /// These start at 0 until their frame is decoded. Most hold unsigned big-endian 16-bit
        /// words or single bytes as received. The exceptions are the signed-byte temperatures,
        /// rcv_NEEDBAL's little-endian 24-bit value, and the two max currents, which are divided by
        /// 10.
        /// </summary>
        private int rcv_ZeroBattCoeff, rcv_FullBattCoeff, rcv_Series, rcv_CurrGain2, rcv_SetSop, rcv_ENMaxLineCurr;
        private int rcv_OverChargeCurrent, rcv_OverDisChargeCurrent, rcv_OverChargeDelay, rcv_OverDisChargeDelay, rcv_BalanceCurrent;
        private int rcv_SndOverCurrentProtect, rcv_ShortProtect, rcv_SndOverCurrentDelay, rcv_ShortDelay, rcv_LowSocAlarm;
        private int rcv_ChargeTempProtect, rcv_ChargeTempRestore, rcv_DisChargeTempProtect, rcv_DisChargeTempRestore;
        private int rcv_BMSMosTempProtect, rcv_BMSMosTempRestore, rcv_ChargeLowTempProtect, rcv_ChargeLowTempRestore;
        private int rcv_DisChargeLowTempProtect, rcv_DisChargeLowTempRestore, rcv_ShutDownTime;
        private int rcv_CurrentRange, rcv_CurrGain, rcv_VolGain, rcv_VolOffset, rcv_CHGDSG, rcv_NEEDBAL;
        /// <summary>
        /// Floats hold scaled values. Cell-level and balance voltages are millivolts divided by
        /// 1000, the two pack voltages are tenths divided by 10, and rcv_SetFullCap is hundredths
        /// divided by 100.
        /// </summary>
        private float rcv_SetFullCap, rcv_OverSVolProtect, rcv_OverSVolRestore, rcv_LowSVolProtect, rcv_LowSVolRestore;
        private float rcv_DeltaSVolProtect, rcv_DeltaSVolRestore, rcv_OverTVolProtect, rcv_LowTVolProtect;
        private float rcv_OverSVolAlarm, rcv_LowSvolAlarm, rcv_ShutdownVoltage, rcv_BalanceStartVol;
        private float rcv_BalanceStartLimitVol, rcv_BalanceStartDeltaVol;
        /// <summary>
        /// No frame carries it, so it stays 0 (Save then always asks for the device password).
        /// </summary>
        private int rcv_GPara0;

        /// <summary>
        /// Steps run in order: create controls, set one-time captions, start the refresh timer,
        /// then subscribe. Data-driven labels are left entirely to the timer's ticks.
        /// </summary>
        public ProBmsPage()
        {
            // Creates the XAML controls. The named label and button fields used below are not set
            // before this call.
            InitializeComponent();
            // In Chinese mode only the date and time captions change here. ParaMode and RcvFrames
            // keep their XAML text until RcvFrames is replaced by the first frame that passes the
            // checksum.
            if (App.CN)
            {
                ModelDate.Text = "日期";
                ModelTime.Text = "时间";
            }
            else
            {
                ModelDate.Text = "Date";
                ModelTime.Text = "Time";
                ParaMode.Text = "Return Simple Mode";
                // Placeholder shown until the first valid frame rewrites this label with the
                // running count.
                RcvFrames.Text = "RcvFrames0";
            }
            // Every 500 ms the labels are rebuilt from the latest decoded values, so frame
            // handlers only store numbers and leave Text alone. A closed page (popped, so it has
            // no Parent) stops the timer and drops its frame subscription.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                // The same check stops a page that has not been attached anywhere by the first
                // tick, 500 ms after construction.
                if (Parent == null)
                {
                    // The sender type and message name must match the Subscribe call below, or the
                    // handler would stay registered to this page.
                    MessagingCenter.Unsubscribe<ConnectPage, byte[]>(this, "ReadParaMeter");
                    return false;
                }

                // Re-read on every tick, so a model name set elsewhere in the app appears here
                // within 500 ms.
                ModelType.Text = App.ModelName;
                // Button colour shows link state: orange for remote, light blue before a password
                // is accepted or when PassOk is 1 with BindingStat negative, light cyan when
                // connected, light green otherwise while logged in, light gray when not logged in.
                if (App.RcvRemoteCount > 0)				// 远程连接
                {
                    ResetName.BackgroundColor = Color.Orange;
                    SaveName.BackgroundColor = Color.Orange;
                    ParaMode.BackgroundColor = Color.Orange;
                }
                else if(App.CAT1_Loggined)
                {
                    // Example: PassOk 1 with BindingStat -1 gives light blue. PassOk 2 with
                    // BindingStat -1 skips this branch and falls through to the isConnected check.
                    if(App.PassOk == 0 || (App.BindingStat < 0 && App.PassOk == 1))
                    {
                        ResetName.BackgroundColor = Color.LightBlue;
                        SaveName.BackgroundColor = Color.LightBlue;
                        ParaMode.BackgroundColor = Color.LightBlue;
                    }
                    else if (App.isConnected)
                    {
                        // Light cyan needs login, a PassOk/BindingStat combination that passed the
                        // test above, and App.isConnected.
                        ResetName.BackgroundColor = Color.LightCyan;
                        SaveName.BackgroundColor = Color.LightCyan;
                        ParaMode.BackgroundColor = Color.LightCyan;
                    }
                    else
                    {
                        ResetName.BackgroundColor = Color.LightGreen;
                        SaveName.BackgroundColor = Color.LightGreen;
                        ParaMode.BackgroundColor = Color.LightGreen;
                    }
                }
                else
                {
                    // With no remote count and no login, the buttons are gray whatever PassOk
                    // says.
                    ResetName.BackgroundColor = Color.LightGray;
                    SaveName.BackgroundColor = Color.LightGray;
                    ParaMode.BackgroundColor = Color.LightGray;
                }
                // Both language branches write the same controls from the same fields; only
                // captions and unit words differ, so a new field needs a line in each.
                if (App.CN)
                {
                    ModelName.Text = "电池管理系统BMS";
                    ModelPowerName.Text = "电压/串数";
                    // Example: rated voltage 144 and 40 series gives "144V40串". ModelCurr joins
                    // the two max currents the same way, for example "100A/150A".
                    ModelPower.Text = rcv_RatedVoltage.ToString() + "V" + rcv_Series.ToString() + "串";
                    ModelCurr.Text = rcv_OverChargeCurrent.ToString() + "A/" + rcv_OverDisChargeCurrent.ToString() + "A";
                    ModelCurrName.Text = "充电电流/放电电流";

                    // Gains and the voltage zero are shown as raw integers, with no scaling. They
                    // come from frame 0x2e, except the large-current gain, which comes from frame
                    // 0x12.
                    VolGain.Text = $"电压增益:{rcv_VolGain}";
                    CurrCoeff.Text = $"电流增益:{rcv_CurrGain}";
                    CurrCoeff2.Text = $"大电流增益:{rcv_CurrGain2}";
                    VolZero.Text = $"电压零点:{rcv_VolOffset}";
                    // Balance voltages are floats formatted with the default float format, so a
                    // whole 4 shows as "4V" with no decimals.
                    BalanceStartVol.Text = $"均衡启动电压:{rcv_BalanceStartVol}V";
                    BalanceLimitVol.Text = $"均衡极限电压:{rcv_BalanceStartLimitVol}V";
                    BalanceDeltaVol.Text = $"均衡启动压差:{rcv_BalanceStartDeltaVol}V";
                    // Balance current is the raw 16-bit word from frame 0x2b, labelled mA with no
                    // scaling.
                    BalanceCurrent.Text = $"均衡电流:{rcv_BalanceCurrent}mA";

                    OverSVolAlarm.Text = $"单体过压告警:{rcv_OverSVolAlarm}V";
                    LowSVolAlarm.Text = $"单体欠压告警:{rcv_LowSvolAlarm}V";
                    OverSVolProtect.Text = $"单体过压保护:{rcv_OverSVolProtect}V";
                    OverSVolRestore.Text = $"单体过压恢复:{rcv_OverSVolRestore}V";
                    LowSVolProtect.Text = $"单体欠压保护:{rcv_LowSVolProtect}V";
                    LowSVolRestore.Text = $"单体欠压恢复:{rcv_LowSVolRestore}V";
                    DeltaSVolProtect.Text = $"单体压差保护:{rcv_DeltaSVolProtect}V";
                    DeltaSVolRestore.Text = $"单体压差恢复:{rcv_DeltaSVolRestore}V";
                    OverTVolProtect.Text = $"总过压保护:{rcv_OverTVolProtect}V";
                    // This label widget shows the pack low-voltage protect value, not a restore
                    // value.
                    OverTVolRestore.Text = $"总欠压保护:{rcv_LowTVolProtect}V";
                    // Temperature fields are signed, so a received 0xEC shows as -20°C in these
                    // labels.
                    ChargeTempProtect.Text = $"充电温度保护:{rcv_ChargeTempProtect}°C";
                    ChargeTempRestore.Text = $"充电温度恢复:{rcv_ChargeTempRestore}°C";
                    DisChargeTempProtect.Text = $"放电温度保护:{rcv_DisChargeTempProtect}°C";
                    DisChargeTempRestore.Text = $"放电温度恢复:{rcv_DisChargeTempRestore}°C";
                    BMSMosTempProtect.Text = $"MOS温度保护:{rcv_BMSMosTempProtect}°C";
                    BMSMosTempRestore.Text = $"MOS温度恢复:{rcv_BMSMosTempRestore}°C";
                    ChargeLowTempProtect.Text = $"充电低温保护:{rcv_ChargeLowTempProtect}°C";
                    ChargeLowTempRestore.Text = $"充电低温恢复:{rcv_ChargeLowTempRestore}°C";
                    DisChargeLowTempProtect.Text = $"放电低温保护:{rcv_DisChargeLowTempProtect}°C";
                    DisChargeLowTempRestore.Text = $"放电低温恢复:{rcv_DisChargeLowTempRestore}°C";
                    // The second-overcurrent value and both delays are shown exactly as received.
                    // Short-circuit current is a raw word labelled in amps, not tenths like the
                    // max currents.
                    SndOverCurrentProtect.Text = $"二次过流保护:{rcv_SndOverCurrentProtect}mA";
                    ShortProtect.Text = $"短路保护电流:{rcv_ShortProtect}A";
                    SndOverCurrentDelay.Text = $"二次过流延时:{rcv_SndOverCurrentDelay}ms";
                    ShortDelay.Text = $"短路延时:{rcv_ShortDelay}us";
                    // Low SOC alarm is a single byte from frame 0x2c, so its range is 0..255 even
                    // though the label is a percent.
                    LowSocAlarm.Text = $"低电量告警:{rcv_LowSocAlarm}%";
                    RatedVoltage2.Text = $"额定电压:{rcv_RatedVoltage}V";
                    Series.Text = $"电池串数:{rcv_Series}";
                    // Label n shows rcv_BMSR[n-1]: labels 1-12 come from frame 0x33 and labels
                    // 13-24 from frame 0x34. Each value is a byte divided by 10, so 25 shows as
                    // 2.5mΩ and the largest possible value is 25.5mΩ.
                    BMSR1.Text = $"内阻1:  {rcv_BMSR[0]}mΩ";
                    BMSR2.Text = $"内阻2:  {rcv_BMSR[1]}mΩ";
                    BMSR3.Text = $"内阻3:  {rcv_BMSR[2]}mΩ";
                    BMSR4.Text = $"内阻4:  {rcv_BMSR[3]}mΩ";
                    BMSR5.Text = $"内阻5:  {rcv_BMSR[4]}mΩ";
                    BMSR6.Text = $"内阻6:  {rcv_BMSR[5]}mΩ";
                    BMSR7.Text = $"内阻7:  {rcv_BMSR[6]}mΩ";
                    BMSR8.Text = $"内阻8:  {rcv_BMSR[7]}mΩ";
                    BMSR9.Text = $"内阻9:  {rcv_BMSR[8]}mΩ";
                    BMSR10.Text = $"内阻10: {rcv_BMSR[9]}mΩ";
                    BMSR11.Text = $"内阻11: {rcv_BMSR[10]}mΩ";
                    BMSR12.Text = $"内阻12: {rcv_BMSR[11]}mΩ";
                    BMSR13.Text = $"内阻13: {rcv_BMSR[12]}mΩ";
                    BMSR14.Text = $"内阻14: {rcv_BMSR[13]}mΩ";
                    BMSR15.Text = $"内阻15: {rcv_BMSR[14]}mΩ";
                    BMSR16.Text = $"内阻16: {rcv_BMSR[15]}mΩ";
                    BMSR17.Text = $"内阻17: {rcv_BMSR[16]}mΩ";
                    BMSR18.Text = $"内阻18: {rcv_BMSR[17]}mΩ";
                    BMSR19.Text = $"内阻19: {rcv_BMSR[18]}mΩ";
                    BMSR20.Text = $"内阻20: {rcv_BMSR[19]}mΩ";
                    BMSR21.Text = $"内阻21: {rcv_BMSR[20]}mΩ";
                    BMSR22.Text = $"内阻22: {rcv_BMSR[21]}mΩ";
                    BMSR23.Text = $"内阻23: {rcv_BMSR[22]}mΩ";
                    BMSR24.Text = $"内阻24: {rcv_BMSR[23]}mΩ";
                }
                else
                {
                    ModelName.Text = "Battery Manage System";

                    ModelPowerName.Text = "Voltage/Series";
                    ModelPower.Text = rcv_RatedVoltage.ToString() + "V" + rcv_Series.ToString()+"s";
                    ModelCurr.Text = rcv_OverChargeCurrent.ToString() + "A/" + rcv_OverDisChargeCurrent.ToString() + "A";
                    ModelCurrName.Text = "Charge/Discharge";

                    VolGain.Text = $"VolGain:{rcv_VolGain}";
                    CurrCoeff.Text = $"CurrGain:{rcv_CurrGain}";
                    CurrCoeff2.Text = $"LargeCurrGain:{rcv_CurrGain2}";
                    VolZero.Text = $"VoltageZero:{rcv_VolOffset}";
                    BalanceStartVol.Text = $"BalanceStartVol:{rcv_BalanceStartVol}V";
                    BalanceLimitVol.Text = $"BalanceLimstVol:{rcv_BalanceStartLimitVol}V";
                    BalanceDeltaVol.Text = $"BalanceDeltaVol:{rcv_BalanceStartDeltaVol}V";
                    BalanceCurrent.Text = $"BalanceCurrent:{rcv_BalanceCurrent}mA";

                    OverSVolAlarm.Text = $"UnitVolAlarm:{rcv_OverSVolAlarm}V";
                    LowSVolAlarm.Text = $"UnitVolLowAlarm:{rcv_LowSvolAlarm}V";
                    OverSVolProtect.Text = $"UnitOverVolProtect:{rcv_OverSVolProtect}V";
                    OverSVolRestore.Text = $"UnitOverVolRestore:{rcv_OverSVolRestore}V";
                    LowSVolProtect.Text = $"UnitLowVolProtect:{rcv_LowSVolProtect}V";
                    LowSVolRestore.Text = $"UnitLowVolRestore:{rcv_LowSVolRestore}V";
                    DeltaSVolProtect.Text = $"UnitDeltaVolProtect:{rcv_DeltaSVolProtect}V";
                    DeltaSVolRestore.Text = $"UnitDeltaVolRestore:{rcv_DeltaSVolRestore}V";
                    OverTVolProtect.Text = $"TotalOverVolProtect:{rcv_OverTVolProtect}V";
                    // Same as the Chinese branch: this label shows the pack low-voltage protect
                    // value.
                    OverTVolRestore.Text = $"TotalLowVolProtect:{rcv_LowTVolProtect}V";
                    ChargeTempProtect.Text = $"ChargeTempProtect:{rcv_ChargeTempProtect}°C";
                    ChargeTempRestore.Text = $"ChargeTempRestore:{rcv_ChargeTempRestore}°C";
                    DisChargeTempProtect.Text = $"DischargeTempProtect:{rcv_DisChargeTempProtect}°C";
                    DisChargeTempRestore.Text = $"DischargeTempRestore:{rcv_DisChargeTempRestore}°C";
                    BMSMosTempProtect.Text = $"MOSTempProtect:{rcv_BMSMosTempProtect}°C";
                    BMSMosTempRestore.Text = $"MOSTempRestore:{rcv_BMSMosTempRestore}°C";
                    ChargeLowTempProtect.Text = $"ChargeLowTempProtect:{rcv_ChargeLowTempProtect}°C";
                    ChargeLowTempRestore.Text = $"ChargeLowTempRestore:{rcv_ChargeLowTempRestore}°C";
                    DisChargeLowTempProtect.Text = $"DischagrLowTempProtect:{rcv_DisChargeLowTempProtect}°C";
                    DisChargeLowTempRestore.Text = $"DischagrLowTempRestore:{rcv_DisChargeLowTempRestore}°C";
                    // Same units as the Chinese branch: raw values labelled mA, A, ms and us.
                    SndOverCurrentProtect.Text = $"SndOverCurrProtect:{rcv_SndOverCurrentProtect}mA";
                    ShortProtect.Text = $"ShortProtect:{rcv_ShortProtect}A";
                    SndOverCurrentDelay.Text = $"SndOverCurrDelay:{rcv_SndOverCurrentDelay}ms";
                    ShortDelay.Text = $"ShortDelay:{rcv_ShortDelay}us";
                    LowSocAlarm.Text = $"LowSOCAlarm:{rcv_LowSocAlarm}%";
                    RatedVoltage2.Text = $"RatedVoltage:{rcv_RatedVoltage}V";
                    Series.Text = $"Battery Series:{rcv_Series}";
                    // Same index shift as the Chinese labels: ResN reads rcv_BMSR[N-1].
                    BMSR1.Text = $"Res1:  {rcv_BMSR[0]}mΩ";
                    BMSR2.Text = $"Res2:  {rcv_BMSR[1]}mΩ";
                    BMSR3.Text = $"Res3:  {rcv_BMSR[2]}mΩ";
                    BMSR4.Text = $"Res4:  {rcv_BMSR[3]}mΩ";
                    BMSR5.Text = $"Res5:  {rcv_BMSR[4]}mΩ";
                    BMSR6.Text = $"Res6:  {rcv_BMSR[5]}mΩ";
                    BMSR7.Text = $"Res7:  {rcv_BMSR[6]}mΩ";
                    BMSR8.Text = $"Res8:  {rcv_BMSR[7]}mΩ";
                    BMSR9.Text = $"Res9:  {rcv_BMSR[8]}mΩ";
                    BMSR10.Text = $"Res10: {rcv_BMSR[9]}mΩ";
                    BMSR11.Text = $"Res11: {rcv_BMSR[10]}mΩ";
                    BMSR12.Text = $"Res12: {rcv_BMSR[11]}mΩ";
                    BMSR13.Text = $"Res13: {rcv_BMSR[12]}mΩ";
                    BMSR14.Text = $"Res14: {rcv_BMSR[13]}mΩ";
                    BMSR15.Text = $"Res15: {rcv_BMSR[14]}mΩ";
                    BMSR16.Text = $"Res16: {rcv_BMSR[15]}mΩ";
                    BMSR17.Text = $"Res17: {rcv_BMSR[16]}mΩ";
                    BMSR18.Text = $"Res18: {rcv_BMSR[17]}mΩ";
                    BMSR19.Text = $"Res19: {rcv_BMSR[18]}mΩ";
                    BMSR20.Text = $"Res20: {rcv_BMSR[19]}mΩ";
                    BMSR21.Text = $"Res21: {rcv_BMSR[20]}mΩ";
                    BMSR22.Text = $"Res22: {rcv_BMSR[21]}mΩ";
                    BMSR23.Text = $"Res23: {rcv_BMSR[22]}mΩ";
                    BMSR24.Text = $"Res24: {rcv_BMSR[23]}mΩ";
                }
                // This second pair of language blocks covers the headers of collapsible sections
                // and the values inside them.
                if(App.CN)
                {
                    RowText0.Text = "型号";
                    // The header prefix tracks visibility: "-" while the section is shown, "+"
                    // while it is hidden. Changing IsVisible elsewhere updates the sign on the
                    // next tick, not at once.
                    if (DateTimeGrid.IsVisible)
                        RowDateTime.Text = "- 日期时间";
                    else
                        RowDateTime.Text = "+ 日期时间";
                    ModelTypeName.Text = "型号";
                    ModelFactoryName.Text = "示例公司";
                    ModelPowerName.Text = "电压/功率";

                    if (Girdbms11.IsVisible)
                        RowText11.Text = "- 标定";
                    else
                        RowText11.Text = "+ 标定";
                    // String concatenation calls ToString on the int, so a zero byte reads
                    // "电流0偏置:0".
                    ZeroBattCoeff2.Text = "电流0偏置:" + rcv_ZeroBattCoeff;
                    FullBattCoeff2.Text = "C电压偏置:" + rcv_FullBattCoeff;
                    // These show the same two currents as ModelCurr, and the delay bytes from
                    // frame 0x2b are labelled in seconds.
                    MaxDSGCurr.Text = $"最大放电电流{rcv_OverDisChargeCurrent}A";
                    MaxDSGCurrTime.Text = $"放电电流保护延时{rcv_OverDisChargeDelay}s";
                    MaxCHGCurr.Text = $"最大充电电流{rcv_OverChargeCurrent}A";
                    MaxCHGCurrTime.Text = $"充电电流保护延时{rcv_OverChargeDelay}s";
                    // Capacity keeps its fraction: a raw 10050 hundredths shows as 100.5 before
                    // "AH".
                    BattRatedCap.Text = $"电池容量：{rcv_SetFullCap}AH";
                    // Idle time is the raw word from bytes 12-13 of frame 0x2d, labelled in
                    // seconds.
                    AutoDownTime.Text = $"自动待机时间：{rcv_ShutDownTime}s";

                    if (BMSProtect.IsVisible)
                        RowText7.Text = "- 保护";
                    else
                        RowText7.Text = "+ 保护";

                    if (BMSRPara.IsVisible)
                        RowTextBMSR.Text = "- 连接内阻";
                    else
                        RowTextBMSR.Text = "+ 连接内阻";
                    // The English branch shows this same field under a different caption.
                    ShutDownVol.Text = $"自动关机电压：{rcv_ShutdownVoltage}V";
                    // Raw word from bytes 4-5 of frame 0x2e.
                    CurrentRange.Text = $"大电流系数:{rcv_CurrentRange}";
                }
                else
                {
                    RowText0.Text = "ModelType";
                    if (DateTimeGrid.IsVisible)
                        RowDateTime.Text = "- DateTime";
                    else
                        RowDateTime.Text = "+ DateTime";
                    ModelTypeName.Text = "ModelType";
                    ModelFactoryName.Text = "ExampleCo";
                    ModelPowerName.Text = "Voltage/Power";

                    if (Girdbms11.IsVisible)
                        RowText11.Text = "- FixedParas";
                    else
                        RowText11.Text = "+ FixedParas";
                    ZeroBattCoeff2.Text = "Curr0 Offset:" + rcv_ZeroBattCoeff;
                    FullBattCoeff2.Text = "C Vol Offset:" + rcv_FullBattCoeff;
                    MaxDSGCurr.Text = $"MaxDischargeCurrent{rcv_OverDisChargeCurrent}A";
                    MaxDSGCurrTime.Text = $"DischargeProtectDelay{rcv_OverDisChargeDelay}s";
                    MaxCHGCurr.Text = $"MaxChargeCurrent{rcv_OverChargeCurrent}A";
                    MaxCHGCurrTime.Text = $"ChargeProtectDelay{rcv_OverChargeDelay}s";
                    BattRatedCap.Text = $"Batt RatedCapacity:{rcv_SetFullCap}AH";
                    AutoDownTime.Text = $"IdleTime：{rcv_ShutDownTime}s";

                    if (BMSProtect.IsVisible)
                        RowText7.Text = "- Protect";
                    else
                        RowText7.Text = "+ Protect";

                    if (BMSRPara.IsVisible)
                        RowTextBMSR.Text = "- Connect Res";
                    else
                        RowTextBMSR.Text = "+ Connect Res";
                    ShutDownVol.Text = $"ECOAccCoeff：{rcv_ShutdownVoltage}V";
                    CurrentRange.Text = $"CurrentRange:{rcv_CurrentRange}";
                    // Button captions are set only in English mode. In Chinese mode ResetName and
                    // SaveName keep their XAML text.
                    ResetName.Text = "Restore";
                    // Bits 12-13 of rcv_GPara0 select the save button text; only the value 2 shows
                    // "Save".
                    if (((rcv_GPara0 >> 12) & 0x03) == 0x02)    // advance
                        SaveName.Text = "Save";
                    else
                        SaveName.Text = "PWP";
                }


                // ModelPowerName was set to "Voltage/Power" just above; this block sets it back so
                // "Voltage/Series" is what the user sees. Keep it after that block.
                if (App.CN)
                {
                    ModelName.Text = "电池管理系统BMS";
                    ModelPowerName.Text = "电压/串数";
                    ModelPower.Text = rcv_RatedVoltage.ToString() + "V" + rcv_Series.ToString() + "串";
                    ModelCurr.Text = rcv_OverChargeCurrent.ToString() + "A/" + rcv_OverDisChargeCurrent.ToString() + "A";
                    ModelCurrName.Text = "充电电流/放电电流";
                }
                else
                {
                    ModelName.Text = "Battery Manage System";
                    ModelPowerName.Text = "Voltage/Series";
                    ModelPower.Text = rcv_RatedVoltage.ToString() + "V" + rcv_Series.ToString() + "s";
                    ModelCurr.Text = rcv_OverChargeCurrent.ToString() + "A/" + rcv_OverDisChargeCurrent.ToString() + "A";
                    ModelCurrName.Text = "Charge/Discharge";
                }
                // Returning true makes Device.StartTimer call this again after another 500 ms.
                return true;
            });

            // The counter lives in the constructor's scope and is captured by the handler. It
            // therefore counts per page instance and starts again at 0 for a new page.
            int rcvframe = 0;
            // Runs once per published array. It stores decoded numbers only, except for the
            // frame-counter label, which it updates directly.
            MessagingCenter.Subscribe<ConnectPage, byte[]>(this, "ReadParaMeter", (sender, arg) => {
                // Frames are exactly 16 bytes starting 0xaa; any frame whose second byte has top
                // bits 10 (0x80-0xBF) is not handled here. Other lengths or headers are dropped
                // silently without counting.
                if (arg[0] == 0xaa && arg.Length == 16 && (arg[1] & 0xc0) != 0x80)
                {
                    // Checksum is the plain int sum of bytes 0..13, compared with bytes 14-15 read
                    // big-endian. Fourteen bytes sum to at most 3570, so an int cannot overflow
                    // and the 16-bit field can hold any valid sum.
                    int sum = 0;
                    for (int i = 0; i < 14; i++)
                        sum += arg[i];
                    // Example: bytes 0..13 summing to 1000 (0x03E8) need arg[14]=0x03 and
                    // arg[15]=0xE8. Any mismatch drops the frame without touching the fields or
                    // the counter.
                    if (arg[14] * 256 + arg[15] == sum)
                    {
                        // Counts only frames that pass the checksum, including command bytes the
                        // switch below ignores.
                        rcvframe++;
                        // In the custom format string the trailing 0 is a digit placeholder, so a
                        // count of 5 with the Chinese format gives "接收帧5".
                        if (App.CN)
                            RcvFrames.Text = rcvframe.ToString("接收帧0");
                        else
                            RcvFrames.Text = rcvframe.ToString("RcvFrames0");
                        // Each case fills only its own fields; values from other frames stay as
                        // last received. Until a frame arrives, the display shows field defaults.
                        switch (arg[1])
                        {
                            // Frame 0x12 carries the calibration offsets, capacity, series count
                            // and two further words.
                            case 0x12:        //  标定参数1 8B
                                // Calibration frame 0x12 is ignored unless App.bms is set; the
                                // other frames are decoded regardless.
                                if (App.bms == false)
                                    break;
                                // Raw bytes cast to char, one byte per field.
                                m_ParaIndex2 = (char)arg[2];
                                m_ParaIndex3 = (char)arg[9];
                                rcv_ZeroBattCoeff = arg[3];
                                // Multi-byte values in these frames are big-endian: high byte
                                // first, so bytes 0x01,0x2C give 300.
                                rcv_FullBattCoeff = arg[4] * 256 + arg[5];
                                // Capacity arrives in hundredths: 0x27,0x10 is 10000, shown as 100
                                // AH.
                                rcv_SetFullCap = (float)(arg[6] * 256 + arg[7]) / 100;
                                // Series count is one byte, so 0..255. It feeds both the
                                // ModelPower text and the Series label.
                                rcv_Series = arg[8];
                                // Words from bytes 10-11 and 12-13, kept raw.
                                rcv_CurrGain2 = arg[10] * 256 + arg[11];
                                rcv_SetSop = arg[12] * 256 + arg[13];
                                break;

                            case 0x13:        // 序列号1 
                                // Serial bytes 2..9 land in bstr[0..7]. Only printable ASCII
                                // 33..126 is kept; anything else, space included, becomes a space.
                                for (int i = 2; i < 10; i++)
                                {
                                    if (arg[i] > 32 && arg[i] <= 126)
                                        bstr[i - 2] = arg[i];
                                    else
                                        bstr[i - 2] = 32;
                                }
                                break;

                            case 0x14:        // 序列号2 
                                // Second serial part fills bstr[8..19], so 0x13 and 0x14 together
                                // fill all 20 bytes of bstr. Either frame may arrive first.
                                for (int i = 2; i < 14; i++)
                                {
                                    if (arg[i] > 32 && arg[i] <= 126)
                                        bstr[i + 6] = arg[i];
                                    else
                                        bstr[i + 6] = 32;
                                }
                                break;

                            case 0x15:        // 标定参数2
                                // This is the only frame that sets rcv_ENMaxLineCurr: a raw
                                // big-endian word from bytes 2-3. The rest of the frame is not
                                // read.
                                rcv_ENMaxLineCurr = arg[2] * 256 + arg[3];
                                break;

                            case 0x29:        // 型号
                                // Sent in tenths of a volt and truncated by integer division:
                                // 0x05,0xA0 is 1440, shown as 144 V.
                                rcv_RatedVoltage = (arg[9] * 256 + arg[10]) / 10;
                                // Bytes 2..8 of this frame are skipped. The two version bytes
                                // become chars, one byte each.
                                rcv_kzqVersion0 = (char)arg[11];
                                rcv_kzqVersion1 = (char)arg[12];
                                rcv_SoftVer = arg[13];
                                // The software version is also published through App.Softver1 for
                                // use outside this page.
                                App.Softver1 = rcv_SoftVer;
                                break;

                            case 0x2a:        // 保护参数1
                                // Cell voltages are in millivolts: 0x0E,0x74 is 3700, shown as 3.7
                                // V.
                                rcv_OverSVolProtect = (float)(arg[2] * 256 + arg[3]) / 1000;
                                // Bytes 2..13 hold six words in order: overvoltage protect and
                                // restore, undervoltage protect and restore, then delta protect
                                // and restore.
                                rcv_OverSVolRestore = (float)(arg[4] * 256 + arg[5]) / 1000;
                                rcv_LowSVolProtect = (float)(arg[6] * 256 + arg[7]) / 1000;
                                rcv_LowSVolRestore = (float)(arg[8] * 256 + arg[9]) / 1000;
                                rcv_DeltaSVolProtect = (float)(arg[10] * 256 + arg[11]) / 1000;
                                rcv_DeltaSVolRestore = (float)(arg[12] * 256 + arg[13]) / 1000;
                                break;

                            case 0x2b:        // 保护参数2
                                // Pack voltages are in tenths: 0x05,0xDC is 1500, shown as 150 V.
                                rcv_OverTVolProtect = (float)(arg[2] * 256 + arg[3]) / 10;
                                rcv_LowTVolProtect = (float)(arg[4] * 256 + arg[5]) / 10;
                                // Currents use tenths of an amp; integer division drops the
                                // fraction, so 1005 shows as 100 A.
                                rcv_OverChargeCurrent = (arg[6] * 256 + arg[7]) / 10;
                                rcv_OverDisChargeCurrent = (arg[8] * 256 + arg[9]) / 10;
                                // Delays are single bytes (0..255), shown by the timer in seconds.
                                rcv_OverChargeDelay = arg[10];
                                rcv_OverDisChargeDelay = arg[11];
                                // Raw word, shown by the timer as mA.
                                rcv_BalanceCurrent = arg[12] * 256 + arg[13];
                                break;

                            case 0x2c:        // 保护参数3
                                // Frame 0x2c values in bytes 2..7 are stored raw; the timer only
                                // adds the units.
                                rcv_SndOverCurrentProtect = arg[2] * 256 + arg[3];
                                rcv_ShortProtect = arg[4] * 256 + arg[5];
                                rcv_SndOverCurrentDelay = arg[6];
                                rcv_ShortDelay = arg[7];
                                // The alarm cell voltages use the same millivolt scaling as frame
                                // 0x2a, so 3650 gives 3.65.
                                rcv_OverSVolAlarm = (float)(arg[8] * 256 + arg[9]) / 1000;
                                rcv_LowSvolAlarm = (float)(arg[10] * 256 + arg[11]) / 1000;
                                // Byte 13 of this frame is not read.
                                rcv_LowSocAlarm = arg[12];
                                break;

                            case 0x2d:        //保护参数4
                                // Temperatures are one signed byte each, so 0xF6 reads as -10 °C,
                                // not 246.
                                rcv_ChargeTempProtect = (sbyte)arg[2];
                                rcv_ChargeTempRestore = (sbyte)arg[3];
                                rcv_DisChargeTempProtect = (sbyte)arg[4];
                                rcv_DisChargeTempRestore = (sbyte)arg[5];
                                rcv_BMSMosTempProtect = (sbyte)arg[6];
                                rcv_BMSMosTempRestore = (sbyte)arg[7];
                                rcv_ChargeLowTempProtect = (sbyte)arg[8];
                                rcv_ChargeLowTempRestore = (sbyte)arg[9];
                                rcv_DisChargeLowTempProtect = (sbyte)arg[10];
                                rcv_DisChargeLowTempRestore = (sbyte)arg[11];
                                // An unsigned word, unlike the signed temperature bytes before it:
                                // 0x01,0x2C gives 300 seconds.
                                rcv_ShutDownTime = arg[12] * 256 + arg[13];
                                break;

                            case 0x2e: // 保护参数5
                                // Millivolts like the cell voltages: 3000 gives 3 V.
                                rcv_ShutdownVoltage = (float)(arg[2] * 256 + arg[3]) / 1000;
                                rcv_CurrentRange = arg[4] * 256 + arg[5];
                                rcv_CurrGain = arg[6] * 256 + arg[7];
                                rcv_VolGain = arg[8] * 256 + arg[9];
                                rcv_VolOffset = arg[10] * 256 + arg[11];
                                rcv_BalanceStartVol = (float)(arg[12] * 256 + arg[13]) / 1000;
                                break;

                            case 0x2f: // 保护参数6
                                // The limit and delta voltages are millivolts, like
                                // rcv_BalanceStartVol from frame 0x2e.
                                rcv_BalanceStartLimitVol = (float)(arg[2] * 256 + arg[3]) / 1000;
                                rcv_BalanceStartDeltaVol = (float)(arg[4] * 256 + arg[5]) / 1000;
                                // Bytes 6 and 11 are skipped; byte 7 is stored as-is.
                                rcv_CHGDSG = arg[7];
                                // This 24-bit value is little-endian, unlike the other fields:
                                // bytes 0x01,0x02,0x03 give 0x030201 = 197121.
                                rcv_NEEDBAL = arg[8] + arg[9] * 256 + arg[10] * 65536;
                                // Bytes 12 and 13 become chars, one byte each.
                                rcv_CustomCode0 = (char)arg[12];
                                rcv_CustomCode1 = (char)arg[13];
                                break;

                            case 0x33:        // 连接内阻
                                // Bytes 2..13 map to rcv_BMSR[0..11]. Frame 0x34 below fills
                                // [12..23] the same way, so all 24 values need both frames, in
                                // either order.
                                for (int i = 0; i < 12; i++)
                                    rcv_BMSR[i] = (float)arg[i + 2] / 10;
                                break;
                            case 0x34:        // 连接内阻
                                for (int i = 0; i < 12; i++)
                                    rcv_BMSR[12 + i] = (float)arg[i + 2] / 10;
                                break;
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Pops the top modal page; the timer's Parent check then ends the updates and the frame
        /// subscription.
        /// </summary>
        async void ButtonMode_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        /// <summary>
        /// Sends an 8-byte command: 0xaa, mcmd, ~mcmd, scmd, two values, an 8-bit sum of bytes
        /// 0..5, and its complement.
        /// </summary>
        private void SendRs232Data(byte mcmd, byte scmd, byte va1, byte va2)
        {
            byte[] databuf = new byte[8];

            databuf[0] = 0xaa;
            // mcmd plus ~mcmd is always 0xFF, so bytes 0..2 add to 0x1A9 and the checksum depends
            // only on scmd, va1 and va2. With all three zero, byte 6 is 0xA9 and byte 7 is 0x56.
            databuf[1] = mcmd;
            // The inverted command byte lets the receiver check the command byte alone.
            databuf[2] = (byte)(~databuf[1]);
            databuf[3] = scmd;
            databuf[4] = va1;
            databuf[5] = va2;
            // Sum wraps to 8 bits: bytes adding to 0x1F4 store 0xF4, and byte 7 becomes 0x0B.
            databuf[6] = (byte)(databuf[0] + databuf[1] + databuf[2] + databuf[3] + databuf[4] + databuf[5]);
            // Bytes 6 and 7 therefore always add up to 0xFF.
            databuf[7] = (byte)(~databuf[6]);
            // The message goes to subscribers of "WriteParaMeter"; this page does not write to the
            // device itself.
            MessagingCenter.Send<ProBmsPage, byte[]>(this, "WriteParaMeter", databuf);
        }

        private void RowText1_Clicked_1(object sender, EventArgs e)
        {
            // Only flips visibility; the "+" or "-" on RowDateTime follows at the next timer tick.
            DateTimeGrid.IsVisible = !DateTimeGrid.IsVisible;
        }
    }
}
