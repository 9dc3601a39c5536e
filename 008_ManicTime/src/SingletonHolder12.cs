/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder12
{
	internal static SingletonHolder12 Instance;
}
