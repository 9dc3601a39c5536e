// Stand-in for the client application's plug-in API: the client's translated texts, by key.
namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}
