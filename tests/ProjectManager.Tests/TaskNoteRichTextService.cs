using System.Xml;
using System.Xml.Linq;

namespace ProjectManager.Services;

/// <summary>
/// Test-only stand-in for the WPF class src/Services/TaskNoteRichTextService.cs, which cannot run
/// on Linux. It offers only ExtractPlainText, which TaskAllocationEmailService calls: the text of a
/// XAML FlowDocument read with System.Xml.Linq, one line per paragraph, else the fallback text,
/// normalised as the real NormalizePlainText does.
/// </summary>
public static class TaskNoteRichTextService
{
    public static string ExtractPlainText(string? serializedDocument, string? fallbackText = null)
    {
        if (!string.IsNullOrWhiteSpace(serializedDocument))
        {
            try
            {
                var root = XElement.Parse(serializedDocument);
                if (root.Name.LocalName == "FlowDocument")
                {
                    return NormalizePlainText(string.Join("\n", root.Descendants()
                        .Where(element => element.Name.LocalName == "Paragraph")
                        .Select(paragraph => paragraph.Value)));
                }
            }
            catch (XmlException)
            {
                // Fall through to the plain text fallback below.
            }
        }

        return NormalizePlainText(fallbackText);
    }

    private static string NormalizePlainText(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("\r", string.Empty).Replace("\n", " ").Trim();
}
