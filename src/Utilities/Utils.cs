/*
 * Helpers for blocks and Excel data. DrawX finds or supplies a block by name, and ExcelUtils reads
 * named pipeline points from workbook sheets or writes rows to a workbook the user chooses.
 */
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Npoi.Mapper;

namespace Raltevo.Utilities;

public static class DrawX
{
	/// <summary>
	/// Uses an existing block first, then a drawing file found under that name, and otherwise
	/// creates an empty block holding a unit circle at its origin.
	/// </summary>
	public static IdHandle GetBlockOrImportFromFile(string name) =>
		!name.GetBlockId().IsNull ? name.GetBlockId()
		: Commons.FindDwg(name) is string file ? BlockExt.BlockOfDwg(name, file)
		: new GroupTemplate2(name, new DrawingObject2[0]).DrawBlockTableRecord(2.5, 0.8, ObjectId.Null, "0", true)
			.With(b => b.ObjectId.AWith((BlockTableRecord r) => r.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 1))));
}

public static class ExcelUtils
{
	/// <summary>
	/// Row 0 is skipped as a header, and rows with an empty first cell are ignored. Column 0 gives
	/// the name, and columns 1 and 2 give X and Y.
	/// </summary>
	static List<NamedPoint> Points(ISheet sheet) => Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow)
		.Where(r => r != null && r.GetCell(0) != null && r.GetCell(0).ToString().Trim().Length > 0)
		.Select(r => new NamedPoint(r.GetCell(0).ToString().Trim(), new bravera.Geometry.Point3(r.GetCell(1).NumericCellValue, r.GetCell(2).NumericCellValue, 0)))
		.ToList();
	public static List<NamedPoint> GetPipelinePointsByExcel(string file, out List<List<NamedPoint>> branches, out List<NamedPoint> mainlinePoints)
	{
		using (var stream = File.OpenRead(file))
		{
			var book = new XSSFWorkbook(stream);
			var main = Points(book.GetSheetAt(0));
			branches = Enumerable.Range(1, book.NumberOfSheets - 1).Select(i => Points(book.GetSheetAt(i))).Where(b => b.Count > 0).ToList();
			var names = branches.SelectMany(b => b).Select(p => p.Name).ToList();
			// Main line points whose names appear on any branch sheet, that is, where branches
			// meet the main line.
			mainlinePoints = main.Where(p => names.Contains(p.Name)).ToList();
			if (main.Count == 0) throw new InvalidDataException($"{file} 中没有管线点!");
			return main;
		}
	}
	public static List<NamedPoint> GetBranchBifurcationPoints(List<NamedPoint> branch, List<NamedPoint> mainLine) =>
		branch.Where(p => mainLine.Any(m => m.Name == p.Name)).ToList();

	public static void ExportDataToExcel<T>(this IEnumerable<T> rows, string sheetName) =>
		FileDialogExt.SaveFile("*.xlsx|*.xlsx").WithSome(file =>
		{
			var mapper = new Mapper();
			mapper.Put(rows, sheetName, true);
			mapper.Save(file);
		});
}
