/*
 * Maps a priority number to a display name and a color string.
 */
namespace ProjectManager.Models;

public sealed class TaskPriorityDefinition
{
	public int Value { get; set; }

	public string Name { get; set; } = string.Empty;

	public string Color { get; set; } = string.Empty;
}
