/*
 * Builds an HTTP Basic authorization value by Base64-encoding the UTF-8 bytes of the client id and
 * client secret joined by a colon.
 */
using System.Text;

namespace ClientPlugins.Timelines.Zoom.Models
{
    public class GetTokenFromCodeRequest
    {
        public string Authorization => SecretAndIdToBase64();

        public string SecretAndIdToBase64()
        {
            return "Basic " +
                   System.Convert.ToBase64String(Encoding.UTF8.GetBytes(ZoomAppSecrets.ClientId + ":" +
                                                                        ZoomAppSecrets.ClientSecret));
        }
    }
}
