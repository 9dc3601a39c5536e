/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder17
{
	public static SingletonHolder17 Instance;
}
