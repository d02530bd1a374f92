/*
 * Settings object holding a local packages path, empty by default, with its section name.
 */
using System.ComponentModel.DataAnnotations;

namespace VideoOS.Installation.Manager.Agent;

public class PackagesSettings
{
	public const string SECTION_NAME = "Packages";

	public string LocalPath
	{
		get;
		set;
	} = string.Empty;
}
