/*
 * Lists how two parcels can relate, from disjoint to identical.
 */
using DalveDex.Geometry;

namespace DalveDex.Export.Reports;

public enum ParcelRelation
{
    Disjoint,
    Nearby,
    Touching,
    Overlapping,
    Contained,
    Identical,
}
