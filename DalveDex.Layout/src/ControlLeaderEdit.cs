namespace DalveDex.Layout;

/// <summary>
/// The decoded form of the seven-ordinate offset on a survey control's number-tag leader.
///
/// A control annotation's stored offset is <c>[x, y, align, degrees, tipFraction, bendX, bendY]</c>: the tag goes where the operator put it, with a leader back to the dot.
///
/// The tip fraction positions the leader TIP along the aligned text edge and lies in [0, 1]. The bend point is free canvas space, each ordinate within ±2000.
/// Degrees lies in the range [-360, 360].
/// </summary>
public sealed record ControlLeaderEdit(ControlLeaderAlignment Alignment, double Degrees, double TipFraction, double BendX, double BendY)
{
    /// <summary>
    /// Reads an offset into the leader's values, or <c>null</c> when it is not a usable seven-ordinate form (wrong length, a non-finite ordinate, or an ordinate out of range).
    /// </summary>
    public static ControlLeaderEdit? Read(double[] offset)
    {
        // Anything but exactly seven finite ordinates is rejected first, so the index reads below
        // never go out of bounds and NaN cannot slip past the range checks.
        if (offset is not { Length: 7 } || !offset.All(double.IsFinite))
            return null;
        // Only whole values 0 to 3 pass, so the enum cast below never sees a fraction or an
        // undefined member.
        if (offset[2] is not (0 or 1 or 2 or 3))
            return null;
        if (offset[3] is < -360 or > 360)
            return null;
        if (offset[4] is < 0 or > 1)
            return null;
        if (Math.Abs(offset[5]) > 2000 || Math.Abs(offset[6]) > 2000)
            return null;

        // The x/y ordinates are not kept here; WithOffset takes them from the caller's position
        // instead.
        return new ControlLeaderEdit((ControlLeaderAlignment)offset[2], offset[3], offset[4], offset[5], offset[6]);
    }

    /// <summary>The offset those values store, with x/y taken from <paramref name="position"/>.</summary>
    public double[] WithOffset(double[] position) =>
        [position[0], position[1], (int)Alignment, Degrees, TipFraction, BendX, BendY];
}
