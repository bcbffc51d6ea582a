/// <summary>
/// Tests vertex labels, segment labels and their export, toggling, deletion and turning on the
/// J1–J4 pipeline.
/// </summary>
public class LabelTests
{
	[Fact]
	public void VertexLabelsAreCircledNamesMergedAndDeleted()
	{
		// The vertex labeling runs once with offset -5 and once with the default. J1 at (0,0) with
		// offset -5 gives a circle at (0,-5). Exactly 4 circles in LIST show that the second run
		// merged its labels instead of adding more.
		var output = Draw("gx_vertex_labeling\n50,0\n-5\ngx_vertex_labeling\n50,0\n\nLIST\ngx_vertex_labeling_delete\n50,0\n");
		Assert.Contains("Circle layer=标注 space=Model center (0,-5,0) r 3", output);
		Assert.Contains("h 3 rot", output);
		Assert.Equal(4, output.Split(new[] { "Circle layer=标注" }, 0).Length - 1);
		Assert.Empty(All<Circle>());
	}

	[Fact]
	public void VertexExportWritesTheNodeTable()
	{
		Draw($"gx_vertex_export\n50,0\n{Temp("v.xlsx")}\n");
		Assert.Equal("点名 里程 间距 转角 X Y", Row(Temp("v.xlsx"), 0));
		// J3 lies at mileage 100+100=200. The heading turns from +y to +x there, a clockwise turn,
		// which gives -90°.
		Assert.Equal("J3 200.000 100.000 -90°00'00\" 100.000 100.000", Row(Temp("v.xlsx"), 3));
	}

	[Fact]
	public void SectionLabelsGoPerSegmentWithoutLeaderWhenLong()
	{
		Labeled("gx_symbols_jyjt\n100,20\n");
		Assert.Equal("DN100 L=100.000 DN100 L=100.000 DN100 L=100.000", Texts);
		// Each segment is 100 long, and no Line entity exists, so no leader was drawn.
		Assert.Empty(All<Line>());
	}

	[Fact]
	public void SectionLabelingErrorsEndInAMessage()
	{
		Assert.Contains("未取得有效的管径", Labeled("", 0));
		Assert.Empty(All<DBText>());
		// Two transitions at 20 and 40 face the same way.
		Assert.Contains("存在两个相邻且同向的钢塑转换", Labeled("gx_symbols_gszh\n20,0\ngx_symbols_gszh\n40,0\n"));
	}

	[Fact]
	public void SectionLabelingDeleteErasesAndResetsTheDiameter()
	{
		Labeled("gx_section_labeling_delete\n50,0\n");
		Assert.Empty(All<DBText>());
		Assert.True(Gx.PipeDN.IsNone());
	}

	[Fact]
	public void ToggleSwitchesOneOrAllLabelsBetweenLeaderAndText()
	{
		// The first toggle picks near the first label. The second pick at 300,300 hits no label
		// and prints the message.
		Assert.Contains("** 未选择有效的管段标注", Labeled("gx_section_labeling_toggleType\n50,0\n44,1.2\ngx_section_labeling_toggleType\n50,0\n300,300\n"));
		Assert.Equal(new[] { false, true, true }, Gx.SegmentTags.Select(t => t.NoLeader));
		Labeled("gx_section_labeling_toggleTypeAll\n50,0\n");
		Assert.All(Gx.SegmentTags, t => Assert.False(t.NoLeader));
	}

	[Fact]
	public void SectionExportDrawsTheNodeTableAtThePoint()
	{
		Draw("gx_section_export\n50,0\n0,-50\n");
		// The first ten texts are the five headers followed by the J1 row.
		Assert.Equal("点名 里程 转角 X Y J1 K0+000.000 0°00'00\" 0.000 0.000", string.Join(" ", All<DBText>().Take(10).Select(t => t.TextString)));
	}

	[Fact]
	public void RemoveAllExpiredSymbolsDropsTagsOffThePipeline()
	{
		// Deleting J2 at 100,0 leaves its label expired, and RemoveAllExpiredSymbols drops it.
		Draw("gx_vertex_labeling\n50,0\n5\ngx_edit_deleteVertex\n50,0\n100,0\nRemoveAllExpiredSymbols\n50,50\n");
		Assert.Equal("J1 J3 J4", string.Join(" ", Gx.VertexTags.Select(t => t.Name)));
	}

	[Fact]
	public void AdjustLabelDirectionByAngleTurnsTheSelectedLabels()
	{
		Draw("gx_vertex_labeling\n50,0\n5\nAdjustLabelDirectionByAngle\n50,0\n45\n-10,-10 10,10\n");
		// The window from -10,-10 to 10,10 catches only J1's label, which turns to 45°.
		Assert.Equal(new[] { 45.0, 0, 0, 0 }, Gx.VertexTags.Select(t => Math.Round(t.RotationAngle * 180 / Math.PI)));
	}
}
