/*
 * Builds the version attributes for saved XML files. These are the file format number and the
 * assembly's informational version, which falls back to the assembly version and then to
 * "unknown".
 */
using System.Reflection;
using System.Xml.Linq;

namespace ProjectManager.Models;

public static class XmlFileVersion
{
	public const int SaveFileVersion = 1;

	public static string ApplicationVersion
	{
		get
		{
			var assembly = typeof(XmlFileVersion).Assembly;
			return assembly
				.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
				.InformationalVersion
				?? assembly.GetName().Version?.ToString()
				?? "unknown";
		}
	}

	public static XAttribute[] CreateAttributes()
	{
		// The attribute names come from nameof, so renaming these members changes the names
		// written to files.
		return
		[
			new XAttribute(nameof(SaveFileVersion), SaveFileVersion),
			new XAttribute(nameof(ApplicationVersion), ApplicationVersion)
		];
	}
}
