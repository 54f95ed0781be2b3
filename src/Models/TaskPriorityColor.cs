/*
 * Validates hex color strings for task priorities and rewrites them in one canonical form.
 */
using System;
using System.Linq;

namespace ProjectManager.Models;

public static class TaskPriorityColor
{
	/// <summary>
	/// Trims the value, drops one leading #, then requires exactly 6 or 8 hex digits. For example,
	/// " ff8800 " becomes "#FF8800", and "#abc" becomes empty.
	/// </summary>
	public static string Normalize(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		var color = value.Trim();

		if (color.StartsWith('#'))
		{
			color = color[1..];
		}

		if (color.Length is not (6 or 8) || color.Any(ch => !Uri.IsHexDigit(ch)))
		{
			return string.Empty;
		}

		return $"#{color.ToUpperInvariant()}";
	}

	public static bool IsValidOrEmpty(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return true;
		}

		return Normalize(value).Length > 0;
	}
}
