/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder22
{
	public static SingletonHolder22 Instance;
}
