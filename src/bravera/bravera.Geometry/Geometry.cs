/*
 * Plain value types for points, vectors, plan rotations and coordinate systems, with conversions
 * to and from the AutoCAD geometry types. Small angle helpers and 2D intersection tests are
 * included, and rotation is kept as a single angle about Z throughout.
 */
namespace bravera.Geometry;

public struct Point3
{
	public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
	public double X;
	public double Y;
	public double Z;
	public static implicit operator Point3(Point3d p) => new Point3(p.X, p.Y, p.Z);
	public static explicit operator Point3d(Point3 p) => new Point3d(p.X, p.Y, p.Z);
	public static Point3 operator +(Point3 p, Vector3 v) => new Point3(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
	public static Point3 operator -(Point3 p, Vector3 v) => p + v * -1;
	public static Vector3 operator -(Point3 a, Point3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public double DistanceTo(Point3 p) => (this - p).Length;
	public bool AlmostEqual(Point3 p, double tolerance) => DistanceTo(p) <= tolerance;
	public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
}

public struct Vector3
{
	public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
	public double X;
	public double Y;
	public double Z;
	public static Vector3 ZAxis => new Vector3(0, 0, 1);
	public static Vector3 VectorBy(double angle, double length) => new Vector3(Math.Cos(angle) * length, Math.Sin(angle) * length, 0);
	public static explicit operator Vector3(Vector3d v) => new Vector3(v.X, v.Y, v.Z);
	public static explicit operator Vector3d(Vector3 v) => new Vector3d(v.X, v.Y, v.Z);
	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
	public static Vector3 operator *(Vector3 a, double k) => new Vector3(a.X * k, a.Y * k, a.Z * k);
	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
	public double Angle => Math.Atan2(Y, X);
}

public struct Matrix3
{
	public double Angle;
	/// <summary>
	/// Keeps only a plan angle: a rotation about a downward-pointing axis is stored as the negated
	/// angle about +Z.
	/// </summary>
	public static Matrix3 Rotation(double angle, Vector3 axis) => new Matrix3 { Angle = axis.Z < 0 ? -angle : angle };
}

public class Csys3
{
	public Csys3(Point3 origin) : this(origin, 0, 1) { }
	public Csys3(Point3 origin, Matrix3 rotation) : this(origin, rotation.Angle, 1) { }
	public Csys3(Point3 origin, double angle, double scale) { Origin = origin; Angle = angle; Scale = scale; }
	public Point3 Origin { get; }
	public double Angle { get; }
	public double Scale { get; }
}

public struct Angle
{
	public Angle(double radians) { Radians = radians; }
	public double Radians { get; }
	public double Degrees => Radians * 180 / Math.PI;
}

public static class AngleExt
{
	public static double DegreeToRadian(this int degrees) => degrees * Math.PI / 180;
	/// <summary>
	/// Folds any angle into the acute angle between two lines, from 0 to pi/2; for example, 3pi/4
	/// gives pi/4.
	/// </summary>
	public static double GetSharpAngle(this double angle) { var a = Math.Abs(angle) % Math.PI; return Math.Min(a, Math.PI - a); }
	public static string RadianToDmsString(this double radians)
	{
		// Rounds to whole seconds before splitting into parts, so pi/4 gives 162000 seconds and
		// prints as 45°00'00".
		var seconds = (int)Math.Round(Math.Abs(radians) * 180 / Math.PI * 3600);
		return $"{(radians < 0 ? "-" : "")}{seconds / 3600}°{seconds / 60 % 60:00}'{seconds % 60:00}\"";
	}
}

public static class Geometry2DAlgorithm
{
	public static Point3? SegmentIntersection(Point3 a1, Point3 a2, Point3 b1, Point3 b2)
	{
		var r = a2 - a1; var s = b2 - b1;
		var d = r.X * s.Y - r.Y * s.X;
		if (d == 0) return null;
		// t and u are the positions along each segment. For example, (0,0)-(2,0) and (1,-1)-(1,1)
		// give d=4, t=u=0.5 and the point (1,0); parallel or collinear segments, with d of 0, give
		// null.
		var t = ((b1.X - a1.X) * s.Y - (b1.Y - a1.Y) * s.X) / d;
		var u = ((b1.X - a1.X) * r.Y - (b1.Y - a1.Y) * r.X) / d;
		return t >= 0 && t <= 1 && u >= 0 && u <= 1 ? a1 + r * t : (Point3?)null;
	}
	public static double AngleOnXoY(Vector3d v) => Math.Atan2(v.Y, v.X);
	/// <summary>
	/// Uses even-odd ray casting, counting the edges crossed by a ray running right from p.
	/// Horizontal edges fail the first test, so their zero Y difference is never divided by.
	/// </summary>
	public static bool IsPointIn(Point3[] polygon, Point3 p) => polygon
		.Select((a, i) => (a, b: polygon[(i + 1) % polygon.Length]))
		.Count(e => (e.a.Y > p.Y) != (e.b.Y > p.Y) && p.X < (e.b.X - e.a.X) * (p.Y - e.a.Y) / (e.b.Y - e.a.Y) + e.a.X) % 2 == 1;
}
