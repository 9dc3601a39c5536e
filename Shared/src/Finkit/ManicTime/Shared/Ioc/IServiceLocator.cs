namespace Finkit.ManicTime.Shared.Ioc
{
    /// <summary>
    /// Hands out the program's services.
    /// </summary>
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}
