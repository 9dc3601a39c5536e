using System.Linq;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }

        public Link[] Links { get; set; }

        /// <summary>
        /// Null in, null out; V2 links are converted one by one.
        /// </summary>
        public static V3TagCombinationListResource CreateFromV2TagCombinationResource(TagCombinationListResource tagResource)
        {
            if (tagResource == null)
            {
                return null;
            }

            return new V3TagCombinationListResource
            {
                TagCombinations = tagResource.TagCombinations,
                Links = tagResource.Links.Select(Link.CreateFromV2Link).ToArray()
            };
        }
    }
}
