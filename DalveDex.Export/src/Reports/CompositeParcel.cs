/*
 * An immutable record that pairs a display name with the data of one parcel.
 */
namespace DalveDex.Export.Reports;

public sealed record CompositeParcel(string Name, ParcelData Data);
