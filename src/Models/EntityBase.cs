using System;

namespace ProjectManager.Models;

/// <summary>
/// Base of every saved entity. The Id is settable so copies and loaded records keep their identity.
/// </summary>
public abstract class EntityBase
{
	public Guid Id { get; set; } = Guid.NewGuid();
}
