// Stand-in for AutoCAD (not the real product): the drawing database the plug-in calls. Objects are live:
// a transaction hands them out as they are. ReadDwgFile reads the stand-in's drawing text, not real DWG.
using System.Collections;
using System.Globalization;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
	public enum OpenMode { ForRead, ForWrite, ForNotify }

	public struct Handle
	{
		public Handle(long value) { Value = value; }
		public long Value { get; }
		public override string ToString() => Value.ToString("X");
	}

	public struct ObjectId : IEquatable<ObjectId>
	{
		internal DBObject Obj;
		internal ObjectId(DBObject o) { Obj = o; }
		public static ObjectId Null => new ObjectId();
		public bool IsNull => Obj == null;
		public bool IsErased => Obj?.IsErased ?? true;
		public bool IsValid => Obj != null;
		public Handle Handle => Obj?.Handle ?? new Handle();
		public Database Database => Obj?.Database;
		public DBObject GetObject(OpenMode mode) => Obj;
		public bool Equals(ObjectId other) => Obj == other.Obj;
		public override bool Equals(object o) => o is ObjectId id && Equals(id);
		public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
		public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
		public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
		public override string ToString() => $"({Handle})";
	}

	public class DBObject : IDisposable
	{
		public ObjectId ObjectId => new ObjectId(this);
		public Handle Handle;
		public Database Database;
		public ObjectId OwnerId;
		public bool IsErased;
		public virtual void Erase() => IsErased = true;
		public virtual DBObject Clone() { var o = (DBObject)MemberwiseClone(); o.Database = null; o.IsErased = false; return o; }
		public void Dispose() { }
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
	public class SymbolTable : DBDictionary, IEnumerable<ObjectId>
	{
		public bool Has(string name) => Contains(name);
		public ObjectId this[string name] => GetAt(name);
		public ObjectId Add(SymbolTableRecord r) => SetAt(r.Name, r);
		public new IEnumerator<ObjectId> GetEnumerator() => ((IEnumerable<KeyValuePair<string, ObjectId>>)this).Select(p => p.Value).GetEnumerator();
	}

	public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
	{
		public const string ModelSpace = "*Model_Space";
		readonly List<Entity> entities = new List<Entity>();
		public ObjectId LayoutId;
		public bool IsLayout => !LayoutId.IsNull;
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
	public class TextStyleTableRecord : SymbolTableRecord
	{
		public string FileName;
		public string BigFontFileName;
		public double XScale = 1;
	}
	public class DimStyleTableRecord : SymbolTableRecord
	{
		public double Dimscale = 1;
		public ObjectId Dimtxsty;
	}
	public class Layout : DBObject
	{
		public string LayoutName;
		public ObjectId BlockTableRecordId;
		public string CanonicalMediaName;
	}
	public class Group : DBObject
	{
		readonly List<ObjectId> ids = new List<ObjectId>();
		public string Name;
		public void Append(ObjectId id) => ids.Add(id);
		public ObjectId[] GetAllEntityIds() => ids.Where(i => !i.IsErased).ToArray();
	}

	public class Database : IDisposable
	{
		readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
		long next = 1;

		public Database(bool buildDefaultDrawing = true, bool noDocument = false)
		{
			BlockTableId = Add(new SymbolTable());
			LayerTableId = Add(new SymbolTable());
			LinetypeTableId = Add(new SymbolTable());
			TextStyleTableId = Add(new SymbolTable());
			DimStyleTableId = Add(new SymbolTable());
			GroupDictionaryId = Add(new DBDictionary());
			LayoutDictionaryId = Add(new DBDictionary());
			var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
			Table(BlockTableId).Add(model);
			model.LayoutId = Dictionary(LayoutDictionaryId).SetAt("Model", new Layout { LayoutName = "Model", BlockTableRecordId = model.ObjectId });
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
		public ObjectId CurrentSpaceId;
		public string Filename = "Drawing1.dwg";
		public Dictionary<string, string> NamedObjectsDictionary { get; } = new Dictionary<string, string>();
		public TransactionManager TransactionManager => new TransactionManager();
		public IEnumerable<DBObject> Objects => objects.Values.Where(o => !o.IsErased);

		internal ObjectId Add(DBObject o)
		{
			o.Database = this;
			o.Handle = new Handle(next++);
			objects[o.Handle.Value] = o;
			return o.ObjectId;
		}
		internal SymbolTable Table(ObjectId id) => (SymbolTable)id.Obj;
		internal DBDictionary Dictionary(ObjectId id) => (DBDictionary)id.Obj;
		internal BlockTableRecord Block(string name) => (BlockTableRecord)Table(BlockTableId)[name].Obj;

		public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved) =>
			objects.TryGetValue(handle.Value, out var o) && !o.IsErased ? o.ObjectId : ObjectId.Null;

		public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
		{
			Filename = fileName;
			var space = Block(BlockTableRecord.ModelSpace);
			foreach (var line in File.ReadAllLines(fileName).Select(l => l.Trim()).Where(l => l.Length > 0))
			{
				var w = line.Split(new[] { ' ' }, 5);
				double N(int i) => double.Parse(w[i], CultureInfo.InvariantCulture);
				switch (w[0].ToUpperInvariant())
				{
					case "BLOCK":
						space = new BlockTableRecord { Name = line.Substring(6).Trim() };
						Table(BlockTableId).Add(space);
						break;
					case "END": space = Block(BlockTableRecord.ModelSpace); break;
					case "LINE": space.AppendEntity(new Line(new Point3d(N(1), N(2), 0), new Point3d(N(3), N(4), 0))); break;
					case "CIRCLE": space.AppendEntity(new Circle(new Point3d(N(1), N(2), 0), Vector3d.ZAxis, N(3))); break;
					case "TEXT": space.AppendEntity(new DBText { Position = new Point3d(N(1), N(2), 0), Height = N(3), TextString = w.Length > 4 ? w[4] : "" }); break;
					case "ATTDEF": space.AppendEntity(new AttributeDefinition { Position = new Point3d(N(1), N(2), 0), Height = N(3), Tag = w[4] }); break;
					default: throw new InvalidDataException($"{fileName}: {line}");
				}
			}
		}

		public ObjectId Insert(string sourceBlockName, string destinationBlockName, Database dataBase, bool preserveSourceDatabase)
		{
			var source = dataBase.Block(sourceBlockName ?? BlockTableRecord.ModelSpace);
			var table = Table(BlockTableId);
			if (table.Has(destinationBlockName)) table.Remove(destinationBlockName);
			var block = new BlockTableRecord { Name = destinationBlockName };
			table.Add(block);
			foreach (var id in source) block.AppendEntity((Entity)id.Obj.Clone());
			return block.ObjectId;
		}
		public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase) =>
			Insert(null, blockName, dataBase, preserveSourceDatabase);

		public void Dispose() { }
	}

	public class TransactionManager
	{
		public Transaction StartTransaction() => new Transaction();
	}

	public class Transaction : IDisposable
	{
		public DBObject GetObject(ObjectId id, OpenMode mode) => id.Obj;
		public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
		public void Commit() { }
		public void Dispose() { }
	}
}
