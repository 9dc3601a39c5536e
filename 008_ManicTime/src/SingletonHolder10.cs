/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder10
{
	internal static SingletonHolder10 Instance;
}
