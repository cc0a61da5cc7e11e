/*
 * Shows a survey plan page next to what recognition read from it, and lets the user review the
 * result and import it as drafts. The view model owns all import state. This window draws from it
 * through PropertyChanged: a new page or selected item repaints the page preview with the evidence
 * highlight, and new preview points redraw the parcel sketch. Mouse clicks on the page are passed
 * back to the view model as page coordinates. The window disposes the view model when it closes,
 * so one view model serves one window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.Desktop.ViewModels;
using DalveDex.Licensing;
using DalveDex.Recognition;
using DalveDex.Survey;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPen = System.Windows.Media.Pen;

namespace DalveDex.Desktop.Views;

/// <summary>Reviews recognition of a plan and imports reviewed entities as drafts.</summary>
public partial class PlanImportWindow : Window
{
    private readonly PlanImportViewModel viewModel;

    /// <summary>Initialises the review window. Requires the licensed Recognition/Import feature.</summary>
    public PlanImportWindow(PlanImportViewModel viewModel)
    {
        // The licence demand runs first, before the view is built or the view model is checked.
        LicenseGate.Demand(LicensedFeature.OcrImport);
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PlanImportViewModel.Page) or nameof(PlanImportViewModel.SelectedItem))
            {
                ShowPage();
            }

            if (e.PropertyName == nameof(PlanImportViewModel.PreviewPoints))
            {
                ShowParcel();
            }
        };
        // ActualWidth is only known after layout, so the fit-to-width zoom is set on Loaded; a
        // 600-wide scroller and a 1200-wide page give 0.5, while a 400-wide page gives 1.5,
        // clamped to 1.
        Loaded += (_, _) =>
        {
            if (viewModel.Page is { } previewPage && SourceScroller.ActualWidth > 0)
            {
                ZoomSlider.Value = Math.Clamp(
                    SourceScroller.ActualWidth / previewPage.Width,
                    0.1,
                    1);
            }
            ShowPage();
        };
        // The window owns the view model from here on and disposes it on close.
        Closed += (_, _) => { viewModel.Dispose(); };
        // Paints right away so the preview is not blank before the first property change.
        ShowPage();
        ShowParcel();
    }

    /// <summary>The reviewed import after Import is clicked; null if the window was cancelled.</summary>
    public AcceptedImport? Result { get; private set; }

    /// <summary>Loads a local PDF or image for recognition.</summary>
    public Task OpenAsync(string path) => viewModel.LoadAsync(path);

    private async void OnChooseClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a survey plan",
            Filter = "Survey plans (*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff)|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff|" +
                     "PDF (*.pdf)|*.pdf|Pictures (*.jpg;*.jpeg;*.png;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.tif;*.tiff",
        };
        // ShowDialog returns a nullable bool, so only an explicit true loads the file.
        if (dialog.ShowDialog(this) == true)
        {
            await viewModel.LoadAsync(dialog.FileName);
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e) => viewModel.Cancel();

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while the XAML is still loading, before PreviewScale
        // is assigned.
        if (PreviewScale is not null)
        {
            PreviewScale.ScaleX = PreviewScale.ScaleY = e.NewValue;
        }
    }

    private void OnPreviewClicked(object sender, MouseButtonEventArgs e)
    {
        if (viewModel.Page is null || PreviewImage.Width <= 0)
        {
            return;
        }
        // GetPosition relative to the image gives coordinates in the image's own space, which
        // ShowPage sizes to the page's width and height, so the point is in page units at any
        // zoom.
        var point = e.GetPosition(PreviewImage);
        viewModel.PickPoint(new PagePointD(point.X, point.Y));
        e.Handled = true;
    }

    private void OnAddKnownClicked(object sender, RoutedEventArgs e) => viewModel.AddKnownPoint();

    private void OnRemoveKnownClicked(object sender, RoutedEventArgs e)
    {
        if (CalibrationList.SelectedItem is CalibrationRow row) viewModel.RemoveKnownPoint(row);
    }

    private void OnConfirmAllClicked(object sender, RoutedEventArgs e) => viewModel.ConfirmAllChecked();

    private void OnImportClicked(object sender, RoutedEventArgs e)
    {
        // Accept may still return null. The window stays open in that case, and Result then reads
        // as cancelled. A cell still being edited is committed first, so its value is the one read.
        ItemsGrid.CommitEdit();
        ItemsGrid.CommitEdit();
        // The guard stops Accept from running when the view model reports nothing importable.
        if (!viewModel.CanImport) return;
        Result = viewModel.Accept();
        if (Result is not null) Close();
    }

    private void OnAddParcelClicked(object sender, RoutedEventArgs e) => viewModel.AddReviewedParcel();

    private void OnClearParcelsClicked(object sender, RoutedEventArgs e) => viewModel.ClearReviewedParcels();

    private void OnMoveUpClicked(object sender, RoutedEventArgs e) => viewModel.MoveCoordinate(-1);

    private void OnMoveDownClicked(object sender, RoutedEventArgs e) => viewModel.MoveCoordinate(1);

    /// <summary>
    /// Redraws the parcel sketch on a 400 by 120 canvas, with north up and the ring closed from the
    /// last point back to the first.
    /// </summary>
    private void ShowParcel()
    {
        var points = viewModel.PreviewPoints;
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(WpfBrushes.White, null, new(0, 0, 400, 120));
            if (points.Count > 0)
            {
                var minE = points.Min(p => p.Position.Easting);
                var minN = points.Min(p => p.Position.Northing);
                // Fits the larger extent into 360 by 80 units; Math.Max(1, …) avoids dividing by
                // zero for a single point or a flat run. Eastings 0–720 and northings 0–40 give
                // min(0.5, 2) = 0.5, so the point (720, 40) lands at x = 20 + 360 = 380, y = 100 −
                // 20 = 80.
                var scale = Math.Min(360 / Math.Max(1, points.Max(p => p.Position.Easting) - minE), 80 / Math.Max(1, points.Max(p => p.Position.Northing) - minN));
                System.Windows.Point At(int i)
                    => new(20 + (points[i].Position.Easting - minE) * scale, 100 - (points[i].Position.Northing - minN) * scale);
                for (var i = 0; i < points.Count; i++)
                {
                    context.DrawEllipse(WpfBrushes.DarkBlue, null, At(i), 2, 2);
                    context.DrawText(new FormattedText(
                        points[i].Id,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        10,
                        WpfBrushes.Black,
                        1), At(i));
                    if (points.Count > 1)
                    {
                        // The modulo joins the last point back to the first. With one point, no
                        // line is drawn.
                        context.DrawLine(new WpfPen(WpfBrushes.DarkBlue, 1), At(i), At((i + 1) % points.Count));
                    }
                }
            }
        }
        // Freezing makes the drawing read-only before it becomes the image source.
        drawing.Freeze();
        ParcelPreview.Source = new DrawingImage(drawing);
    }

    /// <summary>
    /// Rebuilds the page preview from scratch, so any earlier highlight is discarded rather than
    /// drawn over.
    /// </summary>
    private void ShowPage()
    {
        var page = viewModel.Page;
        if (page is null)
        {
            PreviewImage.Source = null;
            return;
        }
        // Sizing the image to the page's own units keeps clicks and evidence rectangles in page
        // coordinates.
        PreviewImage.Width = page.Width;
        PreviewImage.Height = page.Height;
        if (page.Image is { Length: > 0 } image)
        {
            using var stream = new MemoryStream(image);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // when the using block ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            PreviewImage.Source = bitmap;
            HighlightEvidence(page);
            return;
        }
        // Pages without raster bytes are drawn from their vector paths and text runs.
        PreviewImage.Source = DrawVectorPage(page);
        HighlightEvidence(page);
    }

    /// <summary>
    /// Wraps the current preview in a drawing with a red box around the words of the first
    /// recognised line whose original text matches the selected item's evidence ordinally, then
    /// scrolls that box into view.
    /// </summary>
    private void HighlightEvidence(ImportPage page)
    {
        var item = viewModel.SelectedItem;
        if (item is null || PreviewImage.Source is not { } source)
        {
            return;
        }
        var lines = PlanInterpreter.BuildLines(page.Texts);
        var line = lines.FirstOrDefault(l => string.Equals(l.Original, item.Evidence, StringComparison.Ordinal));
        if (line is null) return;
        // Takes every word whose centre lies within 0.6 of its own height of the line's Y, with a
        // floor of 2 units.
        var words = page.Texts.Where(w => Math.Abs(w.CentreY - line.Y) <= Math.Max(2, w.Height * 0.6)).ToList();
        if (words.Count == 0) return;
        var regions = words.Select(w => w.OriginalRegion ?? new SourceRegion(w.X, w.Y, w.Width, w.Height)).ToList();
        var minX = regions.Min(w => w.X);
        var minY = regions.Min(w => w.Y);
        var maxX = regions.Max(w => w.X + w.Width);
        var maxY = regions.Max(w => w.Y + w.Height);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawImage(source, new Rect(0, 0, page.Width, page.Height));
            // The box is padded 2 units on every side of the words' combined bounds.
            context.DrawRectangle(null, new WpfPen(WpfBrushes.Red, 2), new Rect(minX - 2, minY - 2, maxX - minX + 4, maxY - minY + 4));
        }
        drawing.Freeze();
        PreviewImage.Source = new DrawingImage(drawing);
        // Offsets are in zoomed pixels, so page units are multiplied by the zoom. For example,
        // minY 500 at zoom 0.5 with a 400-high viewport scrolls to 250 − 200 = 50, which centres
        // the box's top edge.
        SourceScroller.ScrollToVerticalOffset(Math.Max(0, minY * ZoomSlider.Value - SourceScroller.ViewportHeight / 2));
        SourceScroller.ScrollToHorizontalOffset(Math.Max(0, minX * ZoomSlider.Value - 20));
    }

    /// <summary>
    /// Renders a page with no image as a frozen drawing of at most 5000 paths and 2500 text runs.
    /// </summary>
    private static DrawingImage DrawVectorPage(ImportPage page)
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(WpfBrushes.White, null, new(0, 0, page.Width, page.Height));
            var pen = new WpfPen(WpfBrushes.Black, 0.6);
            pen.Freeze();
            foreach (var path in page.Paths.Take(5000))
            {
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    // The figure is stroked only and closed when the path says so, and starts at
                    // the first vertex, so each path needs at least one vertex.
                    g.BeginFigure(new System.Windows.Point(path.Vertices[0].X, path.Vertices[0].Y), false, path.Closed);
                    g.PolyLineTo(path.Vertices.Skip(1).Select(v => new System.Windows.Point(v.X, v.Y)).ToList(), true, false);
                }
                geometry.Freeze();
                context.DrawGeometry(null, pen, geometry);
            }
            var typeface = new Typeface("Segoe UI");
            foreach (var text in page.Texts.Take(2500))
            {
                // The font size follows the text run's height, with a minimum of 3, and the text's
                // top-left corner is placed at its X and Y.
                var formatted = new FormattedText(
                    text.Text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    Math.Max(3, text.Height * 0.85),
                    WpfBrushes.DimGray,
                    1);
                context.DrawText(formatted, new System.Windows.Point(text.X, text.Y));
            }
        }
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
