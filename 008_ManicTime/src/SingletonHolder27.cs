/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder27
{
	public static SingletonHolder27 Instance;
}
