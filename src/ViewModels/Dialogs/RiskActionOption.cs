/*
 * Pairs a display label with a risk action value for selection lists.
 */
using ProjectManager.Models;

namespace ProjectManager.ViewModels.Dialogs;

internal sealed record RiskActionOption(string Label, RiskActionType Value);
