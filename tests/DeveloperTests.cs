/// <summary>
/// Runs developer diagnostic commands on a new drawing and checks their printouts and the entity
/// counts they leave behind.
/// </summary>
public class DeveloperTests
{
	[Fact]
	public void BenchmarkTimesTheRoundTripOfAnXmlFile()
	{
		File.WriteAllText(Temp("b.xml"), "<a>绘图</a>");
		// Benchmark prompts for the file path on the next input line.
		Assert.Contains("[Read Zip]", Run($"Benchmark\n{Temp("b.xml")}\n"));
	}

	[Fact]
	public void TestAddToCurrentSpaceXDrawsAndReadsBackTheLines()
	{
		Assert.Contains("[IdHandle -> ObjectId]", Run("TestAddToCurrentSpaceX\n"));
		// All<Line> counts every line in the drawing after the command has drawn and read back.
		Assert.Equal(179, All<Line>().Count);
	}

	[Fact]
	public void TestDatabaseAndTestDataStoreReportOnTheDrawing()
	{
		var output = Run("TestDatabase\nTestDataStore\n");
		Assert.Contains("LayerTableId: (2)", output);
		Assert.Contains(", 0, True, True", output);
	}

	[Fact]
	public void TestNote2AndTestCustomTagDrawEachKind()
	{
		Run("TestNote2\nTestCustomTag\n");
		Assert.Equal(18, All<Line>().Count(l => l.ColorIndex == 1));
		Assert.Contains("桩号:K0+000.000", Texts);
	}

	[Fact]
	public void TestDynamicBlockInsertsTheNamedDrawingOrSaysItIsMissing()
	{
		// File.Delete does not throw when the file is absent, but it throws when this folder is
		// missing. The first run therefore takes the missing-file branch, and the written file
		// lets the second run insert it.
		var dwg = @"C:\Drawings\20190426-交流资料\图签\a2.dwg";
		File.Delete(dwg);
		Assert.Contains("找不到图形文件", Run("TestDynamicBlock\n"));
		File.WriteAllText(dwg, "LINE 0 0 10 0\n");
		Run("TestDynamicBlock\n");
		Assert.Equal("a2 at (-1000,-1000,0) rot 0 scale 1 [查寻=1.5]", Blocks(true));
	}

	[Fact]
	public void TestBlockDrawsThreeInstancesOfBlock003()
	{
		Run("TestBlock\n");
		// Index 1 is the second of the three references.
		Assert.Equal("Block003 at (100,50,0) rot 15 scale 1 T01=001 T02=002", All<BlockReference>()[1].ToString());
	}

	[Fact]
	public void PickedEntityCommandsPrintWhatTheyFind()
	{
		// Each command is followed by its pick point. GetCurveParam at 150,-12.5 prints the
		// parameter change and the point (130,-12.5,0) that it found.
		var output = Run("TestCustomTag\nGetGroupId\n0,0\nGetCurveParam\n150,-12.5\nTestCompare\n0,0\nTestCompare\n60,0\n");
		// Checks the line after the "select a group" prompt, which carries the printed id.
		Assert.Contains("(", output.Split('\n').SkipWhile(l => !l.StartsWith("select a group")).ElementAt(1));
		Assert.Contains("0 -> 4\n(130,-12.5,0)", output);
		Assert.Contains("\"EndPoint: (5,10,0)\" -> \"EndPoint: (65,10,0)\"", output);
	}

	[Fact]
	public void TestRotatedDimensionDrawsDimensionsFramesAndAxes()
	{
		Run("TestRotatedDimension\n");
		// All three counts cover the whole drawing, not one selection.
		Assert.Equal(288, All<RotatedDimension>().Count);
		Assert.Equal(12, All<Polyline>().Count);
		Assert.Equal(24, All<Line>().Count(l => l.ColorIndex == 1));
	}
}
