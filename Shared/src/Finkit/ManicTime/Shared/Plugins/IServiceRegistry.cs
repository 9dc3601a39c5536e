namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>
    /// Adds a plug-in's services to the program's container.
    /// </summary>
    public interface IServiceRegistry
    {
        /// <summary>
        /// One instance of T for the whole program, built when first asked for.
        /// </summary>
        void RegisterInstance<T>() where T : class;

        void RegisterInstance<T>(T instance) where T : class;
    }
}
