/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder16
{
	public static SingletonHolder16 Instance;
}
