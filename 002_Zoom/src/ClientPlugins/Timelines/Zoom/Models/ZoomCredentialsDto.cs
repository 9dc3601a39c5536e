/*
 * Plain mutable holder for an access token and a refresh token, exposed as snake_case properties
 * over private fields with no validation.
 */
namespace ClientPlugins.Timelines.Zoom.Models
{
    public class ZoomCredentialsDto
    {
        private string _accessToken;
        private string _refreshToken;

        public string access_token
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        public string refresh_token
        {
            get { return _refreshToken; }
            set { _refreshToken = value; }
        }
    }
}
