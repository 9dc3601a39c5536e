/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder05
{
	internal static SingletonHolder05 Instance;
}
