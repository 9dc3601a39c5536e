/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder03
{
	internal static SingletonHolder03 Instance;
}
