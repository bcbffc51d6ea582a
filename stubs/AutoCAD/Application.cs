// Stand-in for AutoCAD (not the real product): application, document, editor (the command line read from
// standard input), system variables, menus and palettes, as far as the plug-in calls them.
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
	public interface IExtensionApplication { void Initialize(); void Terminate(); }

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class CommandClassAttribute : Attribute
	{
		public CommandClassAttribute(Type type) { Type = type; }
		public Type Type { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class CommandMethodAttribute : Attribute
	{
		public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
		public string GlobalName { get; }
	}
}

namespace Autodesk.AutoCAD.ApplicationServices
{
	public class SystemVariableChangedEventArgs : EventArgs
	{
		public SystemVariableChangedEventArgs(string name) { Name = name; }
		public string Name { get; }
	}
	public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

	public class Document
	{
		public Database Database { get; } = new Database();
		public Editor Editor { get; }
		public Document() { Editor = new Editor(this); }
	}

	public class DocumentCollection
	{
		public Document MdiActiveDocument;
		public Document Add(string templateFileName) => MdiActiveDocument = new Document();
	}

	public static class Application
	{
		static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
		{ ["OSMODE"] = 4133, ["PICKBOX"] = 5.0, ["FILEDIA"] = 0 };
		public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
		public static List<Windows.ContextMenuExtension> ContextMenuExtensions { get; } = new List<Windows.ContextMenuExtension>();
		public static event SystemVariableChangedEventHandler SystemVariableChanged;

		internal static Document Doc => DocumentManager.MdiActiveDocument ?? DocumentManager.Add(null);

		public static object GetSystemVariable(string name)
		{
			if (!name.Equals("CTAB", StringComparison.OrdinalIgnoreCase)) return variables[name];
			var db = Doc.Database;
			return db.Dictionary(db.LayoutDictionaryId).First(p => ((Layout)p.Value.Obj).BlockTableRecordId == db.CurrentSpaceId).Key;
		}

		public static void SetSystemVariable(string name, object value)
		{
			if (name.Equals("CTAB", StringComparison.OrdinalIgnoreCase))
			{
				var db = Doc.Database;
				db.CurrentSpaceId = ((Layout)db.Dictionary(db.LayoutDictionaryId).GetAt((string)value).Obj).BlockTableRecordId;
			}
			else variables[name] = value;
			SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
		}

		public static DialogResult ShowModalDialog(Form form) => form.ShowDialog();
		public static void ShowAlertDialog(string message) => Console.WriteLine("** " + message);
		public static void AddDefaultContextMenuExtension(Windows.ContextMenuExtension menu) => ContextMenuExtensions.Add(menu);
	}

	public class LayoutManager
	{
		public static LayoutManager Current { get; } = new LayoutManager();
		public ObjectId CreateLayout(string name)
		{
			var db = Application.Doc.Database;
			var layouts = db.Dictionary(db.LayoutDictionaryId);
			var space = new BlockTableRecord { Name = "*Paper_Space" + layouts.Count() };
			db.Table(db.BlockTableId).Add(space);
			return space.LayoutId = layouts.SetAt(name, new Layout { LayoutName = name, BlockTableRecordId = space.ObjectId });
		}
		public ObjectId GetLayoutId(string name)
		{
			var layouts = Application.Doc.Database.Dictionary(Application.Doc.Database.LayoutDictionaryId);
			return layouts.Contains(name) ? layouts.GetAt(name) : ObjectId.Null;
		}
		public string CurrentLayout
		{
			get => (string)Application.GetSystemVariable("CTAB");
			set => Application.SetSystemVariable("CTAB", value);
		}
	}
}

namespace Autodesk.AutoCAD.EditorInput
{
	public enum PromptStatus { OK, Cancel, None }
	public class PromptResult
	{
		public PromptStatus Status;
		public string StringResult;
	}
	public class PromptPointResult : PromptResult { public Point3d Value; }
	public class PromptDoubleResult : PromptResult { public double Value; }
	public class PromptEntityResult : PromptResult
	{
		public ObjectId ObjectId;
		public Point3d PickedPoint;
	}
	public class PromptSelectionResult : PromptResult { public ObjectId[] Value; }
	public class ViewTableRecord
	{
		public Point2d CenterPoint;
		public double Width;
		public double Height;
	}

	public class Editor
	{
		readonly ApplicationServices.Document doc;
		ViewTableRecord view = new ViewTableRecord { Width = 400, Height = 300 };
		internal Editor(ApplicationServices.Document doc) { this.doc = doc; }

		public void WriteMessage(string message, params object[] args) =>
			Console.WriteLine(args.Length == 0 ? message : string.Format(message, args));
		public void SetCurrentView(ViewTableRecord v) { view = v; Console.WriteLine($"view: center ({v.CenterPoint.X:0.###},{v.CenterPoint.Y:0.###}) {v.Width:0.###}x{v.Height:0.###}"); }

		static string Ask(string prompt)
		{
			Console.Write(prompt.TrimStart('\n') + " ");
			var line = Console.In.ReadLine()?.Trim();
			Console.WriteLine(line);
			return string.IsNullOrEmpty(line) ? null : line;
		}
		static T Answer<T>(string line, Action<T> fill) where T : PromptResult, new()
		{
			var r = new T { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
			try { if (line != null) fill(r); }
			catch (FormatException) { Console.WriteLine("无效输入"); r.Status = PromptStatus.Cancel; }
			return r;
		}
		static Point3d ParsePoint(string s)
		{
			var n = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			return n.Length < 2 ? throw new FormatException() : new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
		}

		public PromptResult GetString(string prompt) => Answer<PromptResult>(Ask(prompt), r => { });
		public PromptPointResult GetPoint(string prompt) => Answer<PromptPointResult>(Ask(prompt), r => r.Value = ParsePoint(r.StringResult));
		public PromptDoubleResult GetDouble(string prompt) =>
			Answer<PromptDoubleResult>(Ask(prompt), r => r.Value = double.Parse(r.StringResult, CultureInfo.InvariantCulture));
		public PromptDoubleResult GetAngle(string prompt) =>
			Answer<PromptDoubleResult>(Ask(prompt), r => r.Value = double.Parse(r.StringResult, CultureInfo.InvariantCulture) * Math.PI / 180);

		IEnumerable<Entity> CurrentSpace => ((BlockTableRecord)doc.Database.CurrentSpaceId.Obj).Select(id => (Entity)id.Obj);

		public PromptEntityResult GetEntity(string prompt, Type allowedClass = null) => Answer<PromptEntityResult>(Ask(prompt), r =>
		{
			r.PickedPoint = ParsePoint(r.StringResult);
			var hit = CurrentSpace.Where(e => allowedClass == null || allowedClass.IsInstanceOfType(e))
				.Select(e => (e, d: e.NearestTo(r.PickedPoint).DistanceTo(r.PickedPoint)))
				.Where(x => x.d <= Convert.ToDouble(ApplicationServices.Application.GetSystemVariable("PICKBOX"))).OrderBy(x => x.d).FirstOrDefault().e;
			if (hit == null) { Console.WriteLine("未选中对象"); r.Status = PromptStatus.None; }
			else r.ObjectId = hit.ObjectId;
		});

		public PromptSelectionResult GetSelection(string prompt) => Answer<PromptSelectionResult>(Ask(prompt), r =>
		{
			var c = r.StringResult.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).ToArray();
			if (c.Length != 2) throw new FormatException();
			bool In(Point3d p) => p.X >= Math.Min(c[0].X, c[1].X) && p.X <= Math.Max(c[0].X, c[1].X) && p.Y >= Math.Min(c[0].Y, c[1].Y) && p.Y <= Math.Max(c[0].Y, c[1].Y);
			r.Value = CurrentSpace.Where(e => In(e.GeometricExtents.MinPoint) && In(e.GeometricExtents.MaxPoint)).Select(e => e.ObjectId).ToArray();
		});
	}
}

namespace Autodesk.AutoCAD.Windows
{
	public class MenuItem
	{
		public MenuItem(string text) { Text = text; }
		public string Text { get; }
		public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
		public event EventHandler Click;
		public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
	}

	public class ContextMenuExtension
	{
		public string Title;
		public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
	}

	public class PaletteSet
	{
		readonly Form window = new Form { Width = 420, Height = 480 };
		public PaletteSet(string name) { Name = window.Text = name; }
		public string Name { get; }
		public void Add(string name, Control control) { control.Dock = DockStyle.Fill; window.Controls.Add(control); }
		public bool Visible
		{
			get => window.Visible;
			set { if (value) window.ShowDialog(); else window.Hide(); }
		}
	}
}
