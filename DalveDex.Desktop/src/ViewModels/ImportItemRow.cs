/*
 * Wraps an extraction candidate as an editable, bindable row whose properties read and write
 * straight through to the underlying ImportItem. A point's easting and northing are not stored
 * apart but parsed from, and rebuilt into, the item's "easting,northing" Value text. Edits to key,
 * elevation or value clear Verified and then call Refresh, which re-raises change notices for the
 * read-only status properties. The record below renders one calibration pairing as display text.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Recognition;

namespace DalveDex.Desktop.ViewModels;

/// <summary>One extraction candidate as a bindable, editable row.</summary>
public sealed class ImportItemRow : ObservableObject
{
    /// <summary>
    /// The row keeps the item itself, so every getter reflects the item's current state.
    /// </summary>
    public ImportItemRow(ImportItem item) => Item = item;
    public ImportItem Item { get; }
    public string Label => Item.Label;
    /// <summary>
    /// Only Point items expose a name; other kinds read empty and ignore writes. Renaming clears
    /// Verified.
    /// </summary>
    public string PointName   { get => Item.Kind == ImportItemKind.Point ? Item.Key : string.Empty;   set { if (Item.Kind != ImportItemKind.Point) return; Item.Key = value.Trim(); Item.Verified = false; OnPropertyChanged(nameof(PointName)); OnPropertyChanged(nameof(Verified)); Refresh(); } }
    /// <summary>
    /// Text before the first comma: Value "512.3,6789.1" gives "512.3". The setter goes through
    /// Value, so its notifications and Verified reset apply.
    /// </summary>
    public string Easting     { get => Item.Kind == ImportItemKind.Point ? (Value.Split(',').ElementAtOrDefault(0) ?? "") : ""; set { if (Item.Kind != ImportItemKind.Point) return; Value = value + "," + Northing; OnPropertyChanged(nameof(Easting)); } }
    /// <summary>
    /// With no comma in Value, the second element is missing and Northing reads "".
    /// </summary>
    public string Northing    { get => Item.Kind == ImportItemKind.Point ? (Value.Split(',').ElementAtOrDefault(1) ?? "") : ""; set { if (Item.Kind != ImportItemKind.Point) return; Value = Easting + "," + value; OnPropertyChanged(nameof(Northing)); } }
    public double? Elevation  { get => Item.Elevation;  set { if (Item.Kind != ImportItemKind.Point) return; Item.Elevation = value; Item.Verified = false; OnPropertyChanged(nameof(Elevation)); OnPropertyChanged(nameof(Verified)); Refresh(); } }
    public string Evidence    => Item.Evidence;
    /// <summary>
    /// Accepting or rejecting leaves Verified untouched and calls no Refresh.
    /// </summary>
    public bool Accept        { get => Item.Accept;     set { if (Item.Accept != value) { Item.Accept = value; OnPropertyChanged(nameof(Accept)); } } }
    /// <summary>
    /// The ordinal check skips notifications when the text is unchanged; null is stored as empty.
    /// </summary>
    public string Value       { get => Item.Value;      set { if (!string.Equals(Item.Value, value, StringComparison.Ordinal)) { Item.Value = value ?? string.Empty; Item.Verified = false; OnPropertyChanged(nameof(Verified)); OnPropertyChanged(nameof(Easting)); OnPropertyChanged(nameof(Northing)); OnPropertyChanged(nameof(Value)); Refresh(); } } }
    public bool Verified      { get => Item.Verified;  set { if (Item.Verified != value) { Item.Verified = value; OnPropertyChanged(nameof(Verified)); Refresh(); } } }
    public string Confidence  => Item.ConfidenceText;
    /// <summary>
    /// Any value not listed falls through to "You".
    /// </summary>
    public string Source      => Item.Source switch
    {
        ValueSource.PdfText     => "PDF text",
        ValueSource.Ocr         => "OCR (unverified)",
        ValueSource.Computed    => "Computed",
        ValueSource.Traced      => "Traced by you",
        _                       => "You",
    };
    public string Problem     => Item.Problem;
    /// <summary>
    /// A problem always wins; with none, NeedsVerification picks between the two fixed messages.
    /// </summary>
    public string ValidationStatus => Problem.Length > 0 ? Problem : (NeedsVerification ? "Verify against source" : "Valid / checked");
    public bool NeedsVerification => Item.NeedsVerification;
    private void Refresh()
    {
        OnPropertyChanged(nameof(Confidence)); OnPropertyChanged(nameof(Problem)); OnPropertyChanged(nameof(NeedsVerification)); OnPropertyChanged(nameof(ValidationStatus));
    }
}

/// <summary>
/// One known coordinate against the picture point the person clicked.
///
/// A row, because each calibration point must be reviewable and correctable
/// before it is used: a mistyped easting quietly shifts the whole parcel.
/// </summary>
public sealed record CalibrationRow(PagePointD Page, double Easting, double Northing)
{
    /// <summary>
    /// Invariant culture keeps a dot separator. Page (120.6, 45.2) prints as "(121, 45)", and
    /// coordinates print with three decimals.
    /// </summary>
    public string Text => string.Create(CultureInfo.InvariantCulture, $"picture ({Page.X:F0}, {Page.Y:F0})  =  {Easting:F3} E, {Northing:F3} N");
}
