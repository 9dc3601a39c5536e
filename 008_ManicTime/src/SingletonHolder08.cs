/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder08
{
	internal static SingletonHolder08 Instance;
}
