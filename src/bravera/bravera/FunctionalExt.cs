/*
 * Chaining helpers whose Some and Match variants branch on IsSome, plus small sequence, enum,
 * regex-match and number-formatting extensions.
 */
using System.Collections;
using System.Text.RegularExpressions;

namespace bravera;

public static class FunctionalExt
{
	/// <summary>
	/// Present means a non-empty string, a sequence that yields at least one element (enumeration
	/// is started to check), a non-null ObjectId, or otherwise anything not null; a value type such
	/// as 0 is therefore always present.
	/// </summary>
	public static bool IsSome<T>(this T x) =>
		x is string s ? s.Length > 0 : x is IEnumerable e ? e.Cast<object>().Any() : x is ObjectId id ? !id.IsNull : x != null;
	public static T WithSome<T>(this T x, Action<T> action) { if (x.IsSome()) action(x); return x; }
	public static T? WithSome<T>(this T? x, Action<T> action) where T : struct { if (x.HasValue) action(x.Value); return x; }
	/// <summary>
	/// When IsSome is false this gives default(R), for example null for a reference result.
	/// </summary>
	public static R MapSome<T, R>(this T x, Func<T, R> map) => x.IsSome() ? map(x) : default;
	public static void Match<T>(this T x, Action none, Action<T> some) { if (x.IsSome()) some(x); else none(); }
	public static T With<T>(this T x, Action<T> action) { action(x); return x; }
	public static R Map<T, R>(this T x, Func<T, R> map) => map(x);
	public static bool IsNotEmpty(this string s) => !string.IsNullOrEmpty(s);
	public static IEnumerable<T> Attach<T>(this IEnumerable<T> xs, T x) => xs.Concat(new[] { x });
	public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> xs) where T : class => xs.Where(x => x != null);
	public static IEnumerable<string> ToStrings<T>(this IEnumerable<T> xs) => xs.Select(x => x.ToString());
	public static void Print<T>(this IEnumerable<T> xs) { foreach (var x in xs) Log.WriteLine($"{x}"); }
	/// <summary>
	/// Group 0 holds the whole match; a failed match gives an empty array.
	/// </summary>
	public static string[] ToArray(this Match match) =>
		match.Success ? match.Groups.Cast<System.Text.RegularExpressions.Group>().Select(g => g.Value).ToArray() : new string[0];
}

public static class EnumExt
{
	public static IEnumerable<T> Range<T>() where T : Enum => Enum.GetValues(typeof(T)).Cast<T>();
}

public static class DoubleExt
{
	public static bool IsNumber(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
	/// <summary>
	/// Rounds to three decimals, then splits whole kilometres from the metre remainder: 12345.6789
	/// gives K12+345.679.
	/// </summary>
	public static string MetersToKilometersString(this double meters) =>
		$"K{Math.Floor(Math.Round(meters, 3) / 1000)}+{Math.Round(meters, 3) - Math.Floor(Math.Round(meters, 3) / 1000) * 1000:000.000}";
}
