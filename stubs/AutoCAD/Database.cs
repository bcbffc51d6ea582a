// Stand-in for AutoCAD (not the real product): the drawing database; ReadDwgFile reads the stand-in's drawing text.
using System.Collections;
using System.Globalization;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead, ForWrite }

public struct Handle
{
	public long Value;
	public Handle(long value) { Value = value; }
	public override string ToString() => Value.ToString("X");
}

public struct ObjectId
{
	internal DBObject Obj;
	internal ObjectId(DBObject o) { Obj = o; }
	public static ObjectId Null => new ObjectId();
	public bool IsNull => Obj == null;
	public bool IsErased => Obj?.IsErased ?? true;
	public Handle Handle => Obj?.Handle ?? new Handle();
	/// <summary>
	/// Ignores the open mode and returns the object even when it is erased, whereas AutoCAD throws
	/// when an erased object is opened without asking for erased objects.
	/// </summary>
	public DBObject GetObject(OpenMode mode) => Obj;
	public override bool Equals(object o) => o is ObjectId id && id.Obj == Obj;
	public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
	public static bool operator ==(ObjectId a, ObjectId b) => a.Obj == b.Obj;
	public static bool operator !=(ObjectId a, ObjectId b) => a.Obj != b.Obj;
	public override string ToString() => $"({Handle})";
}

public class DBObject
{
	public ObjectId ObjectId => new ObjectId(this);
	public Handle Handle;
	public Database Database;
	public ObjectId OwnerId;
	public bool IsErased;
	public void Erase() => IsErased = true;
	public virtual DBObject Clone() => ((DBObject)MemberwiseClone()).With(o => (o.Database, o.IsErased) = (null, false));
}

public class DBObjectCollection : List<DBObject> { }

public class DBDictionary : DBObject, IEnumerable<KeyValuePair<string, ObjectId>>
{
	readonly Dictionary<string, ObjectId> items = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
	public ObjectId SetAt(string key, DBObject value)
	{
		if (value.Database == null) Database.Add(value);
		value.OwnerId = ObjectId;
		return items[key] = value.ObjectId;
	}
	public bool Contains(string key) => items.TryGetValue(key, out var id) && !id.IsErased;
	public ObjectId GetAt(string key) => Contains(key) ? items[key] : throw new Exception("eKeyNotFound: " + key);
	public void Remove(string key) => items.Remove(key);
	public IEnumerator<KeyValuePair<string, ObjectId>> GetEnumerator() => items.Where(p => !p.Value.IsErased).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class SymbolTableRecord : DBObject { public string Name; }
public class SymbolTable : DBDictionary
{
	public bool Has(string name) => Contains(name);
	public ObjectId this[string name] => GetAt(name);
	public ObjectId Add(SymbolTableRecord r) => SetAt(r.Name, r);
}

public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
	public const string ModelSpace = "*Model_Space";
	readonly List<Entity> entities = new();
	public ObjectId LayoutId;
	public ObjectId AppendEntity(Entity e)
	{
		Database.Add(e);
		e.OwnerId = ObjectId;
		entities.Add(e);
		return e.ObjectId;
	}
	public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LayerTableRecord : SymbolTableRecord { public short Color = 7; public ObjectId LinetypeObjectId; }
public class LinetypeTableRecord : SymbolTableRecord { public string Comments; }
public class TextStyleTableRecord : SymbolTableRecord { public string FileName, BigFontFileName; public double XScale = 1; }
public class DimStyleTableRecord : SymbolTableRecord { public double Dimscale = 1; public ObjectId Dimtxsty; }
public class Layout : DBObject { public string LayoutName; public ObjectId BlockTableRecordId; }
public class Group : DBObject
{
	readonly List<ObjectId> ids = new();
	public void Append(ObjectId id) => ids.Add(id);
	public ObjectId[] GetAllEntityIds() => ids.Where(i => !i.IsErased).ToArray();
}

public class Database : IDisposable
{
	readonly Dictionary<long, DBObject> objects = new();

	public Database(bool buildDefaultDrawing = true, bool noDocument = false)
	{
		(BlockTableId, LayerTableId, LinetypeTableId, TextStyleTableId, DimStyleTableId) =
			(Add(new SymbolTable()), Add(new SymbolTable()), Add(new SymbolTable()), Add(new SymbolTable()), Add(new SymbolTable()));
		(GroupDictionaryId, LayoutDictionaryId) = (Add(new DBDictionary()), Add(new DBDictionary()));
		var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
		Table(BlockTableId).Add(model);
		model.LayoutId = Layouts.SetAt("Model", new Layout { LayoutName = "Model", BlockTableRecordId = model.ObjectId });
		CurrentSpaceId = model.ObjectId;
		if (!buildDefaultDrawing) return;
		Table(LayerTableId).Add(new LayerTableRecord { Name = "0" });
		Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = "Continuous" });
		Table(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard" });
		Table(DimStyleTableId).Add(new DimStyleTableRecord { Name = "Standard" });
	}

	public ObjectId BlockTableId { get; }
	public ObjectId LayerTableId { get; }
	public ObjectId LinetypeTableId { get; }
	public ObjectId TextStyleTableId { get; }
	public ObjectId DimStyleTableId { get; }
	public ObjectId GroupDictionaryId { get; }
	public ObjectId LayoutDictionaryId { get; }
	public ObjectId CurrentSpaceId { get; internal set; }
	/// <summary>
	/// A plain string map, whereas AutoCAD's named objects dictionary is a DBDictionary of database
	/// objects reached through NamedObjectsDictionaryId.
	/// </summary>
	public Dictionary<string, string> NamedObjectsDictionary { get; } = new();
	public Database TransactionManager => this;
	public Transaction StartTransaction() => new Transaction();
	public IEnumerable<DBObject> Objects => objects.Values.Where(o => !o.IsErased);

	internal ObjectId Add(DBObject o)
	{
		o.Database = this;
		o.Handle = new Handle(objects.Count + 1);
		objects[o.Handle.Value] = o;
		return o.ObjectId;
	}
	internal SymbolTable Table(ObjectId id) => (SymbolTable)id.Obj;
	internal DBDictionary Layouts => (DBDictionary)LayoutDictionaryId.Obj;
	internal BlockTableRecord Block(string name) => (BlockTableRecord)Table(BlockTableId)[name].Obj;

	public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved) =>
		objects.TryGetValue(handle.Value, out var o) && !o.IsErased ? o.ObjectId : ObjectId.Null;

	public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
	{
		var space = Block(BlockTableRecord.ModelSpace);
		foreach (var line in File.ReadAllLines(fileName).Select(l => l.Trim()).Where(l => l.Length > 0))
		{
			var w = line.Split(new[] { ' ' }, 5);
			Point3d P(int i) => new Point3d(double.Parse(w[i], CultureInfo.InvariantCulture), double.Parse(w[i + 1], CultureInfo.InvariantCulture), 0);
			var n3 = w.Length > 3 && double.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
			switch (w[0])
			{
				case "BLOCK": Table(BlockTableId).Add(space = new BlockTableRecord { Name = w[1] }); break;
				case "END": space = Block(BlockTableRecord.ModelSpace); break;
				case "LINE": space.AppendEntity(new Line(P(1), P(3))); break;
				case "CIRCLE": space.AppendEntity(new Circle(P(1), Vector3d.ZAxis, n3)); break;
				case "TEXT": space.AppendEntity(new DBText { Position = P(1), Height = n3, TextString = w.Length > 4 ? w[4] : "" }); break;
				case "ATTDEF": space.AppendEntity(new AttributeDefinition { Position = P(1), Height = n3, Tag = w[4] }); break;
				default: throw new InvalidDataException($"{fileName}: {line}");
			}
		}
	}

	public ObjectId Insert(string sourceBlockName, string destinationBlockName, Database dataBase, bool preserveSourceDatabase)
	{
		var block = new BlockTableRecord { Name = destinationBlockName };
		Table(BlockTableId).SetAt(destinationBlockName, block);
		// Copies only the source block's entities, whereas AutoCAD's Insert also brings over the
		// layers, styles and other records they use.
		foreach (var id in dataBase.Block(sourceBlockName ?? BlockTableRecord.ModelSpace)) block.AppendEntity((Entity)id.Obj.Clone());
		return block.ObjectId;
	}

	/// <summary>
	/// Releases nothing, unlike AutoCAD, where disposing a Database frees the drawing it holds.
	/// </summary>
	public void Dispose() { }
}

public class Transaction : IDisposable
{
	public DBObject GetObject(ObjectId id, OpenMode mode) => id.Obj;
	public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
	/// <summary>
	/// Commit does nothing and Dispose rolls nothing back, so changes take effect at once, whereas
	/// in AutoCAD disposing a transaction that was not committed undoes its changes.
	/// </summary>
	public void Commit() { }
	public void Dispose() { }
}
