/*
 * Drawing primitives that turn into AutoCAD entities, plus block templates built from them.
 * GroupTemplate2 writes its objects into a new block definition, replacing any of the same name.
 * GroupInstance2 describes a placed copy with attribute values and dynamic properties, which
 * DrawBlockReferences inserts into the current space.
 */
using MoreLinq;

namespace bravera.Structure.Element;

public class TextStyle
{
	public double Height = 2.5;
	public double WidthFactor = 0.8;
}

public enum NoteAlignment { TopLeft, MiddleLeft, BottomLeft, TopCenter, MiddleCenter, BottomCenter, TopRight, MiddleRight, BottomRight }

public abstract class DrawingObject2
{
	public abstract Entity GetEntity();
}

public class Line2 : DrawingObject2
{
	public Line2(Point3 start, Point3 end) { Start = start; End = end; }
	public Point3 Start { get; }
	public Point3 End { get; }
	public override Entity GetEntity() => new Line((Point3d)Start, (Point3d)End);
}

public class Note2 : DrawingObject2
{
	public Note2(string text, Point3 location, NoteAlignment alignment, double height = 2.5, double rotation = 0)
	{ Text = text; Location = location; Alignment = alignment; Height = height; Rotation = rotation; }
	public string Text { get; }
	public Point3 Location { get; }
	public NoteAlignment Alignment { get; }
	public double Height { get; }
	public double Rotation { get; }
	public double WidthFactor = 0.8;
	/// <summary>
	/// Moves the text start so the chosen point of a box, estimated as characters × height × width
	/// factor, sits at Location. The alignment's column (index/3) shifts along the text and its row
	/// (index%3) shifts down. For example, "DN100" at height 2.5, factor 0.8 and BottomCenter moves
	/// 5 back along the text and not at all across it.
	/// </summary>
	public Point3 TextLocation => Location + Vector3.VectorBy(Rotation, -Text.Length * Height * WidthFactor * ((int)Alignment / 3) / 2)
		+ Vector3.VectorBy(Rotation + System.Math.PI / 2, -Height * (2 - (int)Alignment % 3) / 2);
	public override Entity GetEntity() => new DBText { Position = (Point3d)TextLocation, Height = Height, Rotation = Rotation, WidthFactor = WidthFactor, TextString = Text };
}

public class GroupTemplate2
{
	public GroupTemplate2(string name, DrawingObject2[] objects) { Name = name; Objects = objects; }
	public string Name { get; }
	public DrawingObject2[] Objects { get; }
	public IdHandle DrawBlockTableRecord(double textHeight, double widthFactor, ObjectId textStyle, string layer, bool notesAsText)
	{
		var block = new BlockTableRecord { Name = Name };
		var table = (SymbolTable)App.Db.BlockTableId.GetObject(OpenMode.ForWrite);
		// Any block with this name is removed first, so redrawing a template replaces its
		// definition.
		if (table.Has(Name)) table.Remove(Name);
		table.Add(block);
		foreach (var o in Objects)
		{
			// With notesAsText false, each note becomes an attribute definition whose tag is the
			// note text, with an empty default value.
			var e = o is Note2 n && !notesAsText
				? new AttributeDefinition { Tag = n.Text, TextString = "", Position = (Point3d)n.TextLocation, Height = textHeight, WidthFactor = widthFactor, TextStyleId = textStyle }
				: o.GetEntity();
			e.Layer = layer;
			block.AppendEntity(e);
		}
		return block.ObjectId;
	}
}

public class GroupInstance2
{
	public GroupInstance2(IdHandle block, Csys3 csys, Dictionary<string, string> attributes = null, Dictionary<string, object> dynamicProperties = null)
	{ Block = block; Csys = csys; Attributes = attributes ?? new Dictionary<string, string>(); DynamicProperties = dynamicProperties; }
	public IdHandle Block { get; }
	public Csys3 Csys { get; }
	public Dictionary<string, string> Attributes { get; }
	public Dictionary<string, object> DynamicProperties { get; }
}

public static class ElementExt
{
	public static IEnumerable<Entity> GetEntities(this IEnumerable<DrawingObject2> objects) => objects.Select(o => o.GetEntity());
	public static List<ObjectId> DrawObjects(this IEnumerable<DrawingObject2> objects, string layer) =>
		objects.GetEntities().Pipe(e => e.Layer = layer).AddToCurrentSpace();
	/// <summary>
	/// Pairs points two at a time without overlap (p0-p1, p2-p3); a final unpaired point is
	/// dropped.
	/// </summary>
	public static IEnumerable<Line2> GetInterlinkingLines(this IEnumerable<Point3> points) => points.Batch(2).Select(b => b.ToArray()).Where(b => b.Length == 2).Select(b => new Line2(b[0], b[1]));
	/// <summary>
	/// Marks p with a red cross of two diagonal lines, each reaching one unit out along both axes.
	/// </summary>
	public static List<ObjectId> Show(this Point3 p) => new[] { new Line2(p - new Vector3(1, 1, 0), p + new Vector3(1, 1, 0)), new Line2(p - new Vector3(1, -1, 0), p + new Vector3(1, -1, 0)) }
		.GetEntities().Pipe(e => e.ColorIndex = 1).AddToCurrentSpace();
	public static List<ObjectId> DrawBlockReferences(this IEnumerable<GroupInstance2> groups, string layer) => groups.Select(g =>
	{
		var br = NoDraw.Insert(g.Block, (Point3d)g.Csys.Origin, g.Csys.Angle, g.Csys.Scale);
		br.Layer = layer;
		// Only attributes whose tag has a value in the dictionary are filled; the others keep
		// their defaults.
		br.AttributeCollection.Where(a => g.Attributes.ContainsKey(a.Tag)).ForEach(a => a.TextString = g.Attributes[a.Tag]);
		var id = br.AddToCurrentSpace();
		// Dynamic properties are set only after the reference is added, because that step opens it
		// by id.
		g.DynamicProperties?.SetDynamicBlockReferenceAttributes(id);
		return id;
	}).ToList();
}
