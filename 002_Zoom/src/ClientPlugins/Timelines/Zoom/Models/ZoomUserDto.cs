/*
 * Minimal user record holding only a string id and a LicenseType value, both as plain mutable
 * properties.
 */
namespace ClientPlugins.Timelines.Zoom.Models
{
    public class ZoomUserDto
    {
        private string _id;
        private LicenseType _type;

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public LicenseType type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
