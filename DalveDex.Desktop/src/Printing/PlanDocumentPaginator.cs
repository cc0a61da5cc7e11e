using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;

namespace DalveDex.Desktop.Printing
{
    /// <summary>
    /// Presents a plan document to the Windows print system one sheet per page.
    ///
    /// Units: one device-independent unit is 1/96 inch, so 1 millimetre is
    /// 96 / 25.4 units. Actual Scale leaves each sheet at its own dimensions;
    /// Fit To Page scales it to the printable page.
    /// </summary>
    public sealed class PlanDocumentPaginator : DocumentPaginator
    {
        /// <summary>
        /// For example, A4 at 210 mm is about 793.7 units.
        /// </summary>
        public const double UnitsPerMillimetre = 96.0 / PageUnits.MillimetresPerInch;

        private readonly PlanDocument document;
        private readonly PrintScaling scaling;
        private readonly Size printablePage;
        private Size pageSize;

        public PlanDocumentPaginator(PlanDocument document, PrintScaling scaling, Size printablePage)
        {
            ArgumentNullException.ThrowIfNull(document);
            this.document = document;
            this.scaling = scaling;
            this.printablePage = printablePage;
            // Starts as the printable page; the print system may set it later through PageSize.
            this.pageSize = printablePage;
        }

        /// <summary>
        /// The sheet count is known in advance, so pagination never has to run incrementally.
        /// </summary>
        public override bool IsPageCountValid => true;

        public override int PageCount => this.document.SheetCount;

        public override IDocumentPaginatorSource? Source => null;

        public override Size PageSize
        {
            get => this.pageSize;
            set => this.pageSize = value;
        }

        /// <summary>The sheet's own size in device-independent units.</summary>
        public static Size SheetSize(PlanSheet sheet)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            return new Size(sheet.Layout.Page.Width * UnitsPerMillimetre, sheet.Layout.Page.Height * UnitsPerMillimetre);
        }

        /// <summary>
        /// Describes what happens when a sheet is printed larger than its chosen
        /// paper, or null when it fits. Names the survey scale, so the operator
        /// can see what fitting to the page would lose.
        /// </summary>
        public static string? DescribeOverflow(PlanDocument document, Size printablePage)
        {
            ArgumentNullException.ThrowIfNull(document);
            // An unknown or empty printable area reports no overflow rather than a misleading
            // size.
            if (printablePage.Width <= 0 || printablePage.Height <= 0)
            {
                return null;
            }

            // Only the first sheet is measured, so this assumes every sheet shares its size. It
            // throws when the document has no sheets.
            var sheet = SheetSize(document.Sheets[0]);
            // Half a unit of tolerance keeps rounding in the paper size from reporting a sheet
            // that matches the page exactly.
            if (sheet.Width <= printablePage.Width + 0.5 && sheet.Height <= printablePage.Height + 0.5)
            {
                return null;
            }

            return string.Format(CultureInfo.CurrentCulture,
                "The plan is {0:F0} × {1:F0} mm but this printer's page holds {2:F0} × {3:F0} mm. At the survey scale the sheet will be cut off at the edges; fitting it to the page will print it smaller than {4}, and distances scaled off it will be wrong.",
                document.Layout.Page.Width, document.Layout.Page.Height,
                printablePage.Width / UnitsPerMillimetre, printablePage.Height / UnitsPerMillimetre,
                document.Layout.Scale.Scale);
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // An out-of-range page number is clamped to the first or last sheet rather than
            // throwing.
            var sheet = this.document.Sheets[System.Math.Clamp(pageNumber, 0, this.document.Sheets.Count - 1)];
            var native = SheetSize(sheet);

            double scale;
            // A zero-width printable page falls back to actual size, so the scale never becomes
            // zero or infinite.
            if (this.scaling == PrintScaling.FitToPage && this.printablePage.Width > 0)
            {
                // The smaller ratio keeps the whole sheet on the page; for example a 1,000-wide
                // sheet on an 800-wide page scales to 0.8. This can enlarge a sheet smaller than
                // the page.
                scale = System.Math.Min(
                    this.printablePage.Width / native.Width,
                    this.printablePage.Height / native.Height);
            }
            else
            {
                scale = 1.0;
            }

            var canvas = new DrawingVisual();
            using (var drawing = canvas.RenderOpen())
            {
                if (scale != 1.0)
                {
                    drawing.PushTransform(new ScaleTransform(scale, scale));
                }

                // The renderer always draws at native size; the pushed transform is what resizes
                // the result.
                var surface = new WpfDrawingSurface(drawing, new Rendering.ScreenSize(native.Width, native.Height), pixelsPerDip: 1.0);
                PlanRenderer.RenderSheet(surface, this.document, sheet, PageTransform.AtResolution(96.0));

                if (scale != 1.0)
                {
                    drawing.Pop();
                }
            }

            // The reported page size matches the scaled drawing, so the spooler places exactly
            // what was drawn.
            var printed = new Size(native.Width * scale, native.Height * scale);
            return new DocumentPage(canvas, printed, new Rect(printed), new Rect(printed));
        }
    }
}
