// Stand-in for netDxf (not served by the package registry): unit enums with their DXF codes.
namespace netDxf.Units;

/// <summary>$INSUNITS codes.</summary>
public enum DrawingUnits
{
    Unitless = 0,
    Inches = 1,
    Feet = 2,
    Miles = 3,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    Kilometers = 7,
    Microinches = 8,
    Mils = 9,
    Yards = 10,
    Angstroms = 11,
    Nanometers = 12,
    Microns = 13,
    Decimeters = 14,
    Decameters = 15,
    Hectometers = 16,
    Gigameters = 17,
    AstronomicalUnits = 18,
    LightYears = 19,
    Parsecs = 20,
    USSurveyFeet = 21,
}

/// <summary>$LUNITS codes.</summary>
public enum LinearUnitType
{
    Decimal = 2,
}

/// <summary>$AUNITS codes.</summary>
public enum AngleUnitType
{
    DecimalDegrees = 0,
}

/// <summary>IMAGEDEF resolution units (group code 281).</summary>
public enum ImageResolutionUnits
{
    Inches = 5,
}
