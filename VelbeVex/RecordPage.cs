/*
 * Builds the record list in code. Each row shows a record's DriveTime with its TotalDistance in
 * Km, and group headers show Day. A tap opens SegRecordPage modally for that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace VelbeVex
{
    /// <summary>
    /// The bound device's trip records, grouped by day; a pick opens the trip.
    /// App fetches them from the server on "GetRecords" and answers with "Records".
    /// </summary>
    public class RecordPage : ContentPage
    {
        readonly ListView records = new ListView { IsGroupingEnabled = true, GroupDisplayBinding = new Binding("Day"), StyleId = "Records" };

        public RecordPage()
        {
            Title = App.CN ? "行驶记录" : "Driving Record";
            records.ItemTemplate = new DataTemplate(() =>
            {
                var cell = new TextCell();
                cell.SetBinding(TextCell.TextProperty, "DriveTime");
                cell.SetBinding(TextCell.DetailProperty, new Binding("TotalDistance", stringFormat: "{0} Km"));
                return cell;
            });
            records.ItemTapped += async (s, e) => await Navigation.PushModalAsync(new SegRecordPage((RecordData)e.Item));
            var back = new Button { Text = App.CN ? "返回" : "Return" };
            back.Clicked += async (s, e) => await Navigation.PopModalAsync();
            Content = new StackLayout { Children = { records, back } };
            // Subscribed before the request below, so an answer sent at once still arrives; each
            // answer replaces the whole list.
            MessagingCenter.Subscribe<App, List<RecordData>>(this, "Records", (sender, list) => records.ItemsSource = Group(list));
            MessagingCenter.Send(this, "GetRecords", App.currentvcudeviceid);
        }

        /// <summary>
        /// Groups follow the order in which each DriveDay first appears, and records keep their
        /// order within a day: days A, B, A give group A with two records, then B.
        /// </summary>
        public static List<DayGroup> Group(List<RecordData> list)
        {
            return list.GroupBy(r => r.DriveDay).Select(g => new DayGroup(g.Key, g.ToList())).ToList();
        }
    }
}
