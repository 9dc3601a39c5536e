using Finkit.ManicTime.Common;

namespace PluginHost
{
    /// <summary>
    /// The client's translations aren't known: each text is its key.
    /// </summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key)
        {
            return key;
        }
    }
}
