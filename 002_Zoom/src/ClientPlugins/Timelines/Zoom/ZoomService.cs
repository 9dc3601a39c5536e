/*
 * Collects a timeline's Zoom meetings for a time window by fetching three meeting lists through
 * ZoomHttpClient, one list after another. Each list is read page by page. The raw JSON of every
 * page is deserialized into a ZoomMeetingResponseDto, its meetings are gathered, and they are
 * turned into ZoomMeeting objects via ZoomMeeting.FromDto. GetMeetings then merges the upcoming,
 * scheduled and live results, keeps only those starting inside the window, and drops repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.Zoom.Models;
using Newtonsoft.Json;

namespace ClientPlugins.Timelines.Zoom
{
    public class ZoomService
    {
        private readonly ZoomHttpClient _httpClient;

        public ZoomService(ZoomHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The window is half-open, so a meeting starting exactly at 'to' is excluded. Meetings
        /// with the same StartTime and Id count as one, and the first one seen is kept, so an
        /// upcoming entry wins over a scheduled one, which wins over a live one.
        /// </summary>
        public async Task<ZoomMeeting[]> GetMeetings(DateTime from, DateTime to, ZoomTimeline timeline = null)
        {
            var meetings = new List<ZoomMeeting>();

            meetings.AddRange((await GetUpcomingMeetings(timeline)
                .ConfigureAwait(false)));

            meetings.AddRange((await GetScheduledMeetings(timeline)
                .ConfigureAwait(false)));

            meetings.AddRange(await GetLiveMeetings(timeline)
                .ConfigureAwait(false));

            return meetings
                .Where(f => from <= f.StartTime && f.StartTime < to)
                .GroupBy(f => new { f.StartTime, f.Id })
                .Select(f => f.First())
                .ToArray();
        }

        private async Task<ZoomMeeting[]> GetLiveMeetings(ZoomTimeline timeline)
        {
            var list = new List<ZoomMeetingDto>();

            var page = 1;

            // At least one page is always requested, even when page_count is 0. With page_count 3,
            // pages 1, 2 and 3 are fetched; after page 3 the counter reaches 4, which exceeds 3,
            // and the loop ends.
            while (true)
            {
                var data = await _httpClient.DoGetLiveMeetingsAsync(timeline, page)
                    .ConfigureAwait(false);

                var response = JsonConvert.DeserializeObject<ZoomMeetingResponseDto>(data);

                // page_count is read again from every page, so the latest response decides when
                // the loop stops.
                var count = response.page_count;

                page++;

                list.AddRange(response.meetings);

                if (page > count)
                    break;
            }

            return list
                .Select(ZoomMeeting.FromDto)
                .ToArray();
        }

        private async Task<ZoomMeeting[]> GetUpcomingMeetings(ZoomTimeline timeline)
        {
            var list = new List<ZoomMeetingDto>();

            var page = 1;

            // Pages through the upcoming list the same way the live list is paged.
            while (true)
            {
                var data = await _httpClient.DoGetUpcomingMeetingsAsync(timeline, page)
                    .ConfigureAwait(false);

                var response = JsonConvert.DeserializeObject<ZoomMeetingResponseDto>(data);

                var count = response.page_count;

                page++;

                list.AddRange(response.meetings);

                if (page > count)
                    break;
            }

            return list
                .Select(ZoomMeeting.FromDto)
                .ToArray();
        }

        private async Task<ZoomMeeting[]> GetScheduledMeetings(ZoomTimeline timeline)
        {
            var list = new List<ZoomMeetingDto>();

            var page = 1;

            // Pages through the scheduled list the same way the live list is paged.
            while (true)
            {
                var data = await _httpClient.DoGetScheduledMeetingsAsync(timeline, page)
                    .ConfigureAwait(false);

                var response = JsonConvert.DeserializeObject<ZoomMeetingResponseDto>(data);

                var count = response.page_count;

                page++;

                list.AddRange(response.meetings);

                if (page > count)
                    break;
            }

            return list
                .Select(ZoomMeeting.FromDto)
                .ToArray();
        }
    }
}
