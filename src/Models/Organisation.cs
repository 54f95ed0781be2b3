using System.Collections.Generic;

namespace ProjectManager.Models;

public sealed class Organisation : EntityBase
{
	public string Name { get; set; } = string.Empty;

	public string Email { get; set; }

	public string Phone { get; set; }

	/// <summary>
	/// Defaults to true, so a new organisation starts out active.
	/// </summary>
	public bool Active { get; set; } = true;

	/// <summary>
	/// Stored, not computed: one of Contacts, kept valid by the views that add and remove contacts.
	/// </summary>
	public Contact PrimaryContact { get; set; }

	/// <summary>
	/// Stored, not computed: one of Addresses, kept valid by the views that add and remove addresses.
	/// </summary>
	public Address PrimaryAddress { get; set; }

	public List<Contact> Contacts { get; } = [];

	public List<Address> Addresses { get; } = [];
}
