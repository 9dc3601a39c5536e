/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder21
{
	public static SingletonHolder21 Instance;
}
