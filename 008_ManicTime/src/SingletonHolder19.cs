/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder19
{
	public static SingletonHolder19 Instance;
}
