/*
 * Immutable records for a to-do view: a team-member choice that pairs a Contact with a name, and a
 * task row that keeps its ProjectTask beside preformatted strings and separate int and nullable
 * DateOnly values for ordering.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Views;

public sealed record TeamMemberOption(Contact Contact, string Name);

public sealed record ToDoTaskRow(
    ProjectTask Task,
    string ProjectName,
    string TaskName,
    string Status,
    string StartDate,
    string FinishDate,
    string AnticipatedStartDate,
    string AnticipatedEndDate,
    string Priority,
    string PriorityColor,
    string CompletedColor,
    int PrioritySort,
    string Moscow,
    string Role,
    string Description,
    DateOnly? StartDateSort,
    DateOnly? FinishDateSort,
    DateOnly? AnticipatedStartDateSort,
    DateOnly? AnticipatedEndDateSort)
{
    /// <summary>
    /// Null, empty or whitespace-only color strings all give false.
    /// </summary>
    public bool HasPriorityColor => !string.IsNullOrWhiteSpace(PriorityColor);

    /// <summary>
    /// Uses the same test as HasPriorityColor, applied to CompletedColor.
    /// </summary>
    public bool HasCompletedColor => !string.IsNullOrWhiteSpace(CompletedColor);
}
