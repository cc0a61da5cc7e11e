/*
 * Supplies fixed reference data: a named survey boundary with four labelled corners at hard-coded
 * coordinates.
 */
using DalveDex.Geometry;

namespace DalveDex.Survey;

/// <summary>A four-corner sample parcel boundary used as reference data.</summary>
public static class SampleSurvey
{
	public const string Name = "Sample parcel";

	/// <summary>
	/// Each call constructs a new boundary, passing the corners in P1 to P4 order.
	/// </summary>
	public static SurveyBoundary Boundary() => new(
	[
		new SurveyPoint("P1", new Coordinate(538522.096, 724627.445)),
		new SurveyPoint("P2", new Coordinate(538508.476, 724627.780)),
		new SurveyPoint("P3", new Coordinate(538509.465, 724642.583)),
		new SurveyPoint("P4", new Coordinate(538512.537, 724650.125))
	]);
}
