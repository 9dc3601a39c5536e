/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder13
{
	internal static SingletonHolder13 Instance;
}
