/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder01
{
	public static SingletonHolder01 Instance;
}
