// Stand-in for AutoCAD (not the real product): the entities the plug-in draws, with curve math over polygons.
namespace Autodesk.AutoCAD.DatabaseServices;

public struct Extents3d { public Point3d MinPoint, MaxPoint; }

public struct Scale3d
{
	public double X;
	public Scale3d(double k) { X = k; }
}

public abstract class Entity : DBObject
{
	public string Layer = "0";
	public int ColorIndex = 256;
	internal abstract IEnumerable<Point3d> KeyPoints { get; }
	internal virtual Point3d NearestTo(Point3d p) => KeyPoints.First();
	public Extents3d GeometricExtents => new Extents3d
	{
		MinPoint = new Point3d(KeyPoints.Min(p => p.X), KeyPoints.Min(p => p.Y), 0),
		MaxPoint = new Point3d(KeyPoints.Max(p => p.X), KeyPoints.Max(p => p.Y), 0)
	};
	public virtual void TransformBy(Matrix3d m)
	{
		foreach (var f in GetType().GetFields())
			f.SetValue(this, f.GetValue(this) is Point3d p ? m.Apply(p) : f.Name == "Rotation" ? (double)f.GetValue(this) + m.Angle : f.GetValue(this));
	}
	public override string ToString() => string.Join(" ", KeyPoints);
}

public abstract class Curve : Entity
{
	internal abstract List<Point3d> Vertices { get; }
	internal override IEnumerable<Point3d> KeyPoints => Vertices;
	/// <summary>
	/// Parameters here count vertices, from 0 up to the vertex count minus one, whereas AutoCAD
	/// gives a line a length-based parameter and gives circles and arcs their angle in radians.
	/// </summary>
	public double StartParam => 0;
	public double EndParam => Vertices.Count - 1;
	public Point3d StartPoint => Vertices[0];
	public Point3d EndPoint => Vertices.Last();
	public double Length => GetDistanceAtParameter(EndParam);
	int Segment(double param) => Math.Max(0, Math.Min((int)param, Vertices.Count - 2));
	double SegmentLength(int i) => Vertices[i].DistanceTo(Vertices[i + 1]);
	public Point3d GetPointAtParameter(double param) => Vertices[Segment(param)] + GetFirstDerivative(param) * (param - Segment(param));
	public Vector3d GetFirstDerivative(double param) => Vertices[Segment(param) + 1] - Vertices[Segment(param)];
	public double GetDistanceAtParameter(double param) =>
		Enumerable.Range(0, Segment(param)).Sum(SegmentLength) + SegmentLength(Segment(param)) * (param - Segment(param));
	public Point3d GetPointAtDist(double dist)
	{
		var i = 0;
		for (; i < Vertices.Count - 2 && dist > SegmentLength(i); i++) dist -= SegmentLength(i);
		return GetPointAtParameter(i + (SegmentLength(i) == 0 ? 0 : Math.Max(0, Math.Min(1, dist / SegmentLength(i)))));
	}
	public double GetParameterAtPoint(Point3d p) => Enumerable.Range(0, Vertices.Count - 1).Select(i =>
	{
		var v = Vertices[i + 1] - Vertices[i];
		var t = v.Length == 0 ? 0 : Math.Max(0, Math.Min(1, (p - Vertices[i]).DotProduct(v) / v.DotProduct(v)));
		return (param: i + t, d: p.DistanceTo(Vertices[i] + v * t));
	}).OrderBy(x => x.d).First().param;
	public double GetDistAtPoint(Point3d p) => GetDistanceAtParameter(GetParameterAtPoint(p));
	/// <summary>
	/// Ignores extend, whereas AutoCAD extends the curve when extend is true.
	/// </summary>
	public Point3d GetClosestPointTo(Point3d p, bool extend) => GetPointAtParameter(GetParameterAtPoint(p));
	internal override Point3d NearestTo(Point3d p) => GetClosestPointTo(p, false);
	public abstract void ReverseCurve();
}

public class Line : Curve
{
	public new Point3d StartPoint, EndPoint;
	public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
	internal override List<Point3d> Vertices => new List<Point3d> { StartPoint, EndPoint };
	public override void ReverseCurve() => (StartPoint, EndPoint) = (EndPoint, StartPoint);
}

public class Circle : Curve
{
	public Point3d Center;
	public double Radius, StartAngle, EndAngle = 2 * Math.PI;
	public Circle() { }
	public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
	double Span => (EndAngle - StartAngle) - 2 * Math.PI * Math.Floor((EndAngle - StartAngle) / (2 * Math.PI)) is var s && s > 0 ? s : 2 * Math.PI;
	bool reversed;
	public override void ReverseCurve() => reversed = !reversed;
	/// <summary>
	/// Circles and arcs become 64 straight chords, so lengths and distances fall slightly short of
	/// AutoCAD's exact values.
	/// </summary>
	internal override List<Point3d> Vertices => Enumerable.Range(0, 65).Select(i => StartAngle + Span * (reversed ? 64 - i : i) / 64)
		.Select(t => Center + new Vector3d(Math.Cos(t), Math.Sin(t), 0) * Radius).ToList();
	internal override IEnumerable<Point3d> KeyPoints => Vertices.Prepend(Center);
	public override void TransformBy(Matrix3d m) { base.TransformBy(m); Radius *= m.Scale; StartAngle += m.Angle; EndAngle += m.Angle; }
	public override string ToString() => $"center {Center} r {Radius:0.###}";
}

public class Arc : Circle
{
	public Arc(Point3d center, double radius, double startAngle, double endAngle)
	{ Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
}

public class Polyline : Curve
{
	List<Point2d> points = new();
	public double ConstantWidth;
	public bool Closed;
	public int NumberOfVertices => points.Count;
	/// <summary>
	/// Bulge and widths are ignored, so every segment is straight, unlike AutoCAD, where a nonzero
	/// bulge makes the segment an arc.
	/// </summary>
	public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => points.Insert(index, pt);
	public void RemoveVertexAt(int index) => points.RemoveAt(index);
	public Point3d GetPoint3dAt(int index) => new Point3d(points[index].X, points[index].Y, 0);
	internal override List<Point3d> Vertices =>
		Enumerable.Range(0, points.Count + (Closed ? 1 : 0)).Select(i => GetPoint3dAt(i % points.Count)).ToList();
	public override void ReverseCurve() => points.Reverse();
	public override void TransformBy(Matrix3d m) => points = Vertices.Take(points.Count).Select(m.Apply).Select(p => new Point2d(p.X, p.Y)).ToList();
	public override DBObject Clone() => ((Polyline)base.Clone()).With(c => c.points = points.ToList());
	public override string ToString() => $"width {ConstantWidth:0.###} " + base.ToString();
}

public class DBText : Entity
{
	public Point3d Position;
	public Point3d AlignmentPoint => Position;
	public double Height = 2.5, Rotation, WidthFactor = 1;
	public string TextString = "";
	public ObjectId TextStyleId;
	internal override IEnumerable<Point3d> KeyPoints => new[] { Position };
	public override void TransformBy(Matrix3d m) { base.TransformBy(m); Height *= m.Scale; }
	public override string ToString() => $"{Position} h {Height:0.###} rot {Rotation * 180 / Math.PI:0.##} \"{TextString}\"";
}

public class AttributeDefinition : DBText { public string Tag; }

public class AttributeReference : AttributeDefinition
{
	public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d transform)
	{
		(Tag, Position, Height, Rotation, TextString, Layer) = (def.Tag, def.Position, def.Height, def.Rotation, def.TextString, def.Layer);
		TransformBy(transform);
	}
	public override string ToString() => $"{Tag}={TextString}";
}

public class AttributeCollection : List<AttributeReference>
{
	public void AppendAttribute(AttributeReference a) => Add(a);
}

public class BlockReference : Entity
{
	public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
	public Point3d Position;
	public double Rotation;
	public Scale3d ScaleFactors = new Scale3d(1);
	public ObjectId BlockTableRecord;
	public string Name => ((BlockTableRecord)BlockTableRecord.Obj).Name;
	public AttributeCollection AttributeCollection = new();
	public Dictionary<string, object> DynamicBlockReferencePropertyCollection = new();
	public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector()) *
		Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
	internal override IEnumerable<Point3d> KeyPoints => new[] { Position };
	public void Explode(DBObjectCollection entitySet) => entitySet.AddRange(((BlockTableRecord)BlockTableRecord.Obj)
		.Select(id => ((Entity)id.Obj.Clone()).With(e => e.TransformBy(BlockTransform))));
	public override DBObject Clone() => ((BlockReference)base.Clone()).With(c =>
	{
		c.AttributeCollection = new AttributeCollection();
		c.AttributeCollection.AddRange(AttributeCollection.Select(a => (AttributeReference)a.Clone()));
		c.DynamicBlockReferencePropertyCollection = new Dictionary<string, object>(DynamicBlockReferencePropertyCollection);
	});
	public override string ToString() => $"{Name} at {Position} rot {Rotation * 180 / Math.PI:0.##} scale {ScaleFactors.X:0.###}"
		+ string.Concat(AttributeCollection.Select(a => " " + a))
		+ string.Concat(DynamicBlockReferencePropertyCollection.Select(p => $" [{p.Key}={p.Value}]"));
}

public class RotatedDimension : Entity
{
	public double Rotation, Dimscale = 1, HorizontalRotation;
	public Point3d XLine1Point, XLine2Point, DimLinePoint;
	/// <summary>
	/// The dimension text and style are dropped, whereas AutoCAD keeps them on the dimension.
	/// </summary>
	public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle) =>
		(Rotation, XLine1Point, XLine2Point, DimLinePoint) = (rotation, xLine1Point, xLine2Point, dimLinePoint);
	internal override IEnumerable<Point3d> KeyPoints => new[] { DimLinePoint, XLine1Point, XLine2Point };
}

public class Viewport : Entity
{
	public Point3d CenterPoint, ViewTarget;
	public double Width, Height, TwistAngle, CustomScale = 1;
	internal override IEnumerable<Point3d> KeyPoints => new[] { -1, 0, 1 }.Select(k => CenterPoint + new Vector3d(Width / 2, Height / 2, 0) * k);
	public override string ToString() => $"center {CenterPoint} {Width:0.###}x{Height:0.###} view {ViewTarget} scale {CustomScale:0.####} twist {TwistAngle * 180 / Math.PI:0.##}";
}
