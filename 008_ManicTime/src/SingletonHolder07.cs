/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder07
{
	internal static SingletonHolder07 Instance;
}
