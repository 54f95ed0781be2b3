using ProjectManager.Infrastructure;

namespace ProjectManager.Dialogs;

/// <summary>
/// Base of the dialog view models. DialogLayout.SaveButton calls Accept, which runs the subclass's
/// validation; the subclass writes to its model only when that succeeds.
/// </summary>
public abstract class DialogViewModelBase : ObservableObject
{
    internal bool Accept(out string? validationMessage) => TryAccept(out validationMessage);

    protected abstract bool TryAccept(out string? validationMessage);

    /// <summary>
    /// Trims the text; blank text gives null, e.g. "  " gives null and " Leeds " gives "Leeds".
    /// </summary>
    protected static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
