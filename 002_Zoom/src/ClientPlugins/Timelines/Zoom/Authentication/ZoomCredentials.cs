/*
 * Holds the Zoom OAuth tokens, their UTC expiry and the user's id and license type. It is filled
 * either from a token response plus a user lookup, or from the values stored on a ZoomTimeline.
 */
using System;
using System.Globalization;
using ClientPlugins.Timelines.Zoom.Models;

namespace ClientPlugins.Timelines.Zoom.Authentication
{
    public class ZoomCredentials
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ValidUntilUtc { get; set; }
        public string UserId { get; set; }
        public LicenseType LicenseType { get; set; }
        /// <summary>
        /// The expiry is passed in by the caller instead of being read from the dto.
        /// </summary>
        public void UpdateFromDto(ZoomCredentialsDto dto, DateTime validUntilUtc, ZoomUserDto user)
        {
            AccessToken = dto.access_token;
            RefreshToken = dto.refresh_token;
            ValidUntilUtc = validUntilUtc;
            UserId = user.id;
            LicenseType = user.type;
        }

        /// <summary>
        /// Restores only the tokens and the expiry; UserId and LicenseType keep whatever values
        /// they already had.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ZoomTimeline timeline)
        {
            AccessToken = timeline.AccessToken;
            RefreshToken = timeline.RefreshToken;
            // The expiry is written as UTC without a zone in invariant culture (ZoomHttpClient and
            // the wizard); it throws on an unparsable string.
            ValidUntilUtc = DateTime.Parse(timeline.ValidUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
