/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder04
{
	internal static SingletonHolder04 Instance;
}
