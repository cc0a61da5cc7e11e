namespace DalveDex.CAD.Estate;

/// <summary>Length conversions for estate options given in imperial units.</summary>
public static class UnitConversion
{
    /// <summary>The international foot, exactly 0.3048 m.</summary>
    private const double MetresPerFoot = 0.3048;

    /// <summary>Converts a length in international feet to metres.</summary>
    public static double FeetToMeters(double feet) => feet * MetresPerFoot;
}
