/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder14
{
	public static SingletonHolder14 Instance;
}
