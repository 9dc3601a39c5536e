// Stand-in for the client application's text tables: they aren't known, so each text is its own
// name.
namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string XmlConnector_NewConnector => nameof(XmlConnector_NewConnector);
    }
}
