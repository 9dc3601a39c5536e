/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder15
{
	internal static SingletonHolder15 Instance;
}
