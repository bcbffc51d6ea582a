/*
 * Defines the data persisted with a pipeline and used in its tables: diameters, symbol nodes drawn
 * as block inserts, points where the diameter or material changes, vertex rows, point-name parsing
 * and vertex fillet geometry.
 */
namespace Raltevo.BusinessLogic;

public class PipeDiameter
{
	public const string Steel = "DN", PE = "De";
	public PipeDiameter() { }
	public PipeDiameter(string material, double diameter) { Material = material; Diameter = diameter; }
	public string Material;
	public double Diameter;
	/// <summary>
	/// A zero or negative diameter means not set, and ToString then renders an empty string instead
	/// of text such as DN100.
	/// </summary>
	public bool IsValid() => Diameter > 0;
	public override string ToString() => IsValid() ? $"{Material}{Diameter}" : "";
}

public static class PipeDiameterExt
{
	public static bool IsNone(this PipeDiameter dn) => dn == null || !dn.IsValid();
}

[XmlInclude(typeof(ReducerNode))]
public class PipelineNode : CustomTag
{
	public double Scale = 1;
	public bool IsReversed;
	[XmlIgnore] public bool IsTransit => Name == Blocks.Transition;
	[XmlIgnore] public virtual bool IsSegmentNode => IsTransit;
	/// <summary>
	/// A reversed node gets an extra π of rotation, so toggling IsReversed turns the symbol end for
	/// end.
	/// </summary>
	protected override IEnumerable<Entity> CreateEntities() => new[]
	{
		NoDraw.Insert(DrawX.GetBlockOrImportFromFile(Name), (Point3d)Anchor, RotationAngle + (IsReversed ? Math.PI : 0), Scale)
	};
}

public class ReducerNode : PipelineNode
{
	public PipeDiameter InletDN = new();
	public PipeDiameter OutletDN = new();
	/// <summary>
	/// Reducers are always segment nodes, whatever their block name.
	/// </summary>
	public override bool IsSegmentNode => true;
}

public class SectionNode
{
	public SectionNode(double distance, PipeDiameter before, PipeDiameter after) { Distance = distance; DnBefore = before; DnAfter = after; }
	/// <summary>
	/// Makes a transition point with both diameters at 0; the material goes Steel→PE, or PE→Steel
	/// when reversed.
	/// </summary>
	public SectionNode(double distance, bool reversed) : this(distance,
		new PipeDiameter(reversed ? PipeDiameter.PE : PipeDiameter.Steel, 0), new PipeDiameter(reversed ? PipeDiameter.Steel : PipeDiameter.PE, 0))
	{ IsTransit = true; }
	public double Distance { get; }
	public bool IsTransit { get; }
	public PipeDiameter DnBefore { get; }
	public PipeDiameter DnAfter { get; }
	public void SetMaterial(string material)
	{
		// A null material keeps each side's current material, while SetDiameter always writes the
		// same diameter to both sides.
		DnBefore.Material = material ?? DnBefore.Material;
		DnAfter.Material = material ?? DnAfter.Material;
	}
	public void SetDiameter(double diameter) { DnBefore.Diameter = diameter; DnAfter.Diameter = diameter; }
}

public class NodeInfo : NamedPoint
{
	public double Meters;
	public double Angle;
	public string AngleDmsString => Angle.RadianToDmsString();
	public bool IsFirst;
	public bool IsLast;
	public int RawIndex;
	/// <summary>
	/// Keys from extra override base fields with the same key, because each group keeps its last
	/// value. A bifurcation row (RawIndex -1) gets sequence 0.
	/// </summary>
	public Dictionary<string, string> GetDictionary(Dictionary<string, string> extra) => new Dictionary<string, string>
	{
		["序号"] = $"{RawIndex + 1}",
		["点名"] = Name,
		["转角"] = AngleDmsString,
		["X"] = $"{Point.X:0.000}",
		["Y"] = $"{Point.Y:0.000}"
	}.Concat(extra).GroupBy(kv => kv.Key).ToDictionary(g => g.Key, g => g.Last().Value);
}

public class PipelinePointInfo
{
	public int Index { get; set; }
	public string Name { get; set; }
	public double Meters { get; set; }
	public string PileNumber => Meters.MetersToKilometersString();
	public string Class { get; set; } = "";
	public bool IsSeperator { get; private set; }
	/// <summary>
	/// Separator rows use Index -1 and are filtered out of the point-class grid.
	/// </summary>
	public static PipelinePointInfo Seperator(string name) => new PipelinePointInfo { Name = name, Index = -1, IsSeperator = true };
}

public static class BusinessRule
{
	public static Tuple<string, int> ParsePointName(string name)
	{
		// Splits off the trailing digits: "J12" gives ("J", 12), "AB" gives ("AB", 0), and null is
		// treated as empty. A digit run too long for int makes int.Parse throw.
		var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"^(.*?)(\d*)$");
		return Tuple.Create(m.Groups[1].Value, m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value) : 0);
	}
}

public static class PipelineAlgorithm
{
	/// <summary>
	/// For each interior vertex, returns the two neighbour vectors with the counter-clockwise one
	/// first. For (0,0),(1,0),(1,1), the cross product at (1,0) is -1, so the result is ((-1,0),
	/// (1,0), (0,1)). Fewer than three points yield nothing.
	/// </summary>
	public static IEnumerable<(Vector3d, Point3d, Vector3d)> GetVertexParameters(List<Point3d> points) =>
		Enumerable.Range(1, Math.Max(0, points.Count - 2)).Select(i =>
		{
			var next = points[i + 1] - points[i];
			var previous = points[i - 1] - points[i];
			return previous.X * next.Y - previous.Y * next.X > 0 ? (next, points[i], previous) : (previous, points[i], next);
		});
}
