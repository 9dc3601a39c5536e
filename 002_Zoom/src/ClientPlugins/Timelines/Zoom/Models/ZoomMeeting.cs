/*
 * Holds one meeting in application-facing form, with PascalCase properties over private fields.
 * FromDto builds it from the snake_case ZoomMeetingDto, copying every field one-to-one except the
 * start time, which it shifts to local time.
 */
using System;

namespace ClientPlugins.Timelines.Zoom.Models
{
    public class ZoomMeeting
    {
        private string _uuid;
        private string _id;
        private string _topic;
        private DateTime _startTime;
        private int _durationInMinutes;
        private MeetingType _type;
        private string _agenda;
        private string _joinUrl;

        public string Uuid
        {
            get { return _uuid; }
            set { _uuid = value; }
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Topic
        {
            get { return _topic; }
            set { _topic = value; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public int DurationInMinutes
        {
            get { return _durationInMinutes; }
            set { _durationInMinutes = value; }
        }

        public MeetingType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Agenda
        {
            get { return _agenda; }
            set { _agenda = value; }
        }

        public string JoinUrl
        {
            get { return _joinUrl; }
            set { _joinUrl = value; }
        }

        /// <summary>
        /// A null dto throws NullReferenceException. DateTime.ToLocalTime treats a start time of
        /// Kind Utc or Unspecified as UTC and returns a Local one unchanged, so 14:00 UTC becomes
        /// 16:00 on a UTC+2 machine.
        /// </summary>
        public static ZoomMeeting FromDto(ZoomMeetingDto dto)
        {
            return new ZoomMeeting
            {
                Uuid = dto.uuid,
                Id = dto.id,
                Topic = dto.topic,
                StartTime = dto.start_time.ToLocalTime(),
                DurationInMinutes = dto.duration,
                Type = dto.type,
                Agenda = dto.agenda,
                JoinUrl = dto.join_url
            };
        }
    }
}
