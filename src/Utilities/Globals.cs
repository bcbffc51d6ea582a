/*
 * Holds settings read from config.ini, owned by a lazily created shared Globals instance.
 * CallDispose drops the instance, so the next Singleton access reads the file again.
 */
using System.ComponentModel;

namespace Raltevo.Utilities;

public class Config
{
	public Config(string file)
	{
		File = file;
		// Only lines containing '=' are kept; each is split at the first '=' and both sides are
		// trimmed. A repeated key makes ToDictionary throw.
		Values = System.IO.File.ReadAllLines(file).Where(l => l.Contains('=')).Select(l => l.Split(new[] { '=' }, 2))
			.ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
	}
	public string File { get; }
	public Dictionary<string, string> Values { get; }
	public T ReadNumber<T>(string key) => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(Values[key]);
	public void Save() => System.IO.File.WriteAllLines(File, Values.Select(kv => $"{kv.Key}={kv.Value}"));
}

public class Globals
{
	static Globals singleton;
	public static Globals Singleton => singleton ?? (singleton = new Globals());
	public Config MyConfig { get; } = new Config(Commons.AppPath("config.ini"));
	public void CallDispose() => singleton = null;
}

public static class EnvirenmentExt
{
	public static double GlobalScale => EnvirenmentSettings.GlobalScale;
}
