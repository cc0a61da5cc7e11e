/*
 * Holds a fixed table of numbered survey stations with grid northing and easting in feet, searched
 * by station number. Each CfaStation record carries its number, its two coordinates and a
 * cross-checked flag, and builds its display name from the number. The table is in ascending
 * number order but skips some numbers, so a lookup can come back empty.
 */
namespace DalveDex.CRS;

/// <summary>
/// One record in the chained station list, with its grid coordinates in feet.
/// <see cref="CrossChecked"/> marks a station whose value was confirmed by an
/// independent check.
/// </summary>
public sealed record CfaStation(int Number, double NorthingFeet, double EastingFeet, bool CrossChecked)
{
    /// <summary>
    /// Computed from Number on each access; for example, station 7 reads "CFA 7".
    /// </summary>
    public string Name => $"CFA {Number}";
}

/// <summary>
/// The fixed table of chained survey stations, looked up by station number.
/// </summary>
public static class CfaStations
{
    /// <summary>
    /// Scans All in order and returns the first record whose Number matches, or null when none
    /// does. Numbers 18, 37, 38, 44, 61 and 62 are absent, so Find(18) returns null while Find(17)
    /// and Find(19) both succeed. Callers must handle null before reading coordinates or the flag.
    /// </summary>
    public static CfaStation? Find(int number)
        => All.FirstOrDefault(s => s.Number == number);

    /// <summary>
    /// Set once by the static initializer and exposed only as a read-only list. Entries run in
    /// ascending Number order from 0 to 75, and each Number appears once, so Find has a single
    /// possible match. Only stations 4, 5 and 6 have CrossChecked set to true. All coordinates are
    /// literal feet values with two decimals.
    /// </summary>
    public static IReadOnlyList<CfaStation> All { get; } =
    [
        new(0, 913000.00, 346560.00, false),
        new(1, 914139.04, 346099.53, false),
        new(2, 915582.19, 345519.31, false),
        new(3, 917116.63, 344898.37, false),
        new(4, 918374.73, 344390.47, true),
        new(5, 919423.57, 343968.96, true),
        new(6, 920631.17, 343482.20, true),
        new(7, 921547.27, 343109.24, false),
        new(8, 922506.83, 342720.49, false),
        new(9, 923969.35, 342094.60, false),
        new(10, 924673.77, 341806.22, false),
        new(11, 925231.53, 341585.42, false),
        new(12, 926058.73, 341246.87, false),
        new(13, 926773.30, 340939.00, false),
        new(14, 927715.58, 340575.72, false),
        new(15, 928798.20, 340144.50, false),
        new(16, 929964.81, 339678.35, false),
        new(17, 931319.47, 339129.85, false),
        new(19, 934146.37, 337988.19, false),
        new(20, 935228.22, 337550.94, false),
        new(21, 936455.87, 337094.15, false),
        new(22, 937595.12, 336594.25, false),
        new(23, 938614.48, 336185.03, false),
        new(24, 939642.35, 335773.26, false),
        new(25, 940402.80, 335501.28, false),
        new(26, 941444.15, 335028.33, false),
        new(27, 942861.89, 334501.25, false),
        new(28, 943799.28, 334107.13, false),
        new(29, 944953.17, 333662.78, false),
        new(30, 946545.92, 332970.44, false),
        new(31, 947497.96, 332583.29, false),
        new(32, 949076.01, 331902.48, false),
        new(33, 950244.49, 331430.13, false),
        new(34, 950954.00, 331168.83, false),
        new(35, 951544.77, 330800.36, false),
        new(36, 953001.49, 330266.91, false),
        new(39, 956718.23, 328954.57, false),
        new(40, 958408.20, 328294.70, false),
        new(41, 959744.09, 327760.14, false),
        new(42, 960594.46, 327414.49, false),
        new(43, 960630.97, 327068.21, false),
        new(45, 960938.99, 326575.13, false),
        new(46, 960825.27, 325091.80, false),
        new(47, 960940.67, 324160.77, false),
        new(48, 961432.64, 323358.78, false),
        new(49, 962239.48, 322159.45, false),
        new(50, 963038.10, 320891.71, false),
        new(51, 963680.65, 319942.59, false),
        new(52, 964184.24, 319554.32, false),
        new(53, 966221.63, 318524.29, false),
        new(54, 966438.23, 318263.12, false),
        new(55, 966507.59, 318020.70, false),
        new(56, 966249.07, 316303.05, false),
        new(57, 966374.79, 315785.50, false),
        new(58, 967489.09, 314104.17, false),
        new(59, 968437.04, 312604.42, false),
        new(60, 968893.43, 311971.05, false),
        new(63, 971705.49, 310901.99, false),
        new(64, 972110.45, 310976.48, false),
        new(65, 972461.85, 311107.92, false),
        new(66, 972827.89, 311057.90, false),
        new(67, 973078.01, 310847.20, false),
        new(68, 973747.07, 309886.89, false),
        new(69, 974149.42, 309521.59, false),
        new(70, 974407.17, 308891.27, false),
        new(71, 975134.17, 308240.60, false),
        new(72, 975495.75, 308174.31, false),
        new(73, 975841.87, 308306.09, false),
        new(74, 976181.53, 308515.01, false),
        new(75, 976596.61, 308474.24, false),
    ];
}
