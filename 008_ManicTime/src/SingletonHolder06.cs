/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder06
{
	internal static SingletonHolder06 Instance;
}
