/*
 * Logging and command-line helpers for the plug-in. Log.WriteLine echoes each message to the
 * active document's editor and, between OpenFile and CloseFile, also appends timestamped lines to
 * a file. The timing and error-swallowing wrappers report through Log, and the remaining classes
 * cover gzip text, prompts and a scope with snapping turned off.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace bravera;

public static class Log
{
	static StreamWriter file;
	public static void OpenFile(string path)
	{
		// Appends to an existing file, and AutoFlush pushes each line into the file at once, even
		// if CloseFile is never called.
		file = new StreamWriter(path, true) { AutoFlush = true };
	}
	public static void CloseFile() { file?.Dispose(); file = null; }
	public static void WriteLine(string message)
	{
		Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
		file?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
	}
	public static void ListProperties(object o) => WriteLine(o.RefelectionInfo());
	public static string RefelectionInfo(this object o) => string.Join(Environment.NewLine, o.GetType().GetProperties()
		.Where(p => p.GetIndexParameters().Length == 0)
		.Select(p => $"{p.Name}: {p.GetValue(o)}"));
}

public static class TimingExt
{
	public static T Timing<T>(Func<T> f, string name)
	{
		var watch = Stopwatch.StartNew();
		var result = f();
		Log.WriteLine($"[{name}] {watch.Elapsed.TotalMilliseconds:0.###} ms");
		return result;
	}
	public static void Timing(Action f, string name) => Timing(() => { f(); return 0; }, name);
}

public static class TryExt
{
	/// <summary>
	/// Catches every exception and logs only its message, so the caller goes on as if the action
	/// had succeeded.
	/// </summary>
	public static void RunInSilence(Action action)
	{
		try { action(); }
		catch (Exception e) { Log.WriteLine(e.Message); }
	}
}

public static class ZipExt
{
	public static byte[] Zip(string text)
	{
		using (var output = new MemoryStream())
		{
			// The GZipStream is disposed before ToArray because only closing it writes the final
			// block and footer; ToArray still works on the closed MemoryStream.
			using (var zip = new GZipStream(output, CompressionMode.Compress)) { var b = Encoding.UTF8.GetBytes(text); zip.Write(b, 0, b.Length); }
			return output.ToArray();
		}
	}
	public static string UnZip(byte[] data)
	{
		using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
		using (var reader = new StreamReader(zip, Encoding.UTF8)) return reader.ReadToEnd();
	}
}

public static class PathExt
{
	public static string MyDocumentsPath(string file) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), file);
}

public static class FileDialogExt
{
	static string Ask(string filter) => AutoCAD.Interaction.GetString($"文件名({filter.Split('|')[0]}):");
	public static string OpenFile(string filter) => Ask(filter);
	public static string SaveFile(string filter) => Ask(filter);
}

public static class InteractionX
{
	public static double GetValue(string prompt, double defaultValue)
	{
		var r = AutoCAD.App.Ed.GetDouble(DoubleExt.IsNumber(defaultValue) ? $"{prompt}<{defaultValue}>" : prompt);
		// OK gives the typed number, a result with no string (empty input) gives defaultValue, and
		// anything else gives NaN; the default is shown in angle brackets only when it is finite.
		return r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? r.Value : r.StringResult == null ? defaultValue : double.NaN;
	}
	public static void TurnOffSnap(Action action)
	{
		var osmode = Application.GetSystemVariable("OSMODE");
		Application.SetSystemVariable("OSMODE", 0);
		try { action(); }
		finally { Application.SetSystemVariable("OSMODE", osmode); }
	}
}
