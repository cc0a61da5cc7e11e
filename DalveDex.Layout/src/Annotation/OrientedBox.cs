using System;
using System.Runtime.InteropServices;
using DalveDex.Layout;

namespace DalveDex.Layout.Annotation;

/// <summary>A rectangle on the page, rotated about its centre.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct OrientedBox(PagePoint Centre, double HalfWidth, double HalfHeight, double Angle)
{
    /// <summary>The box centre.</summary>
    public PagePoint Centre { get; init; } = Centre;

    /// <summary>Half the box's extent along <see cref="AxisU"/>.</summary>
    public double HalfWidth { get; init; } = HalfWidth;

    /// <summary>Half the box's extent along <see cref="AxisV"/>.</summary>
    public double HalfHeight { get; init; } = HalfHeight;

    /// <summary>The rotation in radians, measured the same way as text.</summary>
    public double Angle { get; init; } = Angle;

    /// <summary>The unit vector along the width, i.e <c>(cos A, sin A)</c>.</summary>
    public (double X, double Y) AxisU =>
        (Math.Cos(Angle), Math.Sin(Angle));

    /// <summary>The unit vector along the height, perpendicular to
    /// <see cref="AxisU"/>.</summary>
    public (double X, double Y) AxisV =>
        (-Math.Sin(Angle), Math.Cos(Angle));

    /// <summary>The four corners, in order around the box.</summary>
    public PagePoint[] Corners
    {
        get
        {
            // Corners run in this order: the centre minus the half width and minus the half
            // height, then plus the half width, then plus both, then plus the half height only.
            // Consecutive corners share an edge.
            var (ux, uy) = AxisU;
            var (vx, vy) = AxisV;
            double w = HalfWidth, h = HalfHeight;
            return
            [
                new(Centre.X - ux * w - vx * h, Centre.Y - uy * w - vy * h),
                new(Centre.X + ux * w - vx * h, Centre.Y + uy * w - vy * h),
                new(Centre.X + ux * w + vx * h, Centre.Y + uy * w + vy * h),
                new(Centre.X - ux * w + vx * h, Centre.Y - uy * w + vy * h),
            ];
        }
    }

    /// <summary>The axis aligned box which contains this one.
    /// Use it to find candidate obstacles in the spatial index.</summary>
    public PageRect Bounds
    {
        get
        {
            // Each half extent of the upright bounds is the sum of the rotated half width and half
            // height projected onto that axis. At 90 degrees the width and height swap. At 45
            // degrees a 4 by 2 box gets a half extent of about 2.12 on each axis.
            double c = Math.Abs(Math.Cos(Angle)), s = Math.Abs(Math.Sin(Angle));
            double hx = HalfWidth * c + HalfHeight * s, hy = HalfWidth * s + HalfHeight * c;
            return new PageRect(Centre.X - hx, Centre.Y - hy, 2 * hx, 2 * hy);
        }
    }

    /// <summary>A box for a label of the given width and height at a rotation.</summary>
    public static OrientedBox Text(PagePoint centre, double width, double height, double angle) =>
        new(centre, width / 2, height / 2, angle);

    /// <summary>An upright box for a symbol.</summary>
    public static OrientedBox Upright(PageRect rect) =>
        new(rect.Centre, rect.Width / 2, rect.Height / 2, 0);

    /// <summary>Grows by <paramref name="by"/> on every side.</summary>
    public OrientedBox Grow(double by) =>
        this with { HalfWidth = HalfWidth + by, HalfHeight = HalfHeight + by };

    /// <summary>Whether a point lies inside, or on the edge of, the box.</summary>
    public bool Contains(PagePoint p)
    {
        // The point is first turned into the box's own frame, so that this test and the segment
        // and circle tests can compare against the half sizes directly.
        var (lu, lv) = Local(p);
        return Math.Abs(lu) <= HalfWidth && Math.Abs(lv) <= HalfHeight;
    }

    /// <summary>Whether the segment crosses or touches the box.</summary>
    /// <param name="a"> One end of the segment.</param>
    /// <param name="b"> The other end of the segment.</param>
    public bool Intersects(PagePoint a, PagePoint b)
    {
        var (au, av) = Local(a);
        var (bu, bv) = Local(b);
        double du = bu - au, dv = bv - av;
        // This is parametric clipping of the segment against the four slabs of the box. The
        // parameter t runs from 0 at a to 1 at b. A non-empty span from enter to exit means that
        // part of the segment is inside the box.
        double enter = 0.0, exit = 1.0;
        foreach (var (p, q) in new[] { (-du, au + HalfWidth), (du, HalfWidth - au), (-dv, av + HalfHeight), (dv, HalfHeight - av) })
        {
            // A near-zero direction along this axis means the segment cannot cross this pair of
            // edges. It then lies wholly inside or wholly outside the slab, and the sign of q
            // tells which.
            if (Math.Abs(p) < 1e-15)
            {
                // Parallel to this edge.
                if (q < 0)
                    return false;
                continue;
            }

            double t = q / p;
            // A negative p means the segment comes in through this edge, which can only raise
            // enter. A positive p means it leaves through it, which can only lower exit.
            if (p < 0)
                enter = Math.Max(enter, t);
            else
                exit = Math.Min(exit, t);
            if (enter > exit)
                return false;
        }
        return true;
    }

    /// <summary>Tests whether a circle overlaps the box.</summary>
    /// <param name="centre"> The centre of the circle.</param>
    /// <param name="radius"> The radius of the circle.</param>
    public bool Intersects(PagePoint centre, double radius)
    {
        var (lu, lv) = Local(centre);
        // Dx and Dy are how far the test point is past the box, on each axis.
        double Dx = Math.Max(0, Math.Abs(lu) - HalfWidth), Dy = Math.Max(0, Math.Abs(lv) - HalfHeight);
        return Dx * Dx + Dy * Dy <= radius * radius;
    }

    /// <summary>Tests whether a box overlaps this one.</summary>
    public bool Intersects(OrientedBox other)
    {
        // Find the axes of both boxes, and the gap between their centres
        // on each axis.
        var (aux, auy) = AxisU;
        var (avx, avy) = AxisV;
        var (bux, buy) = other.AxisU;
        var (bvx, bvy) = other.AxisV;
        double Dx = other.Centre.X - Centre.X, Dy = other.Centre.Y - Centre.Y;
        double Aw = HalfWidth, Ah = HalfHeight, Bw = other.HalfWidth, Bh = other.HalfHeight;

        // For each axis, test if the projection of the two boxes are separated.
        bool Separated(double lx, double ly)
        {
            // The box is projected onto the axis as a half length of half width times the absolute
            // dot of U, plus half height times the absolute dot of V. The boxes are separated on
            // the axis when the centre gap exceeds both half lengths together.
            double ra = Aw * Math.Abs(aux * lx + auy * ly) + Ah * Math.Abs(avx * lx + avy * ly);
            double rb = Bw * Math.Abs(bux * lx + buy * ly) + Bh * Math.Abs(bvx * lx + bvy * ly);
            return Math.Abs(Dx * lx + Dy * ly) > ra + rb;
        }

        // This is a separating axis test. Two rectangles need only their four edge normals, and
        // the boxes overlap only when none of the four axes separates them.
        return !Separated(aux, auy) && !Separated(avx, avy) && !Separated(bux, buy) && !Separated(bvx, bvy);
    }

    private (double U, double V) Local(PagePoint p)
    {
        double Dx = p.X - Centre.X, Dy = p.Y - Centre.Y;
        var (ux, uy) = AxisU;
        var (vx, vy) = AxisV;
        // The result is the offset from the centre, given in the box's U and V axes.
        return (Dx * ux + Dy * uy, Dx * vx + Dy * vy);
    }
}
