namespace ProjectManager.Models;

public sealed class Contact : EntityBase
{
	/// <summary>
	/// The contact's role, e.g. "Framework Manager".
	/// </summary>
	public string Name { get; set; } = string.Empty;

	public string FirstName { get; set; }

	public string LastName { get; set; }

	public string FullName { get; set; }

	public string Email { get; set; }

	public string Phone { get; set; }

	public Address Address { get; set; }

	/// <summary>
	/// Defaults to true, so a new contact starts out active.
	/// </summary>
	public bool Active { get; set; } = true;

	/// <summary>
	/// FullName when set, else first and last name, else the role, e.g. "Carla Mendez".
	/// </summary>
	public string DisplayName => !string.IsNullOrWhiteSpace(FullName)
		? FullName
		: $"{FirstName} {LastName}".Trim() is { Length: > 0 } name ? name : Name;
}
