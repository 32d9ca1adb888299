namespace VelbeVex
{
    /// <summary>
    /// The controller picked on the adapter page, and for a VCU the state the server reports.
    /// </summary>
    public class ScanResult
    {
        public string Name;
        public string SerialNumber;
        public string ModelName;
        public bool IsVcu;
        public int timeout;
        public VcuState vcu;
    }

    public class VcuState
    {
        public int battsoc;
        public int restdistance;
        public bool speedlimit;
        public bool overspeedalarm;
        public bool wheelalarm;
        public int lockdelay;
        public int vibalarm;
        public int ratedvoltage;
        public int keydistance;
        public int alarmstat;
        public string ModelType;
        public int vcusoc;
        public int remoteon;
        public int anti_theft;
        public double lat;
        public double lng;
    }

    /// <summary>
    /// One chat message as App hands it to ChatPage: type 1 is a photo (frame 1 when whole),
    /// anything else text.
    /// </summary>
    public class TalkMsg
    {
        public int type;
        public int frame;
        public byte[] buf;
        public string remoteid;
    }
}
