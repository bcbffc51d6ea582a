/*
 * Annotation tags kept as plain serializable data and drawn as AutoCAD entities. Each tag
 * remembers the handles of what it drew. Draw first erases the previous entities and their groups,
 * then creates new ones in model space and puts them in a group keyed by the tag's Guid. IsAlive
 * and IsValid check those handles against the current drawing, and the list helpers use them to
 * prune, redraw or merge tag lists.
 */
using MoreLinq;

namespace bravera.Structure.Raltevo;

public class NamedPoint
{
	public NamedPoint() { }
	public NamedPoint(string name, Point3 point) { Name = name; Point = point; }
	public string Name;
	public Point3 Point;
	public override string ToString() => $"{Name}{Point}";
}

public abstract class CustomTag
{
	public string Name = "";
	public Guid Guid = Guid.NewGuid();
	public Point3 Anchor;
	public double RotationAngle;
	public string Layer = "0";
	public string SubType;
	public List<IdHandle> Ids = new();
	/// <summary>
	/// A tag is alive while any handle still resolves, and valid only when it has at least one
	/// handle and all of them resolve.
	/// </summary>
	[XmlIgnore] public bool IsAlive => Ids.Any(i => !i.ObjectId.IsNull);
	[XmlIgnore] public bool IsValid => Ids.Count > 0 && Ids.All(i => !i.ObjectId.IsNull);
	protected abstract IEnumerable<Entity> CreateEntities();

	public void Draw()
	{
		Erase();
		Ids = CreateEntities().Pipe(e => e.Layer = Layer).ToList().AddToModelSpace().GetSerializableIdHandles();
		var group = new Group();
		((DBDictionary)App.Db.GroupDictionaryId.GetObject(OpenMode.ForWrite)).SetAt("*T" + Guid.ToString("N"), group);
		Ids.ForEach(i => group.Append(i.ObjectId));
	}
	public void Erase()
	{
		var ids = Ids.Select(i => i.ObjectId).Where(id => !id.IsNull).ToList();
		// Groups holding any of these entities are erased along with the entities themselves.
		ids.SelectMany(id => id.GetGroupIds()).Distinct().Concat(ids).Erase();
	}
	protected static IEnumerable<Entity> Texts(params Note2[] notes) => notes.Where(n => n.Text.IsNotEmpty()).Select(n => n.GetEntity());
}

public abstract class LeaderTag : CustomTag
{
	public string TextAbove;
	public string TextBelow;
	public Point3 Position;
	public TextStyle Style = new();
	public double Scale = 1;
	public bool NoLeader;
	public bool AlignTextAwayFromHorizontalCenter;
	public bool TreatTextAboveAsBlock;
	protected double TextHeight => Style.Height * Scale;
	string Above => TextAbove.IsNotEmpty() ? TextAbove : Name;

	public void SwitchLeaderType(Func<Point3, Vector3> leaderOffset)
	{
		NoLeader = !NoLeader;
		// Without a leader the text sits on the anchor; with one, the position is the anchor plus
		// the given offset.
		Position = NoLeader ? Anchor : Anchor + leaderOffset(Anchor);
	}

	protected override IEnumerable<Entity> CreateEntities()
	{
		// Texts sit 0.4 text heights above and below the shelf or anchor; a note with empty text
		// draws nothing.
		var up = Vector3.VectorBy(RotationAngle + Math.PI / 2, TextHeight * 0.4);
		if (NoLeader) return Texts(new Note2(Above, Anchor + up, NoteAlignment.BottomCenter, TextHeight, RotationAngle),
			new Note2(TextBelow ?? "", Anchor - up, NoteAlignment.TopCenter, TextHeight, RotationAngle));
		var along = Vector3.VectorBy(RotationAngle, 1);
		// When AlignTextAwayFromHorizontalCenter is set and the position lies behind the anchor
		// along the rotation direction, the shelf runs the other way.
		var side = AlignTextAwayFromHorizontalCenter && (Position - Anchor).X * along.X + (Position - Anchor).Y * along.Y < -1e-9 ? -1 : 1;
		// The shelf is long enough for the longer of the two texts and at least two text heights.
		// For example, "L=12.000" at height 2.5 and factor 0.8 gives 16, so both texts are centred
		// 8 along it.
		var width = Math.Max(Math.Max(Above.Length, (TextBelow ?? "").Length) * TextHeight * Style.WidthFactor, TextHeight * 2);
		var middle = Position + along * (side * width / 2);
		// With TreatTextAboveAsBlock set, an existing block named by the upper text is inserted
		// instead of text; if no such block exists, text is drawn.
		var block = TreatTextAboveAsBlock ? Above.GetBlockId() : ObjectId.Null;
		var above = block.IsNull ? Texts(new Note2(Above, middle + up, NoteAlignment.BottomCenter, TextHeight, RotationAngle))
			: new[] { NoDraw.Insert(block, (Point3d)(middle + up), RotationAngle, Scale) };
		return new Entity[] { new Line((Point3d)Anchor, (Point3d)Position), new Line((Point3d)Position, (Point3d)(Position + along * (side * width))) }
			.Concat(above).Concat(Texts(new Note2(TextBelow ?? "", middle - up, NoteAlignment.TopCenter, TextHeight, RotationAngle)));
	}
}

public class SimpleLeaderTag : LeaderTag { }

public class SqrtTag : LeaderTag { }

public class SpotTag : LeaderTag
{
	public double Diameter;
	protected override IEnumerable<Entity> CreateEntities()
	{
		var r = Diameter / 2 * Scale;
		var toCircle = Position - Anchor;
		// The leader stops at the circle's edge and is left out when the anchor lies inside the
		// circle. For example, diameter 6, anchor (30,0) and position (35,10) end the line near
		// (33.66,7.32).
		return new Entity[] { new Circle((Point3d)Position, Vector3d.ZAxis, r) }
			.Concat(toCircle.Length > r ? new[] { new Line((Point3d)Anchor, (Point3d)(Position - toCircle * (r / toCircle.Length))) } : new Line[0])
			.Concat(Texts(new Note2(Name, Position, NoteAlignment.MiddleCenter, TextHeight, RotationAngle) { WidthFactor = Style.WidthFactor }));
	}
}

public class BoundingBox : CustomTag
{
	public double Width;
	public double Height;
	public int BoxIndex;
	public string DrawingNumber;
	/// <summary>
	/// Returns the corners in the order bottom-left, bottom-right, top-right, top-left of a box
	/// centred on Anchor and turned by RotationAngle. The label is placed at the last corner, at
	/// one thirtieth of the height.
	/// </summary>
	public Point3[] GetBorder() => new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }
		.Select(c => Anchor + Vector3.VectorBy(RotationAngle, c.Item1 * Width / 2) + Vector3.VectorBy(RotationAngle + Math.PI / 2, c.Item2 * Height / 2)).ToArray();
	protected override IEnumerable<Entity> CreateEntities() =>
		new Entity[] { NoDraw.Pline(GetBorder().Select(p => (Point3d)p)).With(p => p.Closed = true) }
			.Concat(Texts(new Note2(DrawingNumber ?? $"{BoxIndex}", GetBorder()[3], NoteAlignment.TopLeft, Height / 30, RotationAngle)));
}

public static class CustomTagExt
{
	public static void Draw(this IEnumerable<CustomTag> tags) => tags.ToList().ForEach(t => t.Draw());
	public static void Erase(this IEnumerable<CustomTag> tags) => tags.ToList().ForEach(t => t.Erase());
	public static void EraseAndClear<T>(this List<T> tags) where T : CustomTag { tags.Erase(); tags.Clear(); }
	public static void RemoveNotAlive<T>(this List<T> tags) where T : CustomTag => tags.RemoveAll(t => !t.IsAlive);
	public static void RemoveInvalid<T>(this List<T> tags) where T : CustomTag
	{
		// Leftover entities of invalid tags are erased, those tags are removed, and every
		// remaining tag is redrawn.
		tags.Where(t => !t.IsValid).Erase();
		tags.RemoveAll(t => !t.IsValid);
		tags.Draw();
	}
	public static T FindById<T>(this IEnumerable<CustomTag> tags, IdHandle id) where T : CustomTag =>
		tags.OfType<T>().FirstOrDefault(t => t.Ids.Contains(id));
	public static void ImportCustomTags<T>(this List<T> tags, List<IdHandle> handles) where T : CustomTag
	{
		handles.Clear();
		handles.AddRange(tags.SelectMany(t => t.Ids).Where(i => !i.ObjectId.IsNull));
	}
	/// <summary>
	/// Each new tag takes over the first unused alive existing tag at the same anchor (within
	/// 0.001) that match accepts, and update decides the value kept. Unmatched existing tags are
	/// erased, all results are redrawn, and existing then holds exactly the results.
	/// </summary>
	public static void Merge<T>(this List<T> existing, List<T> newTags, Func<T, T, bool> match, Func<T, T, T> update) where T : CustomTag
	{
		var pool = existing.Where(t => t.IsAlive).ToList();
		var result = newTags.Select(n =>
		{
			var old = pool.FirstOrDefault(o => o.Anchor.AlmostEqual(n.Anchor, 0.001) && match(o, n));
			if (old == null) return n;
			pool.Remove(old);
			return update(old, n);
		}).ToList();
		pool.Erase();
		result.Draw();
		existing.Clear();
		existing.AddRange(result);
	}
}
