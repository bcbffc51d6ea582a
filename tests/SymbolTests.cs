/// <summary>
/// Tests pipeline symbols: inline blocks, tailed markers, electric protection, symbol labels,
/// reversing, editing, deleting and moving, with segment relabeling where a symbol splits the
/// pipeline.
/// </summary>
public class SymbolTests
{
	[Fact]
	public void PlainSymbolsGoAtThePickedPointAndSegmentNodesRelabel()
	{
		Answer<FormDxtGuanJing>(f => { f.InletDN = new PipeDiameter("DN", 100); f.OutletDN = new PipeDiameter("DN", 80); });
		// Builds ten commands with picks at x=5, 15, …, 95 and y=1. For example, i=1 gives
		// gx_symbols_gszh at 15,1.
		Labeled(string.Concat("dxt gszh PE ggfs jyjt fsj gm gtg tg bhg".Split(' ').Select((s, i) => $"gx_symbols_{s}\n{10 * i + 5},1\n")));
		Assert.Equal("大小头 钢塑转换 PE阀室 钢管阀室 绝缘接头 放散井 管帽 钢套管 砼管 保护管", Blocks());
		// The reducer at 5 has outlet DN80, and the next split comes from the transition at 15, so
		// that segment reads L=15-5=10.000, followed by De80.
		Assert.Contains("DN80 L=10.000 De80", Texts);
	}

	[Fact]
	public void ElectronicMarkerIsATailedSymbolWithItsPileNumber()
	{
		Answer<FormBiaoShiQiSelect>(f => f.SelectedBsq = "球形电子标识器(路口)");
		Draw("gx_symbols_dzbsq\n30,0\n");
		Assert.Equal("电子标识器", Gx.LeaderComponents.Single().SubType);
		Assert.Contains("球形电子标识器(路口) 桩号:K0+030.000", Texts);
	}

	[Fact]
	public void ElectricProtectionGoesInlineOnlyWithABreakerWidth()
	{
		// Dialogs take the names in turn: 绝缘法兰 for the pick at 20,0 and 测试桩 for the pick at 100,50
		// on J2–J3. Only the first becomes a block; the second becomes a leader component.
		var names = new Queue<string>(new[] { "绝缘法兰", "测试桩" });
		Answer<FormSymbolPanel>(f => f.SelectedSymbolName = names.Dequeue());
		Draw("gx_symbols_dianBaoHu\n20,0\ngx_symbols_dianBaoHu\n100,50\n");
		Assert.Equal("绝缘法兰", Blocks());
		Assert.Equal("电保护", Gx.LeaderComponents.Single().SubType);
	}

	[Fact]
	public void SymbolLabelsAreMadeMergedAndDeleted()
	{
		var output = Draw("gx_symbols_jyjt\n20,0\ngx_symbols_gm\n60,0\ngx_symbols_labelSingle\n20,0\ngx_symbols_labelAll\n50,0\nLIST\ngx_symbols_deleteAllLabel\n50,0\n");
		// The two symbols end with two labels in total, as labelAll merges with the label already
		// made.
		Assert.Equal(2, output.Split(new[] { "\"桩号:" }, 0).Length - 1);
		Assert.Contains("\"桩号:K0+060.000\"", output);
		Assert.Empty(All<DBText>());
	}

	[Fact]
	public void InverseTurnsATransitionRound()
	{
		Labeled("gx_symbols_gszh\n40,0\ngx_symbols_inverse\n40,0\n");
		Assert.True(Gx.Components.Single().IsReversed);
		// After inversion, the first 40 units read De100, and the pipe after the transition reads
		// DN100.
		Assert.StartsWith("De100 L=40.000 DN100", Texts);
	}

	[Fact]
	public void EditReducerChangesItsDiametersAndLabels()
	{
		// The first dialog, on insert, gets outlet 80. The second, on edit, gets 50. DN50 then
		// runs from 40 to 100, giving L=60.
		var outlets = new Queue<double>(new[] { 80.0, 50 });
		Answer<FormDxtGuanJing>(f => { f.InletDN = new PipeDiameter("DN", 100); f.OutletDN = new PipeDiameter("DN", outlets.Dequeue()); });
		Labeled("gx_symbols_dxt\n40,0\ngx_symbols_edit\n40,0\n");
		Assert.Equal("DN50", ((ReducerNode)Gx.Components.Single()).OutletDN.ToString());
		Assert.Contains("DN50 L=60.000", Texts);
	}

	[Fact]
	public void DeleteRelabelsOnlyWhenASegmentNodeGoes()
	{
		var output = Labeled("gx_symbols_jyjt\n20,0\ngx_symbols_gszh\n40,0\ngx_symbols_labelAll\n50,0\ngx_symbols_delete\n20,0\ngx_symbols_delete\n40,0\n");
		// The three prepares come from the initial section labeling and from the insertion and
		// deletion of the transition. The insulating joint adds none.
		Assert.Equal(3, output.Split(new[] { "Labeling prepare" }, 0).Length - 1);
		Assert.Empty(All<BlockReference>());
		Assert.DoesNotContain("桩号", Texts);
	}

	[Fact]
	public void MoveTakesSymbolsAndLabelsToTheSecondPoint()
	{
		Draw("gx_symbols_jyjt\n20,0\ngx_symbols_labelAll\n50,0\ngx_symbols_move\n20,0\n60,1\n");
		// The pick at 60,1 lands on the pipeline at (60,0,0), and its label moves to mileage 60.
		Assert.Equal("(60,0,0)", All<BlockReference>().Single().Position.ToString());
		Assert.Contains("桩号:K0+060.000", Texts);
	}
}
