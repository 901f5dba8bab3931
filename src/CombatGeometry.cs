/*
 * Tests whether an attack shape touches an axis-aligned box, giving the contact point on the box
 * as an out value. The sweep test works in the horizontal plane relative to the origin: it clips
 * the box footprint to a wedge with clipSweep, then measures the nearest remaining point. The path
 * test first tries an exact slab intersection. For a positive radius it then splits the path at
 * face crossings and minimises the distance on each piece with axis.
 */
namespace Aegis.Combat;

public static class CombatGeometry
{
    /// <summary>
    /// The shape is a horizontal sector of half-angle halfAngle around the direction's horizontal
    /// part, limited to halfHeight above or below origin.Y. A hit needs a footprint point inside
    /// the sector whose horizontal distance, combined with the vertical gap to the box, is within
    /// reach. Pitch is ignored, and a vertical direction fails.
    /// </summary>
    public static bool TrySweepContact(CombatPoint origin, CombatPoint direction, double reach, double halfAngle, double halfHeight, CombatBox box, out CombatPoint contact)
    {
        contact = default;
        if (!origin.IsFinite || !direction.IsFinite || !box.IsValid || !double.IsFinite(reach) || reach <= 0 || !double.IsFinite(halfAngle) || halfAngle <= 0 || halfAngle >= Math.PI / 2 || !double.IsFinite(halfHeight) || halfHeight <= 0 || box.MinY > origin.Y + halfHeight || box.MaxY < origin.Y - halfHeight)
        {
            return false;
        }

        double length = Math.Sqrt(direction.X * direction.X + direction.Z * direction.Z);
        if (!double.IsFinite(length) || length < 1e-12)
        {
            return false;
        }

        double forwardX = direction.X / length, forwardZ = direction.Z / length;
        Span<CombatPoint> polygon = stackalloc CombatPoint[8];
        Span<CombatPoint> scratch = stackalloc CombatPoint[8];
        polygon[0] = new(box.MinX - origin.X, 0, box.MinZ - origin.Z);
        polygon[1] = new(box.MaxX - origin.X, 0, box.MinZ - origin.Z);
        polygon[2] = new(box.MaxX - origin.X, 0, box.MaxZ - origin.Z);
        polygon[3] = new(box.MinX - origin.X, 0, box.MaxZ - origin.Z);

        // Clip the box footprint against both sides of the horizontal wedge.
        double tangent = Math.Tan(halfAngle);
        // Each call keeps points where tangent times forward distance, plus or minus the sideways
        // offset, is non-negative. Example: halfAngle 45° and forward (1,0) give normals (1,1) and
        // (1,−1), so (2,1) scores 3 and 1 and stays, while (1,2) scores −1 on the second and is
        // cut.
        int count = clipSweep(polygon, 4, scratch, (forwardX * tangent - forwardZ), (forwardZ * tangent + forwardX));
        count = clipSweep(scratch, count, polygon, (forwardX * tangent + forwardZ), (forwardZ * tangent - forwardX));
        if (count == 0)
        {
            return false;
        }

        double height = Math.Clamp(origin.Y, box.MinY, box.MaxY);
        double bestDistance = double.PositiveInfinity;
        // An origin inside the footprint gives distance zero, which the edge loop's strict
        // comparison can never replace.
        if (origin.X >= box.MinX && origin.X <= box.MaxX && origin.Z >= box.MinZ && origin.Z <= box.MaxZ)
        {
            bestDistance = 0;
            contact = new(origin.X, height, origin.Z);
        }
        for (int index = 0; index < count; index++)
        {
            CombatPoint start = polygon[index], edge = polygon[(index + 1) % count] - start;
            double denominator = edge.LengthSquared;
            // Projects local zero onto the edge, clamped to the segment. A zero-length edge, such
            // as a duplicate vertex from clipping, uses its start.
            double ratio = denominator > 0 ? Math.Clamp(-(start.X * edge.X + start.Z * edge.Z) / denominator, 0, 1) : 0;
            CombatPoint local = start + edge * ratio;
            if (local.LengthSquared >= bestDistance)
            {
                continue;
            }
            bestDistance = local.LengthSquared;
            contact = box.Clamp(new CombatPoint(origin.X + local.X, height, origin.Z + local.Z));
        }
        double heightGap = (height - origin.Y) * (height - origin.Y);
        // Squared horizontal distance plus squared height gap is compared with reach squared, so
        // this is a 3D distance test without a square root.
        return bestDistance + heightGap <= reach * reach;
    }

    /// <summary>
    /// Sutherland–Hodgman clip against the line through local zero. Points whose dot product with
    /// the normal is non-negative are kept in order, with a crossing point inserted at each sign
    /// change. Each clip adds at most one vertex to a convex polygon, which keeps the result within
    /// eight slots.
    /// </summary>
    static int clipSweep(Span<CombatPoint> input, int count, Span<CombatPoint> output, double normalX, double normalZ)
    {
        if (count == 0)
        {
            return 0;
        }

        int outputCount = 0;
        CombatPoint previous = input[count - 1];
        double previousDistance = previous.X * normalX + previous.Z * normalZ;
        for (int index = 0; index < count; index++)
        {
            CombatPoint current = input[index];
            double currentDistance = current.X * normalX + current.Z * normalZ;
            // Differing signs make the denominator non-zero. An on-line point followed by a
            // negative one yields a copy of itself.
            if ((previousDistance >= 0) != (currentDistance >= 0))
            {
                output[outputCount++] = previous + (current - previous) * (previousDistance / (previousDistance - currentDistance));
            }
            if (currentDistance >= 0)
            {
                output[outputCount++] = current;
            }
            previous = current;
            previousDistance = currentDistance;
        }
        return outputCount;
    }

    /// <summary>
    /// Finds the nearest actual contact on a bounded ray/sphere path. A ray
    /// entering a box through a face, edge, or corner remains a direct contact.
    /// A miss is evaluated between adjacent clipped ray segments. On each line
    /// part the quadratic box distance has at most 27 axis combinations, so the
    /// nearest approach is analytic rather than sampled and cannot skip an
    /// approach that fits between samples. Segments use midpoints against the
    /// complete function; a local minimum cannot matter because another segment
    /// can only lower the global answer. Clipping at faces, edges, and corners
    /// keeps the selected formula valid across every combination of slab intervals.
    /// </summary>
    public static bool TryContact(CombatPoint origin, CombatPoint direction, double reach, double radius, CombatBox box, out CombatPoint contact)
    {
        contact = default;
        if (!origin.IsFinite || !direction.IsFinite || !box.IsValid || !double.IsFinite(reach) || !double.IsFinite(radius) || reach <= 0 || radius < 0)
        {
            return false;
        }
        double length = Math.Sqrt(direction.LengthSquared);
        if (!double.IsFinite(length) || length < 1e-12)
        {
            return false;
        }
        direction *= 1 / length;
        // direction now has unit length, so near and far are distances along the path. They start
        // as the whole segment from 0 to reach.
        double near = 0, far = reach;
        if (slab(origin.X, direction.X, box.MinX, box.MaxX, ref near, ref far) && slab(origin.Y, direction.Y, box.MinY, box.MaxY, ref near, ref far) && slab(origin.Z, direction.Z, box.MinZ, box.MaxZ, ref near, ref far))
        {
            // near is 0 when the origin is already inside the box, so the contact is then the
            // origin itself.
            contact = box.Clamp(origin + direction * near);
            return true;
        }
        if (radius == 0)
        {
            return false;
        }
        // The start, the end and at most two crossings per axis give at most eight cuts. Between
        // adjacent cuts, each axis stays inside, below or above its slab.
        Span<double> cuts = stackalloc double[8];
        cuts[0] = 0;
        cuts[1] = reach;
        int count = 2;
        addCuts(origin.X, direction.X, box.MinX, box.MaxX, reach, cuts, ref count);
        addCuts(origin.Y, direction.Y, box.MinY, box.MaxY, reach, cuts, ref count);
        addCuts(origin.Z, direction.Z, box.MinZ, box.MaxZ, reach, cuts, ref count);
        cuts[..count].Sort();
        double best = double.PositiveInfinity;
        for (int part = 1; part < count; part++)
        {
            double first = cuts[part - 1], last = cuts[part], middle = (first + last) / 2;
            double quadratic = 0, linear = 0;
            axis(origin.X, direction.X, box.MinX, box.MaxX, middle, ref quadratic, ref linear);
            axis(origin.Y, direction.Y, box.MinY, box.MaxY, middle, ref quadratic, ref linear);
            axis(origin.Z, direction.Z, box.MinZ, box.MaxZ, middle, ref quadratic, ref linear);
            // On each piece the squared distance is a quadratic whose minimum lies at
            // −linear/quadratic, clamped to the piece. A zero quadratic means the distance is
            // constant there, so the piece's start serves.
            double distance = quadratic > 0 ? Math.Clamp(-linear / quadratic, first, last) : first;
            CombatPoint point = origin + direction * distance, nearest = box.Clamp(point);
            double gap = (point - nearest).LengthSquared;
            if (gap >= best)
            {
                continue;
            }
            best = gap;
            contact = nearest;
        }
        // The box contact itself, not only the path point, must also lie within reach of the
        // origin.
        return best <= radius * radius && (contact - origin).LengthSquared <= reach * reach;
    }

    static bool slab(double origin, double direction, double min, double max, ref double near, ref double far)
    {
        if (Math.Abs(direction) < 1e-12)
        {
            return origin >= min && origin <= max;
        }
        double first = (min - origin) / direction, second = (max - origin) / direction;
        if (first > second)
        {
            (first, second) = (second, first);
        }
        near = Math.Max(near, first);
        far = Math.Min(far, second);
        return near <= far;
    }

    static void addCuts(double origin, double direction, double min, double max, double reach, Span<double> cuts, ref int count)
    {
        if (Math.Abs(direction) < 1e-12)
        {
            return;
        }
        double first = (min - origin) / direction, second = (max - origin) / direction;
        if (first > 0 && first < reach)
        {
            cuts[count++] = first;
        }
        if (second > 0 && second < reach)
        {
            cuts[count++] = second;
        }
    }

    /// <summary>
    /// Adds one outside axis's terms to the squared distance (offset + direction·t)², choosing the
    /// bound from the position at the piece's middle. Example: origin 0, direction 1, slab [1,2]
    /// and middle 0.5 give offset −1, so the minimum is at t = 1.
    /// </summary>
    static void axis(double origin, double direction, double min, double max, double middle, ref double quadratic, ref double linear)
    {
        double position = origin + direction * middle;
        if (position >= min && position <= max)
        {
            return;
        }
        double offset = origin - (position < min ? min : max);
        quadratic += direction * direction;
        linear += direction * offset;
    }
}
