/*
 * Provides dialogs built on FieldForm for pipeline input, reducer and pipe diameters, symbol
 * choice, point classes, crossing-pipe attributes, title data and settings. Typed properties parse
 * their text boxes only when read, so bad text surfaces at the caller's read, not while typing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace Raltevo.Forms.BuzForms;

static class Number
{
	/// <summary>
	/// Invariant culture makes "0.5" parse the same in every locale, and unparsable text throws
	/// FormatException.
	/// </summary>
	public static double Parse(string s) => double.Parse(s, CultureInfo.InvariantCulture);
	/// <summary>
	/// Accepts letters followed by a number, such as "DN100" or "De 110"; anything else gives an
	/// empty PipeDiameter with diameter 0, which IsValid treats as unset.
	/// </summary>
	public static PipeDiameter Diameter(string s) => Regex.Match(s.Trim(), @"^([A-Za-z]+)\s*([\d.]+)$")
		.Map(m => m.Success ? new PipeDiameter(m.Groups[1].Value, Parse(m.Groups[2].Value)) : new PipeDiameter());
}

public class FormDrawGx : FieldForm
{
	readonly TextBox file, width, startMiles;
	readonly ComboBox pressure;
	/// <summary>
	/// Only this constructor adds the Excel file field, so the Pline-based subclass has no file
	/// box.
	/// </summary>
	public FormDrawGx() : this("从Excel数据绘制管线") => file = Field("Excel文件", new TextBox());
	protected FormDrawGx(string title) : base(title)
	{
		pressure = Field("压力级制", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
		pressure.Items.AddRange(CommonConstants.Pressures);
		// Index 1 preselects the second pressure level.
		pressure.SelectedIndex = 1;
		width = Field("线宽", new TextBox { Text = "0.5" });
		startMiles = Field("起始里程(m)", new TextBox { Text = "0" });
	}
	public string XlsFileName { get => file.Text; set => file.Text = value; }
	public string GxPressure { get => (string)pressure.SelectedItem; set => pressure.SelectedItem = value; }
	public double GxWidth { get => Number.Parse(width.Text); set => width.Text = $"{value}"; }
	public double StartMiles { get => Number.Parse(startMiles.Text); set => startMiles.Text = $"{value}"; }
}

public class FormDrawGxFromPline : FormDrawGx
{
	readonly TextBox prefix;
	readonly Label picked;
	public FormDrawGxFromPline() : base("从图面Pline线绘制管线")
	{
		prefix = Field("点名前缀", new TextBox { Text = "J" });
		picked = Field("多段线", new Label());
		// The pick button stores the selected polyline and shows its id in the label.
		Field("", new Button { Text = "拾取多段线" }).Click += (s, e) => InputPolyline = Interaction.GetEntity("选择多段线:", typeof(Polyline));
	}
	public string PtNamePrefix { get => prefix.Text; set => prefix.Text = value; }
	ObjectId polyline;
	public ObjectId InputPolyline { get => polyline; set { polyline = value; picked.Text = $"{value}"; } }
}

public class FormDxtGuanJing : FieldForm
{
	readonly TextBox inlet, outlet;
	public FormDxtGuanJing(PipeDiameter inletDN, PipeDiameter outletDN) : base("大小头管径")
	{
		inlet = Field("进口管径(如DN100)", new TextBox { Text = $"{inletDN}" });
		outlet = Field("出口管径(如De110)", new TextBox { Text = $"{outletDN}" });
	}
	public PipeDiameter InletDN { get => Number.Diameter(inlet.Text); set => inlet.Text = $"{value}"; }
	public PipeDiameter OutletDN { get => Number.Diameter(outlet.Text); set => outlet.Text = $"{value}"; }
}

public class FormGxGuanJing : FieldForm
{
	readonly TextBox dn;
	public FormGxGuanJing(PipeDiameter initial) : base("管径") => dn = Field("管径(如DN100, De110)", new TextBox { Text = $"{initial}" });
	public PipeDiameter GuanJing { get => Number.Diameter(dn.Text); set => dn.Text = $"{value}"; }
}

public class FormBiaoShiQiSelect : FieldForm
{
	readonly ListBox list = new();
	public FormBiaoShiQiSelect(string folder) : base("选择电子标识器")
	{
		var preview = new PictureBox { Height = 120, SizeMode = PictureBoxSizeMode.Zoom };
		var pictures = Directory.GetFiles(folder, "*.png").ToDictionary(Path.GetFileNameWithoutExtension);
		list.Items.AddRange(pictures.Keys.ToArray());
		// Keys are file names without extension, so selecting an item shows the matching PNG from
		// the folder.
		list.SelectedIndexChanged += (s, e) => preview.ImageLocation = pictures[SelectedBsq];
		Field("电子标识器", list);
		Field("图片", preview);
	}
	public string SelectedBsq { get => (string)list.SelectedItem; set => list.SelectedItem = value; }
}

public class FormSymbolPanel : FieldForm
{
	readonly ListBox list = new();
	public FormSymbolPanel() : base("电保护符号")
	{
		list.Items.AddRange(Blocks.ElectricProtections);
		Field("符号", list);
	}
	public string SelectedSymbolName { get => (string)list.SelectedItem; set => list.SelectedItem = value; }
}

public class FormAssignPtRankCgb : FieldForm
{
	public FormAssignPtRankCgb(Dictionary<string, PipelinePointInfo> pointsInfo) : base("指定点等级") =>
		Grid(pointsInfo.Values.Where(p => !p.IsSeperator).ToList(), nameof(PipelinePointInfo.Class));
}

public class FormSetCrossPipeProps : FieldForm
{
	public FormSetCrossPipeProps(List<JcgxCountData> data, RanQiGuanXian gx, Document doc) : base("交叉管线属性")
	{
		Grid(data, "管径", "埋深", "权属单位", "备注");
		var export = new Button { Text = "导出Excel", Dock = DockStyle.Top };
		export.Click += (s, e) => data.ExportDataToExcel("交叉管线");
		Controls.Add(export);
		// The edited list is assigned to the pipeline's CrossPipes only when the dialog closes
		// with OK.
		FormClosed += (s, e) => { if (DialogResult == DialogResult.OK) gx.CrossPipes = data; };
	}
}

public class FormTuQian : FieldForm
{
	readonly Func<TuQian<string>> read;
	public FormTuQian(TuQian<string> data) : base("图签信息") => read = Fields.AddTuQianFields(data);
	public TuQian<string> TuQian => read();
}

public class FormTrivialSettings : FieldForm
{
	public FormTrivialSettings(Config config) : base("设置")
	{
		// Each config entry gets a text box named after its key. On OK every value is written back
		// as text and the config is saved; any other result changes nothing.
		var boxes = config.Values.ToList().Select(kv => (kv.Key, box: Field(kv.Key, new TextBox { Name = kv.Key, Text = kv.Value }))).ToList();
		FormClosed += (s, e) =>
		{
			if (DialogResult != DialogResult.OK) return;
			boxes.ForEach(b => config.Values[b.Key] = b.box.Text);
			config.Save();
		};
	}
}
