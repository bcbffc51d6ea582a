/// <summary>
/// Tests crossing-pipe commands on the J1–J4 pipeline: drawing a crossing block, numbering
/// crossings by mileage, and editing and exporting their table.
/// </summary>
public class CrossingTests
{
	/// <summary>
	/// The 雨水 line runs from (50,-10) to (60,10) and crosses J1–J2 at x=55, mileage 55. The 给水 line
	/// crosses J3–J4 at mileage 250, so 雨水 is numbered first.
	/// </summary>
	const string Crossings = "DrawCrossPipes\n给水\n150,90\n150,110\nDrawCrossPipes\n雨水\n50,-10\n60,10\n";

	[Fact]
	public void DrawCrossPipesPutsTheKindBetweenTheTwoPoints()
	{
		Run("DrawCrossPipes\n给水\n0,0\n0,20\n");
		// Rotation 90 and scale 20 come from the pick pair going 20 straight up.
		Assert.Equal("给水 at (0,0,0) rot 90 scale 20", All<BlockReference>().Single().ToString());
	}

	[Fact]
	public void BianHaoNumbersTheCrossingsInMileageOrder()
	{
		Draw(Crossings + "gx_jcgx_bianHao\n50,0\n");
		Assert.Equal("1 2", Texts);
		Assert.Equal(55, Gx.CrossPipeTags[0].Anchor.X, 6);
		Assert.Equal("雨水 给水", string.Join(" ", Gx.CrossPipes.Select(c => c.类型)));
	}

	[Fact]
	public void EditAndExportKeepsTheEditsAndWritesThem()
	{
		var opened = 0;
		// The export run before any crossing exists opens no dialog, which is why opened ends at
		// 1.
		Answer<FormSetCrossPipeProps>(f =>
		{
			opened++;
			Grid(f).Rows[0].Cells["管径"].Value = "DN300";
			f.Controls.OfType<Button>().Single().PerformClick();
		});
		Draw($"gx_jcgx_editAndExport\n50,0\n{Crossings}gx_jcgx_editAndExport\n50,0\n{Temp("j.xlsx")}\n");
		Assert.Equal(1, opened);
		Assert.Equal("DN300", Gx.CrossPipes[0].管径);
		// The angle is atan(20/10) = 63.43°, shown as 63°26'06".
		Assert.StartsWith("1 K0+055.000 雨水 63°26'06\" DN300", Row(Temp("j.xlsx"), 1));
	}
}
