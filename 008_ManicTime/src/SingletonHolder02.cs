/// <summary>
/// Static slot for one shared instance, null until something assigns it.
/// </summary>
internal sealed class SingletonHolder02
{
	internal static SingletonHolder02 Instance;
}
