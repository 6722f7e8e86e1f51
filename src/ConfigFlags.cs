/// <summary>
/// Holds one writable static switch, IsEnabled, which starts out true.
/// </summary>
internal class ConfigFlags
{
	public static bool IsEnabled = true;

}
