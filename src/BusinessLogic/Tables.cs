/*
 * Provides layout and table helpers: paging rows onto sheets, view rectangles paired with frames,
 * the crossing-pipe record, title data stored as XML in the flex data store, and a drawn vertex
 * summary table.
 */
using System.ComponentModel;
using static bravera.AutoCAD.AcadFormExt;

namespace Raltevo.BusinessLogic;

public class LayoutIndex
{
	public int PageIndex { get; set; }
	public int RowIndex { get; set; }
	public int SequenceIndex { get; set; }
	/// <summary>
	/// Ceiling division: 25 items at 10 per page give 3 pages, and 0 items give 0.
	/// </summary>
	public static int PagingCount(int count, int perPage) => (count + perPage - 1) / perPage;
}

public static class PagingExt
{
	/// <summary>
	/// Item i goes to page i/perPage, row i%perPage; for example, perPage 10 sends item 23 to page
	/// 2, row 3. page runs before the first row of each page. Row offsets are multiplied by scale,
	/// but page offsets are not.
	/// </summary>
	public static void Paging<T>(this IList<T> items, int perPage, Action<T, Csys3, LayoutIndex> row, Action<int, Csys3> page,
		Point3d origin, Vector3d rowOffset, Vector3d pageOffset, double scale, Vector3d firstRowOffset)
	{
		for (var i = 0; i < items.Count; i++)
		{
			var index = new LayoutIndex { PageIndex = i / perPage, RowIndex = i % perPage, SequenceIndex = i };
			var pageOrigin = origin + pageOffset * index.PageIndex;
			if (index.RowIndex == 0) page(index.PageIndex, new Csys3(pageOrigin, 0, scale));
			row(items[i], new Csys3(pageOrigin + (firstRowOffset + rowOffset * index.RowIndex) * scale, 0, scale), index);
		}
	}
}

public class ViewRect
{
	public ViewRect(Point3 min, Point3 max) { Min = min; Max = max; }
	public Point3 Min { get; }
	public Point3 Max { get; }
	public Point3 CornerPoint(bool right, bool top) => new Point3(right ? Max.X : Min.X, top ? Max.Y : Min.Y, 0);
}

public class MapBoxAndViewRect
{
	public BoundingBox Box { get; set; }
	public ViewRect Rect { get; set; }
}

public class JcgxCountData
{
	public int 编号 { get; set; }
	public string 桩号 { get; set; }
	public string 类型 { get; set; }
	public string 交叉角度 { get; set; }
	public string 管径 { get; set; }
	public string 埋深 { get; set; }
	public string 权属单位 { get; set; }
	public string 备注 { get; set; }
	[Browsable(false)] public string Handle { get; set; }
}

public class TuQian<T>
{
	public T 工程名称 { get; set; }
	public T 子项名称 { get; set; }
	public T 设计 { get; set; }
	public T 校对 { get; set; }
	public T 审核 { get; set; }
	public T 日期 { get; set; }
}

public static class TuQianExt
{
	public static TuQian<string> Stored
	{
		// A missing record yields a blank TuQian instead of null.
		get => App.Db.FlexDataStore().GetValue("TuQian").MapSome(x => (TuQian<string>)new XmlSerializer(typeof(TuQian<string>)).Deserialize(new StringReader(x))) ?? new TuQian<string>();
		set => App.Db.FlexDataStore().SetValue("TuQian", new StringWriter().With(w => new XmlSerializer(typeof(TuQian<string>)).Serialize(w, value)).ToString());
	}
	public static TuQian<string> GetTuQianViaForm() => ShowModalDialog(new FormTuQian(Stored), f => f.TuQian);
	/// <summary>
	/// Null properties become empty strings, so title-block attributes get text values.
	/// </summary>
	public static Dictionary<string, string> ToStringDictionary(TuQian<string> tuqian) =>
		typeof(TuQian<string>).GetProperties().ToDictionary(p => p.Name, p => (string)p.GetValue(tuqian) ?? "");
}

public static class PipelineDrawing
{
	static readonly (string Title, double Width)[] Columns = { ("点名", 20), ("里程", 30), ("转角", 25), ("X", 30), ("Y", 30) };
	public static List<ObjectId> DrawSectionAbbreviationTable(this List<NodeInfo> nodes, Point3d topLeft)
	{
		const double rowHeight = 8;
		Point3 p0 = topLeft;
		var rows = new[] { Columns.Select(c => c.Title).ToArray() }
			.Concat(nodes.Select(n => new[] { n.Name, n.Meters.MetersToKilometersString(), n.RawIndex < 0 ? "" : n.AngleDmsString, $"{n.Point.X:0.000}", $"{n.Point.Y:0.000}" }))
			.ToList();
		// xs holds the cumulative column edges: 0, 20, 50, 75, 105, 135.
		var xs = Enumerable.Range(0, Columns.Length + 1).Select(i => Columns.Take(i).Sum(c => c.Width)).ToList();
		var lines = Enumerable.Range(0, rows.Count + 1).Select(r => new Line2(p0 + new Vector3(0, -r * rowHeight, 0), p0 + new Vector3(xs.Last(), -r * rowHeight, 0)))
			.Concat(xs.Select(x => new Line2(p0 + new Vector3(x, 0, 0), p0 + new Vector3(x, -rows.Count * rowHeight, 0))));
		// Each text is centred in its cell at height 3, and row 0 is the header. Bifurcation rows
		// (RawIndex < 0) get a blank angle.
		var texts = rows.SelectMany((cells, r) => cells.Select((text, c) =>
			new Note2(text, p0 + new Vector3((xs[c] + xs[c + 1]) / 2, -(r + 0.5) * rowHeight, 0), NoteAlignment.MiddleCenter, 3)));
		return lines.Cast<DrawingObject2>().Concat(texts).DrawObjects("0");
	}
}
