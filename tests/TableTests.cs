/*
 * Tests title block data, the achievement and material tables drawn in layouts or written to
 * Excel, and how cancelling either table dialog stops drawing.
 */
using bravera.AutoCAD;

public class TableTests
{
	/// <summary>
	/// Answers for the title-block dialog and the class grid, each closed with the given button.
	/// Call again before every run, as answers expire with it.
	/// </summary>
	static void Classes(DialogResult titleBlock = DialogResult.OK, DialogResult classes = DialogResult.OK)
	{
		Answer<FormTuQian>(f => f.Controls.Find("工程名称", true)[0].Text = "示范工程", titleBlock);
		Answer<FormAssignPtRankCgb>(f => Grid(f).Rows.Cast<DataGridViewRow>().ToList().ForEach(r => r.Cells["Class"].Value = "一级"), classes);
	}

	[Fact]
	public void ProjectManageKeepsTheTitleBlockDataInTheDrawing()
	{
		// Answer<Form> matches any form and fills its 设计 field.
		Answer<Form>(f => f.Controls.Find("设计", true)[0].Text = "张三");
		Run("ProjectManage\n");
		Assert.Equal("张三", TuQianExt.Stored.设计);
	}

	[Fact]
	public void AchievementTableFillsA4PagesOfTwentyFiveRows()
	{
		Classes();
		// 30 zigzag points give 30 rows on two A4 pages of 25. Row 26 is the first row on the
		// second page.
		Run("gx_cgb\n5,0\n", () => Pipeline(Enumerable.Range(0, 30).Select(i => (i * 10.0, i % 2 * 10.0)).ToArray()));
		Assert.Equal("管道中线成果表", Info.CurrentLayoutName);
		var pages = All<BlockReference>().Where(b => b.Name == "材料表样式A4").ToList();
		Assert.Equal("工程名称=示范工程 子项名称= TKINDEX=2 TKCOUNT=2", string.Join(" ", pages[1].AttributeCollection.Take(4)));
		Assert.Equal(30, All<BlockReference>().Count(b => b.Name == "AchievementRow"));
		Assert.Contains("(305.5,236,0) rot 0 scale 1 序号=26", Blocks(true));
	}

	[Fact]
	public void CancellingEitherDialogDrawsNoTable()
	{
		Classes(DialogResult.Cancel);
		Draw("gx_cgb\n50,0\n");
		Classes(classes: DialogResult.Cancel);
		Draw("gx_cgb\n50,0\n");
		Assert.Empty(All<BlockReference>());
	}

	[Fact]
	public void ExcelAchievementTableHoldsTheRows()
	{
		Classes();
		Draw($"gx_excelsc\n50,0\n{Temp("c.xlsx")}\n");
		// Row 0 is the header and row 1 is J1, so row 2 is J2: a 90° turn at mileage 100.
		Assert.Equal("2 J2 90°00'00\" K0+100.000 0.000 100.000 一级", Row(Temp("c.xlsx"), 2));
	}

	[Fact]
	public void MaterialTableListsTheBendsOfThreeDegreesAndMore()
	{
		Classes();
		// At (100,0), the turn is atan(3/100) = 1.72°, under 3°, so it is left out. At (200,3),
		// the turn is 90 - 1.72 = 88°16'54" at mileage 100 + √(100²+3²) = 200.045.
		Run("gx_material\n50,0\n", () => Pipeline((0, 0), (100, 0), (200, 3), (200, 100)));
		Assert.Equal("序号=1 管线桩号=K0+200.045 转角=88°16'54\" 朝向=平面 备注=一级",
			string.Join(" ", All<BlockReference>().Single(b => b.Name == "MaterialBomRow").AttributeCollection));
		Assert.Equal("热煨弯管明细表", Info.CurrentLayoutName);
	}
}
