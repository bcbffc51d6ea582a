// Stand-in for AutoCAD (not the real product): the console host acad.exe, running typed commands on one drawing.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using Autodesk.AutoCAD.DatabaseServices;
global using Autodesk.AutoCAD.Geometry;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD;

public static class Host
{
	[STAThread]
	public static void Main(string[] args)
	{
		var plugin = Assembly.LoadFrom(args[0]);
		if (Application.DocumentManager.MdiActiveDocument == null) Application.DocumentManager.Add(null);
		var apps = plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
			.Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
		apps.ForEach(a => a.Initialize());
		var commands = plugin.GetCustomAttributes<CommandClassAttribute>().SelectMany(c => c.Type.GetMethods())
			.SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>().Select(a => (a.GlobalName, m)))
			.ToDictionary(x => x.GlobalName, x => x.m, StringComparer.OrdinalIgnoreCase);
		var instances = new Dictionary<Type, object>();
		string line;
		while ((line = Console.In.ReadLine()) != null)
		{
			var words = line.Trim().Split(new[] { ' ' }, 2);
			if (words[0].Length == 0) continue;
			Console.WriteLine("Command: " + line.Trim());
			try
			{
				// LIST here prints every entity owned by a layout's block record, without asking
				// for a selection, unlike AutoCAD's LIST, which first asks the user to select
				// objects.
				if (words[0].ToUpper() == "LIST") List(Application.DocumentManager.MdiActiveDocument.Database);
				else if (words[0].ToUpper() == "CTAB") Application.SetSystemVariable("CTAB", words[1]);
				else if (commands.TryGetValue(words[0], out var m))
					m.Invoke(m.IsStatic ? null : instances.TryGetValue(m.DeclaringType, out var o) ? o
						: instances[m.DeclaringType] = Activator.CreateInstance(m.DeclaringType), null);
				else Console.WriteLine($"未知命令\"{words[0]}\"。");
			}
			catch (System.Exception e) { Console.WriteLine($"; error: {(e.InnerException ?? e).Message}"); }
		}
		apps.ForEach(a => a.Terminate());
	}

	public static void List(Database db)
	{
		foreach (var e in db.Objects.OfType<Entity>().Where(e => e.OwnerId.Obj is BlockTableRecord b && !b.IsErased && !b.LayoutId.IsNull))
			Console.WriteLine($"{e.Handle} {e.GetType().Name} layer={e.Layer} space={((Layout)((BlockTableRecord)e.OwnerId.Obj).LayoutId.Obj).LayoutName} {e}");
	}
}
