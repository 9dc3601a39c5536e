/*
 * Carries one meeting record as received, with snake_case properties such as uuid, start_time and
 * join_url over private fields and no logic of its own. ZoomMeeting.FromDto converts it into the
 * PascalCase model, and that step alone changes a value by turning start_time into local time.
 */
using System;

namespace ClientPlugins.Timelines.Zoom.Models
{
    public class ZoomMeetingDto
    {
        private string _uuid;
        private string _id;
        private string _topic;
        /// <summary>
        /// Stored as given, so it keeps whatever DateTime Kind the setter's caller supplied.
        /// </summary>
        private DateTime _start_time;
        private int _duration;
        private MeetingType _type;
        private string _agenda;
        private string _join_url;

        public string uuid
        {
            get { return _uuid; }
            set { _uuid = value; }
        }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string topic
        {
            get { return _topic; }
            set { _topic = value; }
        }

        public DateTime start_time
        {
            get { return _start_time; }
            set { _start_time = value; }
        }

        public int duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public MeetingType type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string agenda
        {
            get { return _agenda; }
            set { _agenda = value; }
        }

        public string join_url
        {
            get { return _join_url; }
            set { _join_url = value; }
        }
    }
}
