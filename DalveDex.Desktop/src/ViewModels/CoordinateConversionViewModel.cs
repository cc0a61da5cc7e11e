/*
 * Lets the user pick a conversion direction, input and output coordinate systems and display
 * formats, type two values, and see the converted pair recomputed on every edit. Every generated
 * property change runs a hook that either rebuilds the choice lists for a new direction
 * (SelectType) or reruns the conversion (Recalculate). The shared suspend flag lets SelectType and
 * ConvertFromOutput assign several properties in a row while only descriptions refresh, and then
 * run the conversion once at the end. Copying goes through the delegate passed to the constructor,
 * so the view model never touches the clipboard itself.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.CRS;

namespace DalveDex.Desktop.ViewModels;

public sealed partial class CoordinateConversionViewModel : ObservableObject
{
    /// <summary>
    /// These strings are both the display text and the switch keys that InputIsGeographic,
    /// OutputIsGeographic and ConvertFromOutput compare against, so editing the text changes the
    /// logic too.
    /// </summary>
    public const string ProjectedToProjected = "Easting / Northing to Easting / Northing";
    public const string GeographicToProjected = "Latitude / Longitude to Easting / Northing";
    public const string ProjectedToGeographic = "Easting / Northing to Latitude / Longitude";
    public const string GeographicToGeographic = "Latitude / Longitude to Latitude / Longitude (datum change)";
    public const string EastingNorthingFormat = "Easting, Northing (metres)";
    public const string DecimalDegreesFormat = "Decimal degrees";
    public const string DmsFormat = "Degrees, minutes, seconds";
    public static IReadOnlyList<string> ConversionTypes { get; } = new[]
    {
        ProjectedToProjected,
        GeographicToProjected,
        ProjectedToGeographic,
        GeographicToGeographic
    };

    private readonly CrsRegistry registry = CrsRegistry.Default;
    /// <summary>
    /// Receives the text to copy; CopyResult treats an ExternalException from it as a busy
    /// clipboard.
    /// </summary>
    private readonly Action<string> copy;
    /// <summary>
    /// While true, Recalculate only raises the description notifications and skips conversion, so
    /// batched assignments do not convert half-updated state.
    /// </summary>
    private bool suspend;

    /// <summary>
    /// Each field gets a generated property whose change hook is one of the partial On...Changed
    /// methods below.
    /// </summary>
    [ObservableProperty]
    private string conversionType = ProjectedToProjected;
    [ObservableProperty]
    private string inputCrs = string.Empty;
    [ObservableProperty]
    private string outputCrs = string.Empty;
    [ObservableProperty]
    private string inputFormat = EastingNorthingFormat;
    [ObservableProperty]
    private string outputFormat = EastingNorthingFormat;
    [ObservableProperty]
    private string firstValue = string.Empty;
    [ObservableProperty]
    private string secondValue = string.Empty;
    [ObservableProperty]
    private string firstResult = string.Empty;
    [ObservableProperty]
    private string secondResult = string.Empty;
    [ObservableProperty]
    private string message = string.Empty;
    [ObservableProperty]
    private string copied = string.Empty;

    /// <summary>
    /// These lists are replaced wholesale in SelectType and have no generated notification, so
    /// SelectType raises PropertyChanged for them by hand.
    /// </summary>
    public IReadOnlyList<string> InputSystems { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> OutputSystems { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> InputFormats { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> OutputFormats { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The SelectType call fills every list and picks default systems and formats before the view
    /// first binds.
    /// </summary>
    public CoordinateConversionViewModel(Action<string> copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        this.copy = copy;
        SelectType();
    }

    /// <summary>
    /// The labels depend only on ConversionType, so SelectType is where their change notifications
    /// are raised.
    /// </summary>
    public string FirstLabel => InputIsGeographic ? "Latitude" : "Easting (m)";
    public string SecondLabel => InputIsGeographic ? "Longitude" : "Northing (m)";
    public string FirstResultLabel => OutputIsGeographic ? "Latitude" : "Easting (m)";
    public string SecondResultLabel => OutputIsGeographic ? "Longitude" : "Northing (m)";
    public bool InputIsGeographic => ConversionType is GeographicToProjected or GeographicToGeographic;
    public bool OutputIsGeographic => ConversionType is ProjectedToGeographic or GeographicToGeographic;

    /// <summary>
    /// Geographic pairs are joined with a comma and a space, projected pairs with a bare comma; for
    /// example "12.345" and "678.900" give "12.345,678.900". The line is empty while there is no
    /// result.
    /// </summary>
    public string ResultLine => FirstResult.Length == 0
        ? string.Empty
        : OutputIsGeographic ? FirstResult + ", " + SecondResult : FirstResult + "," + SecondResult;

    public string InputDescription => Describe(InputCrs, InputIsGeographic);
    public string OutputDescription => Describe(OutputCrs, OutputIsGeographic);
    /// <summary>
    /// This asks the registry for a plan every time the property is read.
    /// </summary>
    public string OperationDescription => registry.Plan(InputCrs, OutputCrs).Summary;

    /// <summary>
    /// A name the registry does not know is shown as it stands; a known one becomes a multi-line
    /// block of name, datum, units, input order and area of use.
    /// </summary>
    private string Describe(string name, bool geographic)
    {
        var crs = registry.Find(name);
        return crs is null
            ? name
            : $"{crs.Name}\nDatum: {crs.Datum.Name}\nUnits: {crs.Units}\n{(geographic ? "Input order: Latitude, Longitude" : "Input order: Easting, Northing")}\n{crs.AreaOfUse}";
    }

    partial void OnConversionTypeChanged(string value) => SelectType();
    partial void OnInputCrsChanged(string value) => Recalculate();
    partial void OnOutputCrsChanged(string value) => Recalculate();
    partial void OnInputFormatChanged(string value) => Recalculate();
    partial void OnOutputFormatChanged(string value) => Recalculate();
    partial void OnFirstValueChanged(string value) => Recalculate();
    partial void OnSecondValueChanged(string value) => Recalculate();

    /// <summary>
    /// Captures every value before changing ConversionType, because that assignment runs
    /// SelectType, which clears the inputs and may replace the selections. Same-kind directions map
    /// to themselves, so the property does not change and SelectType does not run. If there was no
    /// result, the new inputs are empty.
    /// </summary>
    public void ConvertFromOutput()
    {
        var x = FirstResult;
        var y = SecondResult;
        var inputCrs = InputCrs;
        var outputCrs = OutputCrs;
        var inputFormat = InputFormat;
        var outputFormat = OutputFormat;
        ConversionType = ConversionType switch
        {
            GeographicToProjected => ProjectedToGeographic,
            ProjectedToGeographic => GeographicToProjected,
            _ => ConversionType
        };
        // With suspend set, the six assignments below only refresh descriptions; the final
        // Recalculate converts the swapped values once.
        suspend = true;
        InputCrs = outputCrs;
        OutputCrs = inputCrs;
        InputFormat = outputFormat;
        OutputFormat = inputFormat;
        FirstValue = x;
        SecondValue = y;
        suspend = false;
        Recalculate();
    }

    /// <summary>
    /// Results already follow every edit, so this only forces another pass.
    /// </summary>
    public void ConvertToOutput() => Recalculate();

    /// <summary>
    /// Returns false without touching Copied when there is nothing to copy.
    /// </summary>
    public bool CopyResult()
    {
        if (ResultLine.Length == 0) return false;
        try
        {
            copy(ResultLine);
            Copied = "Copied to the clipboard: " + ResultLine;
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            Copied = "The clipboard is busy; press Copy to try again.";
            return false;
        }
    }

    /// <summary>
    /// The first entry of each array is the default format that SelectType falls back to.
    /// </summary>
    private static IReadOnlyList<string> FormatsFor(bool geographic) => geographic
        ? new[] { DecimalDegreesFormat, DmsFormat }
        : new[] { EastingNorthingFormat };

    /// <summary>
    /// Matches the preferred name without regard to case, then falls back to the first name in the
    /// sorted list, then to an empty string when no system of that kind exists.
    /// </summary>
    private static string Default(IReadOnlyList<string> systems, CrsKind kind)
    {
        var preferred = kind == CrsKind.Geographic ? "WGS 84" : "WGS 84 / UTM zone 31N";
        return systems.FirstOrDefault(system => string.Equals(system, preferred, StringComparison.OrdinalIgnoreCase))
            ?? systems.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// The finally block turns suspend off again even if the registry throws, so later edits still
    /// convert.
    /// </summary>
    private void SelectType()
    {
        suspend = true;
        try
        {
            var inKind = InputIsGeographic ? CrsKind.Geographic : CrsKind.Projected;
            var outKind = OutputIsGeographic ? CrsKind.Geographic : CrsKind.Projected;
            var input = new List<string>();
            // Names are sorted case-insensitively, so the fallback in Default takes the
            // alphabetically first system.
            input.AddRange(registry.Search(null, false).Where(system => system.Kind == inKind).Select(system => system.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            var output = new List<string>();
            output.AddRange(registry.Search(null, false).Where(system => system.Kind == outKind).Select(system => system.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            InputSystems = new ReadOnlyCollection<string>(input);
            OutputSystems = new ReadOnlyCollection<string>(output);
            InputFormats = FormatsFor(InputIsGeographic);
            OutputFormats = FormatsFor(OutputIsGeographic);
            // A current selection that is still valid for the new kind is kept; otherwise the
            // default replaces it.
            InputCrs = InputSystems.Contains(InputCrs) ? InputCrs : Default(InputSystems, inKind);
            OutputCrs = OutputSystems.Contains(OutputCrs) ? OutputCrs : Default(OutputSystems, outKind);
            InputFormat = InputFormats.Contains(InputFormat) ? InputFormat : InputFormats[0];
            OutputFormat = OutputFormats.Contains(OutputFormat) ? OutputFormat : OutputFormats[0];
            // Clearing the values while suspended means the final Recalculate sees two blanks and
            // clears both the results and the message.
            FirstValue = SecondValue = string.Empty;
        }
        finally
        {
            suspend = false;
        }
        // These are computed or hand-set properties with no generated notification, so they are
        // raised here after the batch.
        foreach (var property in new[]
        {
            nameof(InputSystems), nameof(OutputSystems), nameof(InputFormats), nameof(OutputFormats),
            nameof(FirstLabel), nameof(SecondLabel), nameof(FirstResultLabel), nameof(SecondResultLabel),
            nameof(InputIsGeographic), nameof(OutputIsGeographic)
        })
        {
            OnPropertyChanged(property);
        }
        Recalculate();
    }

    /// <summary>
    /// Descriptions are refreshed before the suspend check, so the system text follows each
    /// selection even during a batch.
    /// </summary>
    private void Recalculate()
    {
        OnPropertyChanged(nameof(InputDescription));
        OnPropertyChanged(nameof(OutputDescription));
        OnPropertyChanged(nameof(OperationDescription));
        if (suspend) return;
        // Old results and the copy notice are cleared before any check, so a stale result never
        // stays beside a new error.
        FirstResult = SecondResult = Copied = string.Empty;
        OnPropertyChanged(nameof(ResultLine));
        // Both fields blank means nothing has been entered, so no error is shown; only one blank
        // goes on to TryReadInput, which reports it.
        if (string.IsNullOrWhiteSpace(FirstValue) && string.IsNullOrWhiteSpace(SecondValue))
        {
            Message = string.Empty;
            return;
        }
        if (!TryReadInput(out var input, out var problem))
        {
            Message = problem;
            return;
        }
        var plan = registry.Plan(InputCrs, OutputCrs);
        if (!plan.IsAvailable)
        {
            Message = plan.UnavailableReason ?? "A verified transformation between these CRS definitions is not currently available in GEO3NEX.";
            return;
        }
        CrsCoordinate result;
        // Only these exception types become a message; any other exception propagates to the
        // caller.
        try
        {
            result = plan.Transform(input);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            Message = "That position cannot be converted between these systems: " + exception.Message;
            return;
        }
        // A transform can return NaN or infinity without throwing, so non-finite output is treated
        // as a failure.
        if (!double.IsFinite(result.X) || !double.IsFinite(result.Y))
        {
            Message = "That position cannot be converted between these systems.";
            return;
        }
        Message = string.Empty;
        // For geographic coordinates X holds the longitude and Y the latitude, so they are swapped
        // here to match the latitude-first labels; the true argument marks a latitude.
        if (OutputIsGeographic)
        {
            var dms = OutputFormat == DmsFormat;
            FirstResult = dms ? AngleText.Dms(result.Y, true) : AngleText.DecimalDegrees(result.Y);
            SecondResult = dms ? AngleText.Dms(result.X, false) : AngleText.DecimalDegrees(result.X);
        }
        else
        {
            // Three decimals in the invariant culture, so 500000 becomes "500000.000" whatever the
            // user's locale.
            FirstResult = result.X.ToString("F3", CultureInfo.InvariantCulture);
            SecondResult = result.Y.ToString("F3", CultureInfo.InvariantCulture);
        }
        OnPropertyChanged(nameof(ResultLine));
    }

    private bool TryReadInput(out CrsCoordinate input, out string problem)
    {
        input = default;
        problem = string.Empty;
        // The first blank field is the one named, using its lowered label, for example "Enter the
        // easting (m)."
        if (string.IsNullOrWhiteSpace(FirstValue) || string.IsNullOrWhiteSpace(SecondValue))
        {
            problem = string.IsNullOrWhiteSpace(FirstValue) ? "Enter the " + FirstLabel.ToLowerInvariant() + "." : "Enter the " + SecondLabel.ToLowerInvariant() + ".";
            return false;
        }
        if (InputIsGeographic)
        {
            // The true and false arguments select latitude or longitude rules, matching the 90-
            // and 180-degree limits in the messages.
            if (!AngleText.TryParse(FirstValue, true, out var latitude)) { problem = "The latitude is not valid (a number or degrees-minutes-seconds, within 90 degrees)."; return false; }
            if (!AngleText.TryParse(SecondValue, false, out var longitude)) { problem = "The longitude is not valid (a number or degrees-minutes-seconds, within 180 degrees)."; return false; }
            // CrsCoordinate takes X then Y, so the longitude goes first although it was entered
            // second.
            input = new CrsCoordinate(longitude, latitude);
            return true;
        }
        // Commas are stripped as thousands separators, so "500,000.5" reads as 500000.5 and a
        // comma never acts as a decimal point ("1,5" reads as 15). The finiteness check rejects
        // text such as "NaN" that still parses.
        if (!double.TryParse(FirstValue.Replace(",", string.Empty, StringComparison.Ordinal),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.IsFinite(x))
        { problem = "The easting is not a number."; return false; }
        if (!double.TryParse(SecondValue.Replace(",", string.Empty, StringComparison.Ordinal),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || !double.IsFinite(y))
        { problem = "The northing is not a number."; return false; }
        input = new CrsCoordinate(x, y);
        return true;
    }
}
