namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>
    /// A loaded plug-in: the name of its assembly.
    /// </summary>
    public class PluginSpec
    {
        public PluginSpec(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
