/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder25
{
	internal static SingletonHolder25 Instance;
}
