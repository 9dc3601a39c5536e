/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder20
{
	internal static SingletonHolder20 Instance;
}
