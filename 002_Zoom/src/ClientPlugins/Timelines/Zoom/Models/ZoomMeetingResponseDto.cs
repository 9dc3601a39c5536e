/*
 * Holds one page of a meeting listing: the page count, number and size, a next_page_token string
 * for the following page, and that page's meetings as ZoomMeetingDto records.
 */
namespace ClientPlugins.Timelines.Zoom.Models
{
    public class ZoomMeetingResponseDto
    {
        private int _page_count;
        private int _page_number;
        private int _page_size;
        private string _next_page_token;

        /// <summary>
        /// Nothing here defaults this to an empty array, so it stays null unless set.
        /// </summary>
        private ZoomMeetingDto[] _meetings;

        public int page_count
        {
            get { return _page_count; }
            set { _page_count = value; }
        }

        public int page_number
        {
            get { return _page_number; }
            set { _page_number = value; }
        }

        public int page_size
        {
            get { return _page_size; }
            set { _page_size = value; }
        }

        public string next_page_token
        {
            get { return _next_page_token; }
            set { _next_page_token = value; }
        }

        public ZoomMeetingDto[] meetings
        {
            get { return _meetings; }
            set { _meetings = value; }
        }
    }
}
