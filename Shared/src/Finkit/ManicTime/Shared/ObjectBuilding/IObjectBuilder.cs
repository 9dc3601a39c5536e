namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    /// <summary>
    /// Builds an object with the program's services that its constructor asks for, without
    /// registering it.
    /// </summary>
    public interface IObjectBuilder
    {
        T Build<T>() where T : class;
    }
}
