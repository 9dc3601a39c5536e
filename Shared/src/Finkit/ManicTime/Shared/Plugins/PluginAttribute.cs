using System;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>
    /// Marks a class of a plug-in's assembly that the program builds, with the services its
    /// constructor asks for, when it loads the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}
