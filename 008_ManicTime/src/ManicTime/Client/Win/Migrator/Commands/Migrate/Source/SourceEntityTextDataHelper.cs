/*
 * Turns an XML text-data string into name and value pairs, one per child of the root element, and
 * maps related activity ids through the given map.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class SourceEntityTextDataHelper
    {
        public static IEnumerable<KeyValuePair<string, object>> GetMappedValuesFromTextData(string textData, Dictionary<int, int> relatedActivityIdMap)
        {
            // A leading byte order mark character would make XDocument.Parse fail, so it is
            // dropped first.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
                textData = textData.Substring(1);

            // As this is an iterator, parsing and any XmlException happen on first enumeration.
            var textDataElement = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
            if (textDataElement == null)
                yield break;

            foreach (var valuesNode in textDataElement.Elements())
            {
                // Self-closing children such as <a/> and any TextData child produce no pair.
                if (valuesNode.IsEmpty || valuesNode.Name.LocalName == "TextData")
                    continue;

                object value;
                // A NULL element holds an activity id: <NULL>5</NULL> with map entry 5 to 12
                // yields ("NULL", 12), while an unparseable or unmapped id yields nothing.
                if (valuesNode.Name.LocalName == "NULL")
                {
                    int activityId;
                    if (!int.TryParse(valuesNode.Value, out activityId))
                        continue;

                    if (!relatedActivityIdMap.ContainsKey(activityId))
                        continue;

                    value = relatedActivityIdMap[activityId];
                }
                else
                {
                    value = valuesNode.Value;
                }

                // DecodeName restores escaped names, so Project_x0020_Name becomes the key
                // "Project Name".
                yield return new KeyValuePair<string, object>(XmlConvert.DecodeName(valuesNode.Name.LocalName), value);
            }
        }
    }
}
