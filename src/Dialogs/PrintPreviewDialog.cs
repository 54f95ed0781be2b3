/*
 * Previews a captured bitmap scaled to the window and prints it on request. The constructor keeps
 * the image so that Print can show the standard print dialog and send a visual built by
 * CreatePrintVisual, sized to the chosen printer's printable area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ProjectManager.Dialogs;

/// <summary>
/// Shows a captured image scaled to fit the window, with Print and Close.
/// </summary>
public sealed class PrintPreviewDialog : Window
{
    private readonly BitmapSource _image;

    public PrintPreviewDialog(BitmapSource image, string title)
    {
        _image = image;
        Title = $"{title} - Print Preview";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 1100, height: 800);

        var preview = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(16) };

        var print = new Button { Content = "Print" };
        DialogLayout.ApplyButtonStyle(print);
        print.Click += (_, _) => Print(title);
        var close = new Button { Content = "Close", IsCancel = true };

        // WrapWithoutScroll is used because the uniformly stretched image sizes itself to the
        // space it is given.
        Content = DialogLayout.WrapWithoutScroll(preview, close, print);
    }

    /// <summary>
    /// The image scaled to fit the printable area with its proportions kept, e.g. 2000×1000 on a
    /// 700×1000 area prints as 700×350.
    /// </summary>
    public static Visual CreatePrintVisual(BitmapSource image, double printableWidth, double printableHeight)
    {
        // The smaller ratio keeps both sides inside the area, so an image smaller than the area is
        // scaled up.
        var scale = Math.Min(printableWidth / image.Width, printableHeight / image.Height);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(image, new Rect(0, 0, image.Width * scale, image.Height * scale));
        }

        return visual;
    }

    private void Print(string title)
    {
        var printDialog = new PrintDialog();
        // ShowDialog returns a nullable bool; anything but true, such as a cancelled dialog,
        // prints nothing.
        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        printDialog.PrintVisual(CreatePrintVisual(_image, printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight), title);
    }
}
