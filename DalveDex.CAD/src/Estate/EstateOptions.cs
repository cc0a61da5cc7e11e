/*
 * Holds the settings for an estate layout as an immutable sealed record. Every property is
 * init-only, and every one except AreaDriven has an explicit default. Callers therefore set only
 * the values that differ, either in an object initializer or through a with expression that copies
 * the rest.
 */
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using DalveDex.Geometry;

namespace DalveDex.CAD.Estate
{
    /// <summary>
    /// Record equality compares members by value, but RoadCenterlines is a list and is compared by
    /// reference. Two options holding equal centerlines in different list instances are therefore
    /// unequal.
    /// </summary>
    public sealed record EstateOptions
    {
        public bool AreaDriven { get; init; }

        /// <summary>
        /// Optional road centerlines.  Empty means no explicit road network
        /// was supplied.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<double[]>>
            RoadCenterlines { get; init; } =
                Array.Empty<IReadOnlyList<double[]>>();

        public string Paper { get; init; } = "A3";
        public bool Landscape { get; init; } = true;
        /// <summary>
        /// The 50-foot width and 100-foot depth defaults are passed through
        /// UnitConversion.FeetToMeters instead of being written as literals. The other numeric
        /// defaults in this record are plain literals with no conversion.
        /// </summary>
        public double Width { get; init; } = UnitConversion.FeetToMeters(50);
        public double Depth { get; init; } = UnitConversion.FeetToMeters(100);
        public double TargetArea { get; init; } = 0;
        public double MinimumArea { get; init; } = 150;
        public double RoadWidth { get; init; } = 9;
        public double RoadSetback { get; init; } = 0;
        public double MinimumFrontage { get; init; } = 5;
        public double OrientationDegrees { get; init; } = 0;
        public bool CompareOrientations { get; init; } = true;
        public bool StrictDimensions { get; init; } = true;
        public bool AllowInaccessible { get; init; } = false;
        public bool BackToBack { get; init; } = true;
        public bool MustFaceRoad { get; init; } = true;
        public RoadLayoutMode RoadMode { get; init; } =
            RoadLayoutMode.Manual;
        public EstateRoadKind RoadKind { get; init; } =
            EstateRoadKind.Internal;
        public EstateStrategy Strategy { get; init; } =
            EstateStrategy.Balanced;

        /// <summary>
        /// Explicit area requirement for ponds/reserves.
        /// </summary>
        public double RequiredReserveArea { get; init; } = 0;

        /// <summary>
        /// How the optimizer treats leftover area.
        /// </summary>
        public RemainderPolicy Remainder { get; init; } =
            RemainderPolicy.OpenSpace;

        /// <summary>
        /// Value reported for the area reserved for remainder.
        /// </summary>
        public string ReservedCategory { get; init; } = "Open space";
    }
}
