/*
 * Plain data holders for driving history: RecordData sums up one trip and holds its list of Record
 * samples (speed, position, mileage, power use), and DayGroup is a list of trips labelled with a
 * day.
 */
using System.Collections.Generic;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class Record
    {
        public float Speed { get; set; }
        public double Lng { get; set; }
        public double Lat { get; set; }
        public float Mileage { get; set; }
        public int Consumepower { get; set; }
    }

    public class RecordData
    {
        public string DriveDay { get; set; }
        public string DriveTime { get; set; }
        public float DriveMaxSpeed { get; set; }
        public int TotalTimes { get; set; }
        public int TotalConsumePower { get; set; }
        public float TotalDistance { get; set; }
        public List<Record> Records{ get; set; }
    }

    public class DayGroup : List<RecordData>
    {
        public string Day { get; private set; }
        /// <summary>
        /// The List base constructor copies the trips into this group, and a null trips list makes
        /// it throw ArgumentNullException.
        /// </summary>
        public DayGroup(string day, List<RecordData> trips):base(trips)
        {
            Day = day;
        }
    }
}
