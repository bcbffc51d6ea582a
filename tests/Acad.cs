/*
 * Test helpers shared by every test class. Run gives each test a new document, feeds the typed
 * lines to the host's Main as standard input, and returns what the commands printed. Draw and
 * Labeled run the same way on preset drawings. Answer starts timers that fill dialogs opened
 * during the next run. The remaining getters read entities and pipeline data back from the active
 * drawing. Console input and output and the timer list are process-wide state, which is why test
 * parallelization is turned off.
 */
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Windows.Forms;
global using Autodesk.AutoCAD.DatabaseServices;
global using bravera;
global using Raltevo.BusinessLogic;
global using Raltevo.Forms.BuzForms;
global using Xunit;
global using static Acad;
global using Raltevo;
using System.Reflection;
using Autodesk.AutoCAD;
using bravera.Geometry;
using bravera.Structure.Raltevo;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs acad.exe's Main on a fresh drawing with the typed lines as standard input; returns the printout.
static class Acad
{
	/// <summary>
	/// These timers are disposed at the end of every Run, so an Answer only covers the run that
	/// directly follows it.
	/// </summary>
	static readonly List<Timer> timers = new();
	public static string Run(string input, Action setup = null)
	{
		// A new document is added before setup runs, so entities drawn in setup land in that run's
		// drawing and not in the previous test's drawing.
		AcadApp.DocumentManager.Add(null);
		setup?.Invoke();
		var output = new StringWriter();
		// Main reads until ReadLine returns null, so the end of the input string ends the command
		// loop and lets Terminate run.
		Console.SetIn(new StringReader(input));
		Console.SetOut(output);
		// The plugin path passed as args[0] is the assembly that holds GxCommands.
		Host.Main(new[] { typeof(GxCommands).Assembly.Location });
		// Standard output is restored before returning, so later writes do not go into the
		// captured writer.
		Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		timers.ForEach(t => t.Dispose());
		timers.Clear();
		return output.ToString();
	}

	// Runs the input on a drawing holding the pipeline J1(0,0) J2(100,0) J3(100,100) J4(200,100).
	public static string Draw(string input, Action setup = null) => Run(input, () => { Pipeline((0, 0), (100, 0), (100, 100), (200, 100)); setup?.Invoke(); });
	// The same after labeling its segments DN100 with leaders of 8.
	public static string Labeled(string input, double dn = 100, Action setup = null)
	{
		Answer<FormGxGuanJing>(f => f.GuanJing = new PipeDiameter("DN", dn));
		// The prompts are answered in order: the pipeline pick at 50,0, then the leader length 8.
		// With dn 0, no valid diameter is given and labeling stops with a message.
		return Draw("gx_section_labeling\n50,0\n8\n" + input, setup);
	}
	public static void Pipeline(params (double X, double Y)[] points) =>
		new RanQiGuanXian(points.Select((p, i) => new NamedPoint($"J{i + 1}", new Point3(p.X, p.Y, 0))).ToList(), "中压天然气管线", 1, 0, null);

	// Fills each dialog of that type opening in the next run and presses OK (or the given button).
	public static void Answer<T>(Action<T> fill, DialogResult button = DialogResult.OK) where T : Form
	{
		var timer = new Timer { Interval = 50 };
		// A Windows Forms timer ticks on the UI message loop, so it also fires while a modal
		// dialog is open. Setting DialogResult closes that dialog. The timer keeps ticking, so
		// every later dialog of type T in the same run is answered too, each through the first
		// open one still undecided.
		timer.Tick += (s, e) => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.DialogResult == DialogResult.None)?.With(fill).DialogResult = button;
		timers.Add(timer);
		timer.Start();
	}
	public static void Wire()
	{
		// Both static handler lists are cleared before WireEventHandlers subscribes again. The
		// private one is reached by reflection.
		RaltevoCommands._CtblChanged_handlerList = null;
		typeof(GxCommands).GetField("_vertexChanged_handlerList", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		new GxCommands().WireEventHandlers();
	}
	/// <summary>
	/// Single throws unless exactly one grid sits among the children of the form's top-level
	/// controls.
	/// </summary>
	public static DataGridView Grid(Form f) => f.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<DataGridView>()).Single();

	/// <summary>
	/// Climbs four folders from the test output directory to reach the samples folder.
	/// </summary>
	public static string Sample => Path.Combine(Path.GetDirectoryName(typeof(Acad).Assembly.Location), "../../../../samples/管线.xlsx");
	public static string Temp(string name) => Path.Combine(Path.GetTempPath(), name);
	public static string Row(string xlsx, int row) => string.Join(" ", new NPOI.XSSF.UserModel.XSSFWorkbook(xlsx).GetSheetAt(0).GetRow(row).Cells);
	public static Database Db => AcadApp.DocumentManager.MdiActiveDocument.Database;
	public static List<T> All<T>() where T : DBObject => Db.Objects.OfType<T>().ToList();
	/// <summary>
	/// Reads the pipeline from the first polyline in the database, so tests rely on the pipeline
	/// polyline coming first.
	/// </summary>
	public static RanQiGuanXian Gx => AbstractPipeline.Load<RanQiGuanXian>(All<Polyline>()[0].ObjectId);
	public static string Names => string.Join(" ", Gx.NamedPoints.Select(p => p.Name));
	public static string Texts => string.Join(" ", All<DBText>().Select(t => t.TextString));
	/// <summary>
	/// With full set, ToString gives name, position, rotation, scale and attributes, as in "图签 at
	/// (820,0,0) rot 0 scale 1 …".
	/// </summary>
	public static string Blocks(bool full = false) => string.Join(" ", All<BlockReference>().Select(b => full ? b.ToString() : b.Name));
}
