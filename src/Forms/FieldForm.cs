/*
 * Base dialog that lays out labelled controls in a two-column table above OK and Cancel buttons,
 * with a grid mode for editing a list. The helpers also bind title fields to text boxes and return
 * a reader that builds a fresh TuQian from their current text on each call.
 */
using System.Windows.Forms;

namespace Raltevo.Forms;

public class FieldForm : Form
{
	protected readonly TableLayoutPanel Fields = NewGrid();

	public FieldForm(string title)
	{
		Text = title;
		Width = 460;
		Height = 360;
		var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
		// The flow runs right to left and Cancel is added first, so Cancel sits at the right edge
		// with OK to its left.
		buttons.Controls.AddRange(new Control[] { cancel, ok });
		// The button bar is added after the fill table, so it docks first at the bottom and the
		// table fills the space above it.
		Controls.Add(Fields);
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	public static TableLayoutPanel NewGrid() => new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
	protected T Field<T>(string label, T control) where T : Control => Fields.AddField(label, control);
	protected DataGridView Grid<T>(List<T> rows, params string[] editable)
	{
		var grid = new DataGridView { Dock = DockStyle.Fill, DataSource = rows, AllowUserToAddRows = false };
		// Grid mode switches the table to one column so that the grid spans the full width.
		Fields.ColumnCount = 1;
		Fields.Controls.Add(grid);
		// Columns exist only after binding completes, so the read-only flags are set then, and
		// every column not named in editable is locked.
		grid.DataBindingComplete += (s, e) => grid.Columns.Cast<DataGridViewColumn>().ToList().ForEach(c => c.ReadOnly = !editable.Contains(c.DataPropertyName));
		return grid;
	}
}

public static class FieldFormExt
{
	public static T AddField<T>(this TableLayoutPanel grid, string label, T control) where T : Control
	{
		control.Dock = DockStyle.Fill;
		grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		grid.Controls.Add(control);
		return control;
	}
	public static System.Func<TuQian<string>> AddTuQianFields(this TableLayoutPanel grid, TuQian<string> data)
	{
		// Adds one labelled box per TuQian property in reflection order; the returned function
		// reads their current text each time it is called.
		var boxes = typeof(TuQian<string>).GetProperties().Select(p => (p, box: grid.AddField(p.Name, new TextBox { Name = p.Name, Text = (string)p.GetValue(data) }))).ToList();
		return () => new TuQian<string>().With(t => boxes.ForEach(b => b.p.SetValue(t, b.box.Text)));
	}
}

public class FormAbout : FieldForm
{
	public FormAbout(string role, string version, string date) : base("关于")
	{
		Field("用户角色", new Label { Text = role });
		Field("版本", new Label { Text = version });
		Field("更新日期", new Label { Text = date });
	}
}

public static class TestPalettes
{
	public static void GXProjectManage()
	{
		var palette = new Autodesk.AutoCAD.Windows.PaletteSet("项目管理");
		var grid = FieldForm.NewGrid();
		palette.Add("项目信息", grid);
		var read = grid.AddTuQianFields(TuQianExt.Stored);
		// Every text change in any box writes all the title fields back to the stored record.
		grid.Controls.OfType<TextBox>().ToList().ForEach(b => b.TextChanged += (s, e) => TuQianExt.Stored = read());
		palette.Visible = true;
	}
}
