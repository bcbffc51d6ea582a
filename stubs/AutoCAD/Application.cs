// Stand-in for AutoCAD (not the real product): application, document, editor reading standard input, menus, palettes.
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
	public interface IExtensionApplication { void Initialize(); void Terminate(); }

	public class CommandClassAttribute : Attribute
	{
		public readonly Type Type;
		public CommandClassAttribute(Type type) { Type = type; }
	}

	public class CommandMethodAttribute : Attribute
	{
		public readonly string GlobalName;
		public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
	}
}

namespace Autodesk.AutoCAD.ApplicationServices
{
	public class SystemVariableChangedEventArgs : EventArgs { public string Name; }

	public class Document
	{
		public readonly Database Database = new();
		public readonly Editor Editor;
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
		{ ["OSMODE"] = 4133, ["PICKBOX"] = 5.0 };
		public static readonly DocumentCollection DocumentManager = new();
		public static readonly List<Windows.ContextMenuExtension> ContextMenuExtensions = new();
		public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
		internal static Database Db => DocumentManager.MdiActiveDocument.Database;

		public static object GetSystemVariable(string name) => name != "CTAB" ? variables[name]
			: Db.Layouts.First(p => ((Layout)p.Value.Obj).BlockTableRecordId == Db.CurrentSpaceId).Key;

		public static void SetSystemVariable(string name, object value)
		{
			if (name == "CTAB") Db.CurrentSpaceId = ((Layout)Db.Layouts.GetAt((string)value).Obj).BlockTableRecordId;
			else variables[name] = value;
			SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs { Name = name });
		}

		public static DialogResult ShowModalDialog(Form form) => form.ShowDialog();
		/// <summary>
		/// Prints to the console, where AutoCAD shows a modal alert box.
		/// </summary>
		public static void ShowAlertDialog(string message) => Console.WriteLine("** " + message);
		public static void AddDefaultContextMenuExtension(Windows.ContextMenuExtension menu) => ContextMenuExtensions.Add(menu);
	}

	public class LayoutManager
	{
		public static readonly LayoutManager Current = new();
		static DBDictionary Layouts => Application.Db.Layouts;
		public ObjectId CreateLayout(string name)
		{
			var space = new BlockTableRecord { Name = "*Paper_Space" + Layouts.Count() };
			Application.Db.Table(Application.Db.BlockTableId).Add(space);
			return space.LayoutId = Layouts.SetAt(name, new Layout { LayoutName = name, BlockTableRecordId = space.ObjectId });
		}
		public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;
		public string CurrentLayout { set => Application.SetSystemVariable("CTAB", value); }
	}
}

namespace Autodesk.AutoCAD.EditorInput
{
	public enum PromptStatus { OK, Cancel }
	public class PromptResult
	{
		public PromptStatus Status;
		public string StringResult;
	}
	public class PromptResult<T> : PromptResult { public T Value; }
	public class PromptEntityResult : PromptResult
	{
		public ObjectId ObjectId;
		public Point3d PickedPoint;
	}
	public class ViewTableRecord
	{
		public Point2d CenterPoint;
		public double Width, Height;
	}

	public class Editor
	{
		readonly ApplicationServices.Document doc;
		internal Editor(ApplicationServices.Document doc) { this.doc = doc; }

		/// <summary>
		/// Prints with a line break of its own, unlike AutoCAD's WriteMessage, which adds none.
		/// </summary>
		public void WriteMessage(string message) => Console.WriteLine(message);
		public void SetCurrentView(ViewTableRecord v) => Console.WriteLine($"view: center ({v.CenterPoint.X:0.###},{v.CenterPoint.Y:0.###}) {v.Width:0.###}x{v.Height:0.###}");

		static T Ask<T>(string prompt, Action<T> parse) where T : PromptResult, new()
		{
			Console.Write(prompt.TrimStart('\n') + " ");
			var line = Console.In.ReadLine()?.Trim();
			Console.WriteLine(line);
			var r = new T { Status = string.IsNullOrEmpty(line) ? PromptStatus.Cancel : PromptStatus.OK, StringResult = string.IsNullOrEmpty(line) ? null : line };
			try { if (r.Status == PromptStatus.OK) parse(r); }
			catch (FormatException) { Console.WriteLine("无效输入"); r.Status = PromptStatus.Cancel; }
			return r;
		}
		static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
		static Point3d ParsePoint(string s)
		{
			var n = s.Split(',').Select(Number).ToArray();
			return n.Length < 2 ? throw new FormatException() : new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
		}

		public PromptResult GetString(string prompt) => Ask<PromptResult>(prompt, r => { });
		public PromptResult<Point3d> GetPoint(string prompt) => Ask<PromptResult<Point3d>>(prompt, r => r.Value = ParsePoint(r.StringResult));
		public PromptResult<double> GetDouble(string prompt) => Ask<PromptResult<double>>(prompt, r => r.Value = Number(r.StringResult));
		public PromptResult<double> GetAngle(string prompt) => Ask<PromptResult<double>>(prompt, r => r.Value = Number(r.StringResult) * Math.PI / 180);

		IEnumerable<Entity> CurrentSpace => ((BlockTableRecord)doc.Database.CurrentSpaceId.Obj).Select(id => (Entity)id.Obj);

		public PromptEntityResult GetEntity(string prompt, Type allowedClass = null) => Ask<PromptEntityResult>(prompt, r =>
		{
			r.PickedPoint = ParsePoint(r.StringResult);
			// Treats PICKBOX as a distance in drawing units from the typed point, whereas AutoCAD
			// measures PICKBOX in pixels around the cursor.
			var hit = CurrentSpace.Where(e => allowedClass?.IsInstanceOfType(e) ?? true)
				.Select(e => (e, d: e.NearestTo(r.PickedPoint).DistanceTo(r.PickedPoint)))
				.Where(x => x.d <= (double)ApplicationServices.Application.GetSystemVariable("PICKBOX")).OrderBy(x => x.d).FirstOrDefault().e;
			if (hit == null) { Console.WriteLine("未选中对象"); r.Status = PromptStatus.Cancel; }
			else r.ObjectId = hit.ObjectId;
		});

		public PromptResult<ObjectId[]> GetSelection(string prompt) => Ask<PromptResult<ObjectId[]>>(prompt, r =>
		{
			var c = r.StringResult.Split(' ').Select(ParsePoint).ToArray();
				bool In(Point3d p) => (p.X - c[0].X) * (p.X - c[1].X) <= 0 && (p.Y - c[0].Y) * (p.Y - c[1].Y) <= 0;
			r.Value = CurrentSpace.Where(e => In(e.GeometricExtents.MinPoint) && In(e.GeometricExtents.MaxPoint)).Select(e => e.ObjectId).ToArray();
		});
	}
}

namespace Autodesk.AutoCAD.Windows
{
	public class MenuItem
	{
		public readonly string Text;
		public readonly List<MenuItem> MenuItems = new();
		public MenuItem(string text) { Text = text; }
		public event EventHandler Click;
		public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
	}

	public class ContextMenuExtension
	{
		public string Title;
		public readonly List<MenuItem> MenuItems = new();
	}

	public class PaletteSet
	{
		readonly Form window = new();
		public PaletteSet(string name) { window.Text = name; }
		public void Add(string name, Control control) { control.Dock = DockStyle.Fill; window.Controls.Add(control); }
		/// <summary>
		/// Setting true opens a modal window that blocks until it is closed, and false does
		/// nothing, unlike AutoCAD's modeless palette set, which shows and hides.
		/// </summary>
		public bool Visible { set { if (value) window.ShowDialog(); } }
	}
}
