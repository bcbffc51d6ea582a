/*
 * Thin wrappers over the AutoCAD API used across the program. App gives the active document,
 * database and editor, so every helper here acts on whichever drawing is active at call time.
 * Interaction turns editor prompts into nullable or sentinel results, and DbExt runs database
 * reads and writes in short transactions. IdHandle stores an object as its hex handle string, so
 * references can be serialized and resolved again later.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace bravera.AutoCAD;

public static class App
{
	public static Document Doc => Application.DocumentManager.MdiActiveDocument;
	public static Database Db => Doc.Database;
	public static Editor Ed => Doc.Editor;
}

public static class Info
{
	public static string CurrentLayoutName => (string)Application.GetSystemVariable("CTAB");
}

public static class AlertExt
{
	public static Action AlertAction(string message) => () => Application.ShowAlertDialog(message);
}

public static class AcadFormExt
{
	/// <summary>
	/// Returns the dialog result; onOk runs only when the user confirms with OK.
	/// </summary>
	public static DialogResult ShowModalDialog<TForm>(TForm form, Action<TForm> onOk = null) where TForm : Form
	{
		var result = Application.ShowModalDialog(form);
		if (result == DialogResult.OK) onOk?.Invoke(form);
		return result;
	}
	/// <summary>
	/// If the dialog is not confirmed with OK, the result stays default(TResult).
	/// </summary>
	public static TResult ShowModalDialog<TForm, TResult>(TForm form, Func<TForm, TResult> onOk) where TForm : Form
	{
		var result = default(TResult);
		ShowModalDialog<TForm>(form, f => { result = onOk(f); });
		return result;
	}
}

public static class Interaction
{
	public static Point3d? GetPoint(string message)
	{
		var r = App.Ed.GetPoint(message);
		// A cancelled or failed prompt gives null rather than a point.
		return r.Status == PromptStatus.OK ? r.Value : (Point3d?)null;
	}
	public static string GetString(string message) => App.Ed.GetString(message).StringResult;
	public static double GetAngle(string message)
	{
		var r = App.Ed.GetAngle(message);
		return r.Status == PromptStatus.OK ? r.Value : double.NaN;
	}
	public static (ObjectId Id, Point3d Point)? GetPick(string message, Type type = null)
	{
		var r = App.Ed.GetEntity(message, type);
		// Returns both the picked entity and the point clicked on it, or null when nothing was
		// picked.
		return r.Status == PromptStatus.OK ? (r.ObjectId, r.PickedPoint) : ((ObjectId, Point3d)?)null;
	}
	public static ObjectId GetEntity(string message, Type type = null, bool exactMatch = false) =>
		GetPick(message, type)?.Id ?? ObjectId.Null;
	/// <summary>
	/// Returns an empty array instead of null when the selection gives no value.
	/// </summary>
	public static ObjectId[] GetSelection(string message) => App.Ed.GetSelection(message).Value ?? new ObjectId[0];
	/// <summary>
	/// The view is centred on the box's midpoint and is margin times its size, with each side at
	/// least 0.001. For example, (0,0)-(100,50) with margin 1.1 gives centre (50,25) and a 110 by
	/// 55 view.
	/// </summary>
	public static void Zoom(Point3d min, Point3d max, double margin = 1.1) => App.Ed.SetCurrentView(new ViewTableRecord
	{
		CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2),
		Width = Math.Max(max.X - min.X, 1e-3) * margin,
		Height = Math.Max(max.Y - min.Y, 1e-3) * margin
	});
	/// <summary>
	/// Shows a 100 metre square around p by converting 50 metres each way into drawing units. For
	/// example, with 0.001 metres per unit the window reaches 50000 units from p.
	/// </summary>
	public static void ZoomPoint(Point3d p, double lengthUnitToMeters) =>
		Zoom(p - new Vector3d(50, 50, 0) * (1 / lengthUnitToMeters), p + new Vector3d(50, 50, 0) * (1 / lengthUnitToMeters), 1);
	public static void ZoomExtents()
	{
		// Collects the extents of every entity in the current space; if there are none, the view
		// is left unchanged.
		var e = ((BlockTableRecord)App.Db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Select(id => ((Entity)id.GetObject(OpenMode.ForRead)).GeometricExtents).ToList();
		if (e.Count > 0) Zoom(new Point3d(e.Min(x => x.MinPoint.X), e.Min(x => x.MinPoint.Y), 0), new Point3d(e.Max(x => x.MaxPoint.X), e.Max(x => x.MaxPoint.Y), 0));
	}
}

public class IdHandle
{
	public string Handle { get; set; }
	/// <summary>
	/// Parses the hex handle and resolves it in the active database on every access, so the same
	/// IdHandle maps to an object in whichever drawing is current.
	/// </summary>
	public ObjectId ObjectId => App.Db.GetObjectId(false, new Handle(Convert.ToInt64(Handle, 16)), 0);
	public static implicit operator IdHandle(ObjectId id) => new IdHandle { Handle = id.Handle.ToString() };
	public static implicit operator ObjectId(IdHandle h) => h.ObjectId;
	/// <summary>
	/// Equality and hashing use only the handle string, which lets lists of IdHandle be searched
	/// with Contains.
	/// </summary>
	public override bool Equals(object o) => o is IdHandle h && h.Handle == Handle;
	public override int GetHashCode() => Handle.GetHashCode();
	public override string ToString() => Handle;
}

public class FlexDataStore
{
	readonly Database db;
	public FlexDataStore(Database db) { this.db = db; }
	public void SetValue(string key, string value) => db.NamedObjectsDictionary[key] = value;
	public System.Collections.Generic.IEnumerable<string> Keys => db.NamedObjectsDictionary.Keys.ToList();
	public string GetValue(string key) => db.NamedObjectsDictionary.TryGetValue(key, out var v) ? v : null;
}

public class FilterList
{
	public List<Type> Types { get; } = new();
	public string LayerName { get; private set; }
	public static FilterList Create() => new FilterList();
	public FilterList AddType(Type type) { Types.Add(type); return this; }
	public FilterList Layer(string layer) { LayerName = layer; return this; }
}

public static class QuickSelection
{
	/// <summary>
	/// Only entities in model space are checked. An empty type list accepts any type, and a null
	/// layer name accepts any layer; each entity is opened in its own transaction.
	/// </summary>
	public static IEnumerable<ObjectId> SelectAll(FilterList filter) => App.Db.ModelSpaceId().AMap((BlockTableRecord b) => b.Cast<ObjectId>().ToList())
		.Where(id => id.AMap((Entity e) => (filter.Types.Count == 0 || filter.Types.Any(t => t.IsInstanceOfType(e))) && (filter.LayerName == null || e.Layer == filter.LayerName)));
}

public static class LayoutExt
{
	public static ObjectId CreateLayout(string name, string paper)
	{
		// An existing layout with this name is reused; either way it becomes the current layout.
		var id = LayoutManager.Current.GetLayoutId(name);
		if (id.IsNull) id = LayoutManager.Current.CreateLayout(name);
		LayoutManager.Current.CurrentLayout = name;
		return id;
	}
}

public static class NoDraw
{
	public static Line Line(Point3d start, Point3d end) => new Line(start, end);
	public static Polyline Pline(IEnumerable<Point3d> points) => new Polyline().SetPoints(points);
	/// <summary>
	/// Builds a block reference, not yet added to the database, with uniform scale. One attribute
	/// reference is added for each attribute definition in the block, placed through the
	/// reference's transform.
	/// </summary>
	public static BlockReference Insert(ObjectId block, Point3d position, double rotation, double scale)
	{
		var br = new BlockReference(position, block) { Rotation = rotation, ScaleFactors = new Scale3d(scale) };
		foreach (var def in block.GetBlockAttributeDefinitions())
			br.AttributeCollection.AppendAttribute(new AttributeReference().With(a => a.SetAttributeFromBlock(def, br.BlockTransform)));
		return br;
	}
}

public static class BlockExt
{
	static ObjectId Import(string blockName, string dwg, string sourceBlock)
	{
		if (!File.Exists(dwg)) throw new FileNotFoundException($"找不到图形文件 {dwg}");
		using (var source = new Database(false, true))
		{
			// The file is read into a separate database, and the block is copied from it into the
			// active database.
			source.ReadDwgFile(dwg, FileShare.Read, true, "");
			return App.Db.Insert(sourceBlock, blockName, source, true);
		}
	}
	/// <summary>
	/// Both methods return the block already present under this name without reading the file.
	/// BlockOfDwg passes no source block name to Import, while BlockInDwg passes the same name.
	/// </summary>
	public static ObjectId BlockOfDwg(string blockName, string dwg) =>
		blockName.GetBlockId().IsNull ? Import(blockName, dwg, null) : blockName.GetBlockId();
	public static ObjectId BlockInDwg(string blockName, string dwg) =>
		blockName.GetBlockId().IsNull ? Import(blockName, dwg, blockName) : blockName.GetBlockId();
	public static ObjectId GetBlockId(this string name) =>
		App.Db.BlockTableId.FindRecord(name);
	public static List<AttributeDefinition> GetBlockAttributeDefinitions(this ObjectId block) =>
		block.AMap((BlockTableRecord b) => b.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<AttributeDefinition>().ToList());
	public static void SetDynamicBlockReferenceAttributes(this Dictionary<string, object> values, ObjectId blockReference) =>
		blockReference.AWith((BlockReference br) => values.ToList().ForEach(p => br.DynamicBlockReferencePropertyCollection[p.Key] = p.Value));
}

public static class DbExt
{
	public static FlexDataStore FlexDataStore(this Database db) => new FlexDataStore(db);
	public static ObjectId ModelSpaceId(this Database db) => db.BlockTableId.GetSymbolTableRecordDictionary()[BlockTableRecord.ModelSpace];
	public static Dictionary<string, ObjectId> GetSymbolTableRecordDictionary(this ObjectId table) =>
		table.AMap((DBDictionary t) => t.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
	public static ObjectId GetTextStyleId(this string name) =>
		App.Db.TextStyleTableId.FindRecord(name);
	/// <summary>
	/// The lookup by name ignores case and returns ObjectId.Null when the name is absent.
	/// </summary>
	public static ObjectId FindRecord(this ObjectId table, string name) =>
		table.GetSymbolTableRecordDictionary().TryGetValue(name, out var id) ? id : ObjectId.Null;
	public static ObjectId AddTo(this Entity e, ObjectId space)
	{
		// Each call opens and commits its own transaction, so adding many entities commits once
		// per entity.
		using (var tr = App.Db.TransactionManager.StartTransaction())
		{
			var id = ((BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite)).AppendEntity(e);
			tr.AddNewlyCreatedDBObject(e, true);
			tr.Commit();
			return id;
		}
	}
	public static ObjectId AddToCurrentSpace(this Entity e) => e.AddTo(App.Db.CurrentSpaceId);
	public static List<ObjectId> AddToCurrentSpace(this IEnumerable<Entity> es) => es.Select(AddToCurrentSpace).ToList();
	public static List<ObjectId> AddToModelSpace(this IEnumerable<Entity> es) => es.Select(e => e.AddTo(App.Db.ModelSpaceId())).ToList();

	public static R Transaction<T, R>(this IEnumerable<ObjectId> ids, Func<R> defaultValue, Func<Database, Transaction, T[], R> f, OpenMode mode = OpenMode.ForRead) where T : DBObject
	{
		using (var tr = App.Db.TransactionManager.StartTransaction())
		{
			// Null and erased ids are skipped, and objects of other types are dropped. If nothing
			// remains, defaultValue supplies the result and f is not called; the transaction is
			// committed in read mode too.
			var objects = ids.Where(id => !id.IsNull && !id.IsErased).Select(id => tr.GetObject(id, mode)).OfType<T>().ToArray();
			var result = objects.Length == 0 ? defaultValue() : f(App.Db, tr, objects);
			tr.Commit();
			return result;
		}
	}
	public static IEnumerable<R> ASelect<T, R>(this IEnumerable<ObjectId> ids, Func<T, R> map, OpenMode mode = OpenMode.ForRead) where T : DBObject =>
		ids.Transaction(() => new R[0], (Database db, Transaction tr, T[] xs) => xs.Select(map).ToArray(), mode);
	/// <summary>
	/// Yields default(R) when the id is null, erased or not a T; for example, false for a predicate
	/// or ObjectId.Null for an id.
	/// </summary>
	public static R AMap<T, R>(this ObjectId id, Func<T, R> map) where T : DBObject => new[] { id }.ASelect(map).FirstOrDefault();
	public static void AWith<T>(this ObjectId id, Action<T> action) where T : DBObject => id.AMap((T x) => { action(x); return 0; });
	public static void Erase(this IEnumerable<ObjectId> ids) => ids.Transaction(() => 0, (Database db, Transaction tr, DBObject[] xs) => { xs.ToList().ForEach(x => x.Erase()); return 0; }, OpenMode.ForWrite);

	/// <summary>
	/// Scans every group in the drawing and keeps those whose entities include this id.
	/// </summary>
	public static List<ObjectId> GetGroupIds(this ObjectId id) => App.Db.GroupDictionaryId.GetSymbolTableRecordDictionary().Values
		.Where(g => g.AMap((Group x) => x.GetAllEntityIds().Contains(id))).ToList();
	public static List<IdHandle> GetSerializableIdHandles(this IEnumerable<ObjectId> ids) => ids.Select(id => (IdHandle)id).ToList();
	public static IEnumerable<Point3d> GetPolyPoints(this ObjectId pline) =>
		pline.AMap((Polyline p) => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt).ToList());
	/// <summary>
	/// Replaces the vertices in order, dropping Z and using zero bulge and widths.
	/// </summary>
	public static Polyline SetPoints(this Polyline pl, IEnumerable<Point3d> points)
	{
		while (pl.NumberOfVertices > 0) pl.RemoveVertexAt(0);
		foreach (var p in points) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
		return pl;
	}
	/// <summary>
	/// Returns one point per whole parameter from start to end, which for a polyline are its
	/// vertices. For example, start 0 and end 2 give points at 0, 1 and 2.
	/// </summary>
	public static List<Point3d> GetPointsByParam(this Curve c) =>
		Enumerable.Range(0, (int)(c.EndParam - c.StartParam) + 1).Select(i => c.GetPointAtParameter(c.StartParam + i)).ToList();
	/// <summary>
	/// Takes the whole part of the parameter at p, capped at the last segment. For example, the end
	/// point of a curve with end parameter 2 gets index 1 rather than 2.
	/// </summary>
	public static int GetSegmentIndex(this Curve c, Point3d p) => Math.Min((int)c.GetParameterAtPoint(p), (int)c.EndParam - 1);
}
