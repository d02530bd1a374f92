namespace VideoOS.Installer.Framework.Build
{
	/// <summary>
	/// Represents build details including resource options.
	/// </summary>
	public class BuildDetails
	{
		/// <summary>
		/// Gets or sets the collection of resource options.
		/// </summary>
		public Dictionary<string, string> Options { get; set; } = new();
	}
}
