// Stand-in for AutoCAD (not the real product): the Autodesk.AutoCAD.Geometry types the plug-in calls.

namespace Autodesk.AutoCAD.Geometry;

public struct Point2d
{
	public double X, Y;
	public Point2d(double x, double y) { X = x; Y = y; }
}

public struct Point3d
{
	public double X, Y, Z;
	public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
	public static Point3d Origin => new Point3d();
	public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
	public static Point3d operator -(Point3d p, Vector3d v) => p + -v;
	public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public double DistanceTo(Point3d p) => (this - p).Length;
	public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
	public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
}

public struct Vector3d
{
	public double X, Y, Z;
	public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
	public static Vector3d ZAxis => new Vector3d(0, 0, 1);
	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
	public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
	public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3d operator -(Vector3d a, Vector3d b) => a + -b;
	public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
	public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.X * k, a.Y * k, a.Z * k);
	public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
}

public struct Matrix3d
{
	/// <summary>
	/// Holds only a 2D affine map of X and Y and leaves Z unchanged, so the axis passed to Rotation
	/// is ignored, unlike AutoCAD's full 4x4 matrix.
	/// </summary>
	double a, b, c, d, tx, ty;
	public static Matrix3d Displacement(Vector3d v) => new Matrix3d { a = 1, d = 1, tx = v.X, ty = v.Y };
	public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center) =>
		Displacement(center.GetAsVector()) * new Matrix3d { a = Math.Cos(angle), b = -Math.Sin(angle), c = Math.Sin(angle), d = Math.Cos(angle) } * Displacement(-center.GetAsVector());
	public static Matrix3d Scaling(double k, Point3d center) =>
		Displacement(center.GetAsVector()) * new Matrix3d { a = k, d = k } * Displacement(-center.GetAsVector());
	public static Matrix3d operator *(Matrix3d m, Matrix3d n) => new Matrix3d
	{
		a = m.a * n.a + m.b * n.c, b = m.a * n.b + m.b * n.d, c = m.c * n.a + m.d * n.c, d = m.c * n.b + m.d * n.d,
		tx = m.a * n.tx + m.b * n.ty + m.tx, ty = m.c * n.tx + m.d * n.ty + m.ty
	};
	internal Point3d Apply(Point3d p) => new Point3d(a * p.X + b * p.Y + tx, c * p.X + d * p.Y + ty, p.Z);
	internal double Scale => Math.Sqrt(a * a + c * c);
	internal double Angle => Math.Atan2(c, a);
}

static class StubExt
{
	internal static T With<T>(this T x, Action<T> action) { action(x); return x; }
}
