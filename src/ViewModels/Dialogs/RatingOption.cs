/*
 * Pairs a display label with the integer value it stands for.
 */
namespace ProjectManager.ViewModels.Dialogs;

internal sealed record RatingOption(string Label, int Value);
