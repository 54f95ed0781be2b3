using System.Linq;

namespace ProjectManager.Models;

public sealed class Address : EntityBase
{
	public string Name { get; set; } = string.Empty;

	public string Line1 { get; set; }

	public string Line2 { get; set; }

	public string Line3 { get; set; }

	public string PostcodeOrZip { get; set; }

	/// <summary>
	/// Defaults to true, so a new address starts out active.
	/// </summary>
	public bool Active { get; set; } = true;

	/// <summary>
	/// The lines and postcode that are not blank, joined with ", ", e.g. "1 High St, Leeds, LS1 1AA".
	/// </summary>
	public string Formatted => string.Join(", ", new[] { Line1, Line2, Line3, PostcodeOrZip }
		.Where(part => !string.IsNullOrWhiteSpace(part)));
}
