using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the plug-in as acad.exe does: a fresh drawing, the typed lines as standard input, the printout returned.
static class Acad
{
	public static string Run(string input, Action setup = null)
	{
		AcadApp.DocumentManager.Add(null);
		setup?.Invoke();
		var output = new StringWriter();
		Console.SetIn(new StringReader(input));
		Console.SetOut(output);
		Host.Main(new[] { typeof(Raltevo.GxCommands).Assembly.Location });
		Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		return output.ToString();
	}

	// Answers the next dialog of that type: fills it, then presses OK.
	public static void Answer<T>(Action<T> fill) where T : Form
	{
		var timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			var form = Application.OpenForms.OfType<T>().FirstOrDefault();
			if (form == null) return;
			timer.Stop();
			fill(form);
			form.DialogResult = DialogResult.OK;
		};
		timer.Start();
	}

	public static string Sample => Path.Combine(Path.GetDirectoryName(typeof(Acad).Assembly.Location), "../../../../samples/管线.xlsx");
	public static Database Db => AcadApp.DocumentManager.MdiActiveDocument.Database;
	public static List<T> All<T>() where T : DBObject => Db.Objects.OfType<T>().ToList();
}
