/*
 * Converts task notes between WPF FlowDocument objects and their XAML string form. ParseDocument
 * reads stored XAML node by node first and rejects any object type that is not document content.
 * CreateDocument and ExtractPlainText both fall back to plain text when parsing fails with
 * XamlParseException. SerializeDocument stores null for a document with no visible text, and
 * InsertDateLine adds a bracketed date paragraph and an empty paragraph after the block that holds
 * the given position.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

namespace ProjectManager.Services;

public static class TaskNoteRichTextService
{
    public static FlowDocument CreateDocument(
        string? serializedDocument,
        string? fallbackText = null)
    {
        if (!string.IsNullOrWhiteSpace(serializedDocument))
        {
            try
            {
                // A parsed root that is not a FlowDocument also falls through to the fallback.
                if (ParseDocument(serializedDocument) is FlowDocument parsedDocument)
                {
                    return parsedDocument;
                }
            }
            catch (XamlParseException)
            {
                // Fall through to the plain text/default document below.
            }
        }

        // The fallback document holds one plain paragraph with the fallback text, or is empty when
        // that text is blank.
        FlowDocument document = new();

        if (!string.IsNullOrWhiteSpace(fallbackText))
        {
            document.Blocks.Add(
                new Paragraph(new Run(fallbackText)));
        }

        return document;
    }

    public static string? SerializeDocument(FlowDocument? document)
    {
        if (document is null)
        {
            return null;
        }

        TextRange textRange = new(document.ContentStart, document.ContentEnd);

        // A document whose text normalizes to empty, such as one holding only empty paragraphs, is
        // stored as null rather than as XAML.
        return string.IsNullOrWhiteSpace(NormalizePlainText(textRange.Text))
            ? null
            : XamlWriter.Save(document);
    }

    public static string ExtractPlainText(string? serializedDocument, string? fallbackText = null)
    {
        if (!string.IsNullOrWhiteSpace(serializedDocument))
        {
            try
            {
                if (ParseDocument(serializedDocument) is FlowDocument document)
                {
                    TextRange textRange = new(document.ContentStart, document.ContentEnd);
                    return NormalizePlainText(textRange.Text);
                }
            }
            catch (XamlParseException)
            {
                // Fall through to the plain text fallback below.
            }
        }

        return NormalizePlainText(fallbackText);
    }

    public static TextPointer InsertDateLine(
        FlowDocument document,
        TextPointer? insertionPosition = null,
        DateTime? date = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Uses today when no date is given; the empty paragraph after the date is where the
        // returned pointer lands, so typing can start there.
        Paragraph datePara = new Paragraph(new Run($"[{(date ?? DateTime.Today):dd/MM/yy}]"));
        Paragraph bodyPara = new Paragraph();

        // With no blocks, FindInsertionBlock returns null and both paragraphs are added at the
        // end; otherwise they follow the block it found, date first and then body.
        Block? currentBlock = FindInsertionBlock(document, insertionPosition);

        if (currentBlock is null)
        {
            document.Blocks.Add(datePara);
            document.Blocks.Add(bodyPara);

            return bodyPara.ContentStart;
        }

        document.Blocks.InsertAfter(currentBlock, datePara);
        document.Blocks.InsertAfter(datePara, bodyPara);

        return bodyPara.ContentStart;
    }

    private static Block? FindInsertionBlock(
        FlowDocument document,
        TextPointer? insertionPosition)
    {
        // Walks up from the pointer's parent to the block the document owns directly, so a
        // position inside nested content places the date after the whole outer block; without a
        // usable pointer the last block is used.
        TextElement? currentElement = insertionPosition?.Parent as TextElement;

        while (currentElement is not null)
        {
            if (currentElement is Block block && ReferenceEquals(block.Parent, document))
            {
                return block;
            }

            currentElement = currentElement.Parent as TextElement;
        }

        return document.Blocks.LastBlock;
    }

    private static object ParseDocument(string serializedDocument)
    {
        // The first pass only reads nodes to check their types, and XamlReader.Parse builds the
        // document afterwards; XML and XAML reader errors are rewrapped so that callers need to
        // catch only XamlParseException. DTDs are prohibited and no resolver is set.
        try
        {
            using StringReader stringReader = new(serializedDocument);
            using XmlReader xmlReader = XmlReader.Create(
                stringReader,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            using System.Xaml.XamlXmlReader xamlReader = new(xmlReader, XamlReader.GetWpfSchemaContext());

            while (xamlReader.Read())
            {
                if (xamlReader.NodeType == System.Xaml.XamlNodeType.StartObject &&
                    !IsDocumentContentType(xamlReader.Type?.UnderlyingType))
                {
                    throw new XamlParseException(
                        $"Unsupported element '{xamlReader.Type?.Name}' in document content.");
                }
            }
        }
        catch (Exception ex) when (ex is XmlException or System.Xaml.XamlException)
        {
            throw new XamlParseException(ex.Message, ex);
        }

        return XamlReader.Parse(serializedDocument);
    }

    /// <summary>
    /// Allows content elements such as Paragraph and Run, freezables such as brushes, and the
    /// x:Null extension.
    /// </summary>
    private static bool IsDocumentContentType(Type? type) =>
        type is not null &&
        (typeof(FrameworkContentElement).IsAssignableFrom(type) ||
         typeof(Freezable).IsAssignableFrom(type) ||
         type == typeof(NullExtension));

    private static string NormalizePlainText(string? value)
    {
        // Removes carriage returns and turns line feeds into spaces before trimming, so "a\r\nb"
        // becomes "a b".
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value
                .Replace("\r", string.Empty)
                .Replace("\n", " ")
                .Trim();
    }
}
