/*
 * Previews a composed plan sheet by sheet and prints it to a chosen printer, either at the survey
 * scale or fitted to the page. The PrintDialog holds the chosen queue, and its printable area
 * feeds the printer description, the overflow warning and the paginator's page size. So the
 * description and warning are refreshed after any change of printer, and the warning is refreshed
 * after any change of scaling.
 */
using System;
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using DalveDex.Desktop.Printing;
using DalveDex.Layout;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Prints a plan document on the user's choice of scaling: at the drawing's scale
/// with the survey data crossing page fences, or scaled down onto one page.
/// </summary>
public partial class PrintWindow : Window
{
    private readonly PlanDocument document;
    private readonly PrintDialog printDialog = new();
    /// <summary>
    /// A zero-based index of the previewed sheet, which the Previous and Next handlers keep at 0 or
    /// above and below SheetCount.
    /// </summary>
    private int sheetIndex;

    /// <summary>Offers the document for printing.</summary>
    /// <param name="document">The composed plan. Non-null.</param>
    public PrintWindow(PlanDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.document = document;
        Preview.Document = document;
        // The default printer is adopted before the warning is worked out, because the overflow
        // check depends on the printable area.
        AdoptDefaultPrinter();
        UpdateSheet();
        UpdateWarning();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an unset checkbox keeps the survey scale.
    /// </summary>
    private PrintScaling Scaling => FitToPage.IsChecked == true
        ? PrintScaling.FitToPage
        : PrintScaling.PreserveSurveyScale;

    private Size PrintablePage => new(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);

    private void AdoptDefaultPrinter()
    {
        try
        {
            using var server = new LocalPrintServer();
            var queue = server.DefaultPrintQueue;
            if (queue is not null)
            {
                printDialog.PrintQueue = queue;
            }
        }
        catch (PrintSystemException)
        {
            // No printing on this machine (no service or spooler). The window still
            // previews the plan; printing itself reports the same precisely when tried.
        }
        // The printer is described whether or not a default queue was found.
        DescribePrinter();
    }

    private void DescribePrinter()
    {
        var queue = printDialog.PrintQueue;
        PrinterName.Text = queue?.FullName ?? "No printer chosen";
        // Printable area values are in device-independent units and are divided by
        // UnitsPerMillimetre for display in millimetres.
        PrinterPage.Text = PrintablePage.Width > 0 && PrintablePage.Height > 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                "Printable area {0:F0} × {1:F0} mm",
                PrintablePage.Width / PlanDocumentPaginator.UnitsPerMillimetre,
                PrintablePage.Height / PlanDocumentPaginator.UnitsPerMillimetre)
            : "The printable area is not known until a printer is chosen.";
    }

    private void UpdateSheet()
    {
        Preview.SheetIndex = sheetIndex;
        SheetPosition.Text = string.Format(
            CultureInfo.CurrentCulture, "Sheet {0} of {1}", sheetIndex + 1, document.SheetCount);
    }

    private void UpdateWarning()
    {
        var warning = Scaling == PrintScaling.FitToPage
            ? string.Format(
                CultureInfo.CurrentCulture,
                "Fitted to the page, this plan is no longer at {0}. Distances scaled off the print will be wrong.",
                document.Layout.Scale.Scale)
            : PlanDocumentPaginator.DescribeOverflow(document, PrintablePage);
        WarningText.Text = warning ?? string.Empty;
        WarningPanel.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnChoosePrinterClicked(object sender, RoutedEventArgs e)
    {
        printDialog.UserPageRangeEnabled = false;
        // A confirmed choice can change the printable area, so both the description and the
        // warning are worked out again.
        if (printDialog.ShowDialog() == true)
        {
            DescribePrinter();
            UpdateWarning();
        }
    }

    private void OnScalingChanged(object sender, RoutedEventArgs e)
    {
        // The scaling control can raise its event during InitializeComponent, before WarningPanel
        // is assigned.
        if (WarningPanel is null)
        {
            return;
        }
        UpdateWarning();
    }

    private void OnPreviousSheetClicked(object sender, RoutedEventArgs e)
    {
        sheetIndex = Math.Max(0, sheetIndex - 1);
        UpdateSheet();
    }

    private void OnNextSheetClicked(object sender, RoutedEventArgs e)
    {
        sheetIndex = Math.Min(document.SheetCount - 1, sheetIndex + 1);
        UpdateSheet();
    }

    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        if (printDialog.PrintQueue is null)
        {
            MessageBox.Show(this, "Choose a printer first.", "Print plan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The paginator is given the same printable size that the warning checked, so the
            // print matches the warning.
            var paginator = new PlanDocumentPaginator(document, Scaling, PrintablePage)
            {
                PageSize = PrintablePage,
            };
            printDialog.PrintDocument(paginator, $"BRIDADEX survey plan — {document.Layout.Scale.Scale}");
            MessageBox.Show(
                this,
                string.Format(
                    CultureInfo.CurrentCulture,
                    "{0} sent to {1}.",
                    document.SheetCount == 1 ? "The plan was" : "The plan's sheets were",
                    printDialog.PrintQueue.FullName),
                "Print plan",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (PrintSystemException exception)
        {
            MessageBox.Show(
                this, "The plan could not be sent to the printer." + Environment.NewLine + Environment.NewLine + exception.Message,
                "Print plan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
