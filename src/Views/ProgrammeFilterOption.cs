/*
 * Holds a name alongside a ProjectProgramme value as one immutable record.
 */
using ProjectManager.Models;

namespace ProjectManager.Views;

/// <summary>
/// Being a record, two options are equal when both Name and Programme match.
/// </summary>
public sealed record ProgrammeFilterOption(string Name, ProjectProgramme Programme);
