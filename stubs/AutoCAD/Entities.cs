// Stand-in for AutoCAD (not the real product): the entities the plug-in draws. Curves keep AutoCAD's
// curve math (parameters, distances, closest points); polylines are straight-segmented and arcs and
// circles are measured along a fine polygon, which is all a stand-in needs.

namespace Autodesk.AutoCAD.DatabaseServices
{
	public struct Extents3d
	{
		public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
		public Point3d MinPoint { get; }
		public Point3d MaxPoint { get; }
	}

	public struct Scale3d
	{
		public Scale3d(double k) { X = k; }
		public double X { get; }
	}

	public abstract class Entity : DBObject
	{
		public string Layer = "0";
		public int ColorIndex = 256;
		internal abstract IEnumerable<Point3d> KeyPoints { get; }
		internal virtual Point3d NearestTo(Point3d p) => KeyPoints.First();
		public Extents3d GeometricExtents => new Extents3d(
			new Point3d(KeyPoints.Min(p => p.X), KeyPoints.Min(p => p.Y), 0),
			new Point3d(KeyPoints.Max(p => p.X), KeyPoints.Max(p => p.Y), 0));
		public abstract void TransformBy(Matrix3d m);
		public override string ToString() => string.Join(" ", KeyPoints);
	}

	public abstract class Curve : Entity
	{
		internal abstract List<Point3d> Vertices { get; }
		internal override IEnumerable<Point3d> KeyPoints => Vertices;
		public double StartParam => 0;
		public double EndParam => Vertices.Count - 1;
		public Point3d StartPoint => Vertices[0];
		public Point3d EndPoint => Vertices[Vertices.Count - 1];
		public double Length => GetDistanceAtParameter(EndParam);
		int Segment(double param) => Math.Max(0, Math.Min((int)Math.Floor(param), Vertices.Count - 2));
		public Point3d GetPointAtParameter(double param)
		{
			var i = Segment(param);
			return Vertices[i] + (Vertices[i + 1] - Vertices[i]) * (param - i);
		}
		public Vector3d GetFirstDerivative(double param) { var i = Segment(param); return Vertices[i + 1] - Vertices[i]; }
		public double GetDistanceAtParameter(double param)
		{
			var i = Segment(param);
			return Enumerable.Range(0, i).Sum(k => Vertices[k].DistanceTo(Vertices[k + 1])) + Vertices[i].DistanceTo(Vertices[i + 1]) * (param - i);
		}
		public double GetParameterAtDistance(double dist)
		{
			var i = 0;
			for (; i < Vertices.Count - 2 && dist > Vertices[i].DistanceTo(Vertices[i + 1]); i++) dist -= Vertices[i].DistanceTo(Vertices[i + 1]);
			var len = Vertices[i].DistanceTo(Vertices[i + 1]);
			return i + (len == 0 ? 0 : Math.Max(0, Math.Min(1, dist / len)));
		}
		public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));
		public double GetParameterAtPoint(Point3d p) => Enumerable.Range(0, Vertices.Count - 1).Select(i =>
		{
			var v = Vertices[i + 1] - Vertices[i];
			var t = v.Length == 0 ? 0 : Math.Max(0, Math.Min(1, (p - Vertices[i]).DotProduct(v) / v.DotProduct(v)));
			return (param: i + t, d: p.DistanceTo(Vertices[i] + v * t));
		}).OrderBy(x => x.d).First().param;
		public double GetDistAtPoint(Point3d p) => GetDistanceAtParameter(GetParameterAtPoint(p));
		public Point3d GetClosestPointTo(Point3d p, bool extend) => GetPointAtParameter(GetParameterAtPoint(p));
		internal override Point3d NearestTo(Point3d p) => GetClosestPointTo(p, false);
		public virtual void ReverseCurve() => throw new InvalidOperationException("eNotApplicable");
	}

	public class Line : Curve
	{
		public Line() { }
		public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
		public new Point3d StartPoint;
		public new Point3d EndPoint;
		internal override List<Point3d> Vertices => new List<Point3d> { StartPoint, EndPoint };
		public override void ReverseCurve() { var s = StartPoint; StartPoint = EndPoint; EndPoint = s; }
		public override void TransformBy(Matrix3d m) { StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); }
	}

	public class Circle : Curve
	{
		public Circle() { }
		public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
		public Point3d Center;
		public double Radius;
		protected virtual (double, double) Span => (0, 2 * Math.PI);
		internal override List<Point3d> Vertices
		{
			get
			{
				var (a, b) = Span;
				if (b < a) b += 2 * Math.PI;
				return Enumerable.Range(0, 65).Select(i => a + (b - a) * i / 64)
					.Select(t => Center + new Vector3d(Math.Cos(t), Math.Sin(t), 0) * Radius).ToList();
			}
		}
		internal override IEnumerable<Point3d> KeyPoints => new[] { Center }.Concat(Vertices);
		public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); Radius *= m.Scale; }
		public override string ToString() => $"center {Center} r {Radius:0.###}";
	}

	public class Arc : Circle
	{
		public Arc() { }
		public Arc(Point3d center, double radius, double startAngle, double endAngle)
		{ Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
		public double StartAngle;
		public double EndAngle;
		protected override (double, double) Span => (StartAngle, EndAngle);
		public override void TransformBy(Matrix3d m) { base.TransformBy(m); StartAngle += m.Angle; EndAngle += m.Angle; }
	}

	public class Polyline : Curve
	{
		readonly List<Point2d> points = new List<Point2d>();
		public double Elevation;
		public double ConstantWidth;
		public bool Closed;
		public int NumberOfVertices => points.Count;
		public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => points.Insert(index, pt);
		public void RemoveVertexAt(int index) => points.RemoveAt(index);
		public Point3d GetPoint3dAt(int index) => new Point3d(points[index].X, points[index].Y, Elevation);
		internal override List<Point3d> Vertices =>
			Enumerable.Range(0, points.Count + (Closed ? 1 : 0)).Select(i => GetPoint3dAt(i % points.Count)).ToList();
		public override void ReverseCurve() => points.Reverse();
		public override void TransformBy(Matrix3d m)
		{
			for (var i = 0; i < points.Count; i++) { var p = m.Apply(GetPoint3dAt(i)); points[i] = new Point2d(p.X, p.Y); }
		}
		public override DBObject Clone() { var c = (Polyline)base.Clone(); c.points.Clear(); c.points.AddRange(points); return c; }
		public override string ToString() => $"width {ConstantWidth:0.###} " + base.ToString();
	}

	public class DBText : Entity
	{
		public Point3d Position;
		public Point3d AlignmentPoint => Position;
		public double Height = 2.5;
		public double Rotation;
		public double WidthFactor = 1;
		public string TextString = "";
		public ObjectId TextStyleId;
		internal override IEnumerable<Point3d> KeyPoints => new[] { Position };
		public override void TransformBy(Matrix3d m) { Position = m.Apply(Position); Height *= m.Scale; Rotation += m.Angle; }
		public override string ToString() => $"{Position} h {Height:0.###} rot {Rotation * 180 / Math.PI:0.##} \"{TextString}\"";
	}

	public class AttributeDefinition : DBText
	{
		public string Tag;
	}

	public class AttributeReference : DBText
	{
		public string Tag;
		public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d transform)
		{
			Tag = def.Tag; Position = def.Position; Height = def.Height; Rotation = def.Rotation; TextString = def.TextString; Layer = def.Layer;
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
		public AttributeCollection AttributeCollection = new AttributeCollection();
		public Dictionary<string, object> DynamicBlockReferencePropertyCollection = new Dictionary<string, object>();
		public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector()) *
			Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
		internal override IEnumerable<Point3d> KeyPoints => new[] { Position };
		public override void TransformBy(Matrix3d m)
		{
			Position = m.Apply(Position); Rotation += m.Angle; ScaleFactors = new Scale3d(ScaleFactors.X * m.Scale);
			AttributeCollection.ForEach(a => a.TransformBy(m));
		}
		public void Explode(DBObjectCollection entitySet) => entitySet.AddRange(((BlockTableRecord)BlockTableRecord.Obj)
			.Select(id => (Entity)id.Obj.Clone()).Select(e => { e.TransformBy(BlockTransform); return e; }));
		public override DBObject Clone()
		{
			var c = (BlockReference)base.Clone();
			c.AttributeCollection = new AttributeCollection();
			c.AttributeCollection.AddRange(AttributeCollection.Select(a => (AttributeReference)a.Clone()));
			c.DynamicBlockReferencePropertyCollection = new Dictionary<string, object>(DynamicBlockReferencePropertyCollection);
			return c;
		}
		public override string ToString() => $"{Name} at {Position} rot {Rotation * 180 / Math.PI:0.##} scale {ScaleFactors.X:0.###}"
			+ string.Concat(AttributeCollection.Select(a => " " + a))
			+ string.Concat(DynamicBlockReferencePropertyCollection.Select(p => $" [{p.Key}={p.Value}]"));
	}

	public class RotatedDimension : Entity
	{
		public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
		{
			Rotation = rotation; XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint;
			DimensionText = dimensionText; DimensionStyle = dimensionStyle;
		}
		public double Rotation;
		public Point3d XLine1Point;
		public Point3d XLine2Point;
		public Point3d DimLinePoint;
		public string DimensionText;
		public ObjectId DimensionStyle;
		public double Dimscale = 1;
		public double HorizontalRotation;
		internal override IEnumerable<Point3d> KeyPoints => new[] { DimLinePoint, XLine1Point, XLine2Point };
		public override void TransformBy(Matrix3d m)
		{ XLine1Point = m.Apply(XLine1Point); XLine2Point = m.Apply(XLine2Point); DimLinePoint = m.Apply(DimLinePoint); Rotation += m.Angle; }
	}

	public class Viewport : Entity
	{
		public Point3d CenterPoint;
		public double Width;
		public double Height;
		public Point2d ViewCenter;
		public Point3d ViewTarget;
		public double TwistAngle;
		public double CustomScale = 1;
		public bool On;
		internal override IEnumerable<Point3d> KeyPoints => new[] { CenterPoint,
			CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
		public override void TransformBy(Matrix3d m) => CenterPoint = m.Apply(CenterPoint);
		public override string ToString() => $"center {CenterPoint} {Width:0.###}x{Height:0.###} view ({ViewTarget.X + ViewCenter.X:0.###},{ViewTarget.Y + ViewCenter.Y:0.###}) scale {CustomScale:0.####} twist {TwistAngle * 180 / Math.PI:0.##}";
	}
}
