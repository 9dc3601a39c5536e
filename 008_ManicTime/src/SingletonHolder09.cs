/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder09
{
	internal static SingletonHolder09 Instance;
}
