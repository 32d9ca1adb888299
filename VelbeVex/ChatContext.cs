/*
 * Holds one chat message's data: text, sender name and avatar, alignment side, a flag, and a send
 * time that only the constructors can set.
 */
using System;
using Xamarin.Forms;

namespace VelbeVex
{
    public class ChatContext
    {
        private DateTime sendTime;


        public DateTime SendTime
        {
            get { return sendTime; }
            private set { sendTime = value; }
        }

        public ImageSource HeaderImage { get; set; }
        public string Text { get; set; }
        public string SenderName { get; set; }
        public bool IsFloatRight { get; set; }
        public bool TimeSent { get; set; }

        public ChatContext()
        {
            this.sendTime = DateTime.Now;
        }

        /// <summary>
        /// Uses the caller's time instead of now; HeaderImage and SenderName stay null and
        /// IsFloatRight false until set.
        /// </summary>
        public ChatContext(string Text, DateTime sendTime,bool TimeSent)
        {
            this.Text = Text;
            this.sendTime = sendTime;
            this.TimeSent = TimeSent;
        }

    }
}
