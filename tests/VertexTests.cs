/// <summary>
/// Tests adding, deleting and replacing vertices, and relabeling after such edits on pipelines that
/// carry labels.
/// </summary>
public class VertexTests
{
	[Fact]
	public void AddVertexInsertsAfterTheSegmentStartWithAFreshName()
	{
		Draw("gx_edit_addVertex\n50,0\n50,0\n50,20\n");
		// J1 to J4 are taken, so the new vertex is named J5 and sits after the picked segment's
		// start.
		Assert.Equal("J1 J5 J2 J3 J4", Names);
	}

	[Fact]
	public void DeleteVertexTakesTheNearestOnlyWithinTolerance()
	{
		// The first pick at 100,50 is too far from every vertex. The pick at 100,1 is close enough
		// to remove J2.
		Assert.Contains("您拾取的点离已有点太远", Draw("gx_edit_deleteVertex\n100,50\n100,50\ngx_edit_deleteVertex\n100,0\n100,1\n"));
		Assert.Equal("J1 J3 J4", Names);
	}

	[Fact]
	public void AlterVertexesReplacesTheRouteUnlessTheVerticesAreReversed()
	{
		// The second call picks the vertices in reversed order and leaves the route as it was.
		Draw("gx_edit_alterVertexes\n0,0\n200,100\n0,0\n0,50\n\ngx_edit_alterVertexes\n0,0\n0,0\n200,100\n0,50\n200,50\n\n");
		Assert.Equal("J1 J5 J6 J4", Names);
	}

	[Fact]
	public void VertexChangeRelabelsOnlyLabeledPipelines()
	{
		Answer<FormGxGuanJing>(f => f.GuanJing = new PipeDiameter("DN", 100));
		// Wire runs in setup so the vertex-change handler relabels after deleteVertex.
		var output = Draw("gx_edit_addVertex\n50,0\n50,0\n50,20\ngx_vertex_labeling\n100,50\n5\ngx_section_labeling\n100,50\n8\n"
			+ "gx_edit_deleteVertex\n100,50\n50,20\n\n\n", Wire);
		Assert.Equal(3, output.Split(new[] { "默认引线长度" }, 0).Length - 1);
		// After J5 goes, the segment midpoints are at x=50 (J1–J2), x=100 (J2–J3) and x=150
		// (J3–J4).
		Assert.Equal(new[] { 50.0, 100, 150 }, Gx.SegmentTags.Select(t => t.Anchor.X));
	}
}
