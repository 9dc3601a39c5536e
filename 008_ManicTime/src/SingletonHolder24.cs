/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder24
{
	public static SingletonHolder24 Instance;
}
