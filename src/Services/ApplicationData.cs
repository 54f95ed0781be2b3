/*
 * Holds the application's in-memory collections of programmes, projects, organisations and
 * financial years, plus one parameters object, each starting empty or new.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public sealed class ApplicationData
{
    public List<ProjectProgramme> Programmes { get; init; } = [];
    public List<Project> Projects { get; init; } = [];
    public List<Organisation> Organisations { get; init; } = [];
    public List<FinancialYear> FinancialYears { get; init; } = [];
    public Parameters Parameters { get; init; } = new();
}
