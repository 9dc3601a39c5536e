/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder26
{
	public static SingletonHolder26 Instance;
}
