/*
 * Checks environment commands: licence handling, the context menu, scale and style set-up,
 * settings and About dialogs, and how the dimension scale follows the current space.
 */
using bravera.AutoCAD;
using Raltevo.Common;
using Raltevo.Forms;
using Raltevo.Utilities;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

public class EnvironmentTests
{
	[Fact]
	public void LoadRefusesWithoutLicenceAndCommandsStayAvailable()
	{
		var output = Run("LoadDefaults\n");
		Assert.Contains("未找到许可文件", output);
		Assert.Contains("图层与线型已载入", output);
		// Without a licence, no context menu is registered, though layers and linetypes are still
		// loaded.
		Assert.Empty(AcadApp.ContextMenuExtensions);
		Assert.Contains(All<LinetypeTableRecord>(), l => l.Name == "DASHED");
	}

	[Fact]
	public void MenuRegistersAndItsItemsRunTheirCommands()
	{
		// An empty input still runs Initialize and Terminate on a new document.
		Run("");
		new GxCommands().AddMenuToCAD();
		var menu = AcadApp.ContextMenuExtensions.Single(m => m.Title == "燃气管线");
		// ContextMenuExtensions is static, so the menu is removed before later tests can see it.
		AcadApp.ContextMenuExtensions.Clear();
		menu.MenuItems.Single(m => m.Text == "载入图层线型").PerformClick();
		Assert.Contains(All<LayerTableRecord>(), l => l.Name == Layers.DimRed);
		Assert.Equal(new[] { "从Excel数据", "从图面Pline线" }, menu.MenuItems.Single(m => m.Text == "绘制管线").MenuItems.Select(m => m.Text));
	}

	[Fact]
	public void InitializeEnvirenmentStoresScaleAndStyles()
	{
		// The answers are the global scale 2, then a length unit of 0.001 meters.
		Run("InitializeEnvirenment\n2\n0.001\n");
		Assert.Equal(2, EnvirenmentExt.GlobalScale);
		Assert.Equal(0.001, EnvirenmentSettings.LengthUnitToMeters);
		Assert.False("gbxwt".GetTextStyleId().IsNull);
		Assert.Contains(All<DimStyleTableRecord>(), d => d.Name == DimStyles.JieDianDimStyle);
	}

	[Fact]
	public void CancelledInitializeEnvirenmentChangesNothing()
	{
		// An empty second answer cancels the command, so the scale stays 1 although 2 was typed.
		Run("InitializeEnvirenment\n2\n\n");
		Assert.Equal(1, EnvirenmentSettings.GlobalScale);
		Assert.True("gbxwt".GetTextStyleId().IsNull);
	}

	[Fact]
	public void TrivialSettingsSavesTheChangedValue()
	{
		var config = Globals.Singleton.MyConfig;
		var old = config.Values["管段标注字高"];
		Answer<FormTrivialSettings>(f => f.Controls.Find("管段标注字高", true)[0].Text = "4.5");
		Run("TrivialSettings\n");
		Assert.Contains("管段标注字高=4.5", File.ReadAllText(config.File));
		// Puts the old value back and saves, so the shared config file is left as found.
		config.Values["管段标注字高"] = old;
		config.Save();
	}

	[Fact]
	public void AboutShowsRoleAndVersion()
	{
		string shown = null;
		// Collects the texts of the children of the form's first control.
		Answer<FormAbout>(f => shown = string.Join(" ", f.Controls[0].Controls.Cast<Control>().Select(c => c.Text)));
		Run("Raltevo_RanQi_about\n");
		Assert.Contains(Commons.Role, shown);
		Assert.Contains(Commons.VersionNo, shown);
	}

	[Fact]
	public void DimStyleScaleFollowsTheCurrentSpace()
	{
		Run("InitializeEnvirenment\n2\n1\n");
		// Wire runs after Run so the style exists. The scale reads 1 while the new layout is
		// current and 2 in Model, which matches the global scale given.
		Wire();
		LayoutExt.CreateLayout("布局1", "A4");
		var style = All<DimStyleTableRecord>().Single(d => d.Name == DimStyles.JieDianDimStyle);
		Assert.Equal(1, style.Dimscale);
		AcadApp.SetSystemVariable("CTAB", "Model");
		Assert.Equal(2, style.Dimscale);
		// Unhooks the handlers so they do not fire in later tests.
		new GxCommands().CleanEventHandlers();
	}
}
