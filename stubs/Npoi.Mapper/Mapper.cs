// Replacement for Npoi.Mapper (not served by the package registry): writes objects as .xlsx rows through NPOI.
using System.ComponentModel;
using System.Reflection;
using System.IO;
using NPOI.XSSF.UserModel;

namespace Npoi.Mapper;

public class Mapper
{
	readonly XSSFWorkbook workbook = new();

	/// <summary>
	/// The overwrite argument is ignored in this stub, unlike Npoi.Mapper, where it decides whether
	/// rows already in the sheet are overwritten.
	/// </summary>
	public void Put<T>(IEnumerable<T> objects, string sheetName, bool overwrite = true)
	{
		var sheet = workbook.CreateSheet(sheetName);
		var properties = typeof(T).GetProperties().Where(p => p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false).ToArray();
		var header = sheet.CreateRow(0);
		for (var c = 0; c < properties.Length; c++) header.CreateCell(c).SetCellValue(properties[c].Name);
		foreach (var (o, r) in objects.Select((o, r) => (o, r)))
		{
			var row = sheet.CreateRow(r + 1);
			for (var c = 0; c < properties.Length; c++) row.CreateCell(c).SetCellValue($"{properties[c].GetValue(o)}");
		}
	}

	public void Save(string path)
	{
		using (var file = File.Create(path)) workbook.Write(file);
	}
}
