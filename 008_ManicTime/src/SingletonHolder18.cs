/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder18
{
	public static SingletonHolder18 Instance;
}
