/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder28
{
	public static SingletonHolder28 Instance;
}
