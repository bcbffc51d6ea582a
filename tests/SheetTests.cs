/*
 * Tests frame generation along the pipeline, label turning to frames, sheet layouts with viewports
 * and legends, frame deletion, block bursting and frame resizing.
 */
using bravera.Structure.Element;

public class SheetTests
{
	// Scale 0.5: frames A01 and A02 of 200 x 125.
	static string Framed(string input, Action setup = null) => Labeled("InitializeEnvirenment\n0.5\n1\nGenerateFrames\n50,0\nA01\n" + input, setup: setup);
	/// <summary>
	/// Converts radians to degrees rounded to two places, as the assertions compare.
	/// </summary>
	static double[] Degrees<T>(System.Collections.Generic.IEnumerable<T> tags) where T : bravera.Structure.Raltevo.CustomTag =>
		tags.Select(t => Math.Round(t.RotationAngle * 180 / Math.PI, 2)).ToArray();

	[Fact]
	public void GenerateFramesCoversThePipelineInTurnedNumberedFrames()
	{
		Framed("");
		Assert.Equal("A01 A02", string.Join(" ", Gx.Frames.Select(f => f.DrawingNumber)));
		Assert.Equal(new[] { 38.66, 11.31 }, Degrees(Gx.Frames));
	}

	[Fact]
	public void LabelsTurnToTheirFrameOrToThePickedFrame()
	{
		Framed("AdjustSingleLabelDirection\n50,0\n64.199,9.102\n");
		Assert.Equal(new[] { 0, 11.31, 11.31 }, Degrees(Gx.SegmentTags));
		// Framed starts a new drawing, so this assertion does not depend on the previous command.
		Framed("AdjustLabelDirection\n50,0\n");
		Assert.Equal(new[] { 38.66, 11.31, 11.31 }, Degrees(Gx.SegmentTags));
	}

	[Fact]
	public void GenerateViewportsLaysOutASheetPerFrameWithLegends()
	{
		Answer<FormBiaoShiQiSelect>(f => f.SelectedBsq = "球形电子标识器(路口)");
		Framed("gx_symbols_jyjt\n30,0\ngx_symbols_dzbsq\n60,0\nGenerateViewports\n50,0\n",
			() => new GroupTemplate2("球形", new DrawingObject2[0]).DrawBlockTableRecord(2.5, 0.8, ObjectId.Null, "0", true));
		// Each viewport's twist is its frame's angle negated: 38.66 gives -38.66.
		Assert.Equal(new[] { -38.66, -11.31 }, All<Viewport>().Select(v => Math.Round(v.TwistAngle * 180 / Math.PI, 2)));
		Assert.Contains("图签 at (820,0,0) rot 0 scale 1 工程名称= 子项名称= 图号=A02 TKINDEX=2", Blocks(true));
		Assert.Contains("dzbsqRec at (5,263,0) rot 0 scale 1 符号= 类型=球形电子标识器(路口) 备注=路口", Blocks(true));
		Assert.Contains("绝缘接头tl", Blocks());
	}

	[Fact]
	public void DeleteAllFramesErasesThem()
	{
		Framed("DeleteAllFrames\n50,0\n");
		Assert.DoesNotContain(All<Entity>(), e => e.Layer == "图框");
	}

	[Fact]
	public void BurstBlockReferenceTurnsTheTitleBlockIntoEntities()
	{
		Framed("GenerateViewports\n50,0\nCTAB 管线分幅图\nBurstBlockReference\n400,0\n");
		// BurstBlockReference runs in the 管线分幅图 layout. Picking 400,0 bursts one of the two title
		// blocks, and its A01 text stays at x=340.
		Assert.Equal(1, All<BlockReference>().Count(b => b.Name == "图签"));
		Assert.Contains(All<DBText>(), t => t.TextString == "A01" && t.Position.X == 340);
	}

	[Fact]
	public void ModifyBoundingBoxSizeSetsThePickedFramesLength()
	{
		Framed("ModifyBoundingBoxSize\n64.199,9.102\n300\n");
		// Only the picked second frame changes length. The first keeps 200.
		Assert.Equal(new[] { 200.0, 300 }, Gx.Frames.Select(f => f.Width));
	}
}
