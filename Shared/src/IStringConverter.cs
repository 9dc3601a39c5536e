/// <summary>
/// Three operations, Convert, Decrypt and Resolve, each taking a string and returning one.
/// </summary>
public interface IStringConverter
{
	string Convert(string value);

	string Decrypt(string value);

	string Resolve(string value);
}
