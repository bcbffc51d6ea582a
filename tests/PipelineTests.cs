/*
 * Tests drawing pipelines from Excel and from plain polylines, picking them, and the bend arcs
 * drawn at interior vertices.
 */
using Autodesk.AutoCAD.Geometry;
using bravera.AutoCAD;
using Npoi.Mapper;

public class PipelineTests
{
	/// <summary>
	/// Reads the pipeline data stored with the polyline.
	/// </summary>
	static RanQiGuanXian Stored(Polyline p) => AbstractPipeline.Load<RanQiGuanXian>(p.ObjectId);

	[Fact]
	public void DrawsMainLineAndBranchFromExcel()
	{
		// Width 0.5 at global scale 2 gives ConstantWidth 1. The start mileage 100 makes the first
		// node read K0+100.000.
		Answer<FormDrawGx>(f => { f.XlsFileName = Sample; f.GxPressure = "中压"; f.GxWidth = 0.5; f.StartMiles = 100; });
		Run("InitializeEnvirenment\n2\n1\ngx_hzGx\n");
		var lines = All<Polyline>();
		Assert.Equal(new[] { "中压天然气管线", "中压天然气管线" }, lines.Select(p => p.Layer));
		Assert.Equal(1, lines[0].ConstantWidth);
		var main = Stored(lines[0]);
		Assert.Equal(new[] { "J1", "J2", "J3", "J4" }, main.NamedPoints.Select(p => p.Name));
		Assert.Equal("K0+100.000", main.GetNodeInfo()[0].Meters.MetersToKilometersString());
		Assert.Equal("J2", Stored(lines[1]).BifurcationPoints.Single().Name);
	}

	[Fact]
	public void ExcelWithoutPointsEndsInAMessage()
	{
		// GetTempFileName creates a file, and appending .xlsx yields a separate new path. With T
		// as object, there are no properties, so only an empty header row is written.
		var empty = Path.GetTempFileName() + ".xlsx";
		new Mapper().With(m => m.Put(new object[0], "主线")).Save(empty);
		Answer<FormDrawGx>(f => f.XlsFileName = empty);
		Assert.Contains("没有管线点", Run("gx_hzGx\n"));
		Assert.Empty(All<Polyline>());
	}

	[Fact]
	public void DrawsFromAPolylineNamingItsVertices()
	{
		ObjectId pl = ObjectId.Null;
		Answer<FormDrawGxFromPline>(f => { f.InputPolyline = pl; f.PtNamePrefix = "P"; });
		// The lambda captures pl, so by the time the dialog opens, the timer sees the id assigned
		// in setup.
		Run("gx_hzGx_fromPLine\n", () => pl = NoDraw.Pline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0) }).AddToCurrentSpace());
		var gx = Stored(All<Polyline>().Single(p => p.Layer == "中压天然气管线"));
		Assert.Equal(new[] { "P1", "P2", "P3" }, gx.NamedPoints.Select(p => p.Name));
		Assert.Equal("P", gx.PointNamePrefix);
	}

	[Fact]
	public void PickThatIsNoPipelineChangesNothing()
	{
		// The first pick at 500,500 hits nothing. The second at 1000,1 hits the plain Line drawn
		// in setup.
		var output = Draw("gx_edit_getGxPl\n500,500\ngx_edit_getGxPl\n1000,1\n", () => new Line(new Point3d(1000, 0, 0), new Point3d(1100, 0, 0)).AddToCurrentSpace());
		Assert.Contains("未选中对象", output);
		Assert.Contains("所选对象不是管线", output);
		Assert.Single(All<Line>());
	}

	[Fact]
	public void PlineHasABendArcAtEachInteriorVertex()
	{
		Draw("gx_edit_getGxPl\n50,1\n");
		Assert.Equal(3, All<Line>().Count);
		Assert.Equal("center (100,0,0) r 5 center (100,100,0) r 5", string.Join(" ", All<Arc>()));
		// The arc at J2 runs between the points 5 from the vertex along each segment, (100,5) and
		// (95,0), matching its radius.
		Assert.Equal("(100,5,0) (95,0,0)", $"{All<Arc>()[0].StartPoint} {All<Arc>()[0].EndPoint}");
	}
}
