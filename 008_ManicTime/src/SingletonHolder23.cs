/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder23
{
	internal static SingletonHolder23 Instance;
}
