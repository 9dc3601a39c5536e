/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder11
{
	internal static SingletonHolder11 Instance;
}
