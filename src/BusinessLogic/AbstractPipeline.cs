/*
 * Holds a pipeline's vertices, symbols, map frames and crossing records, and stores them as XML in
 * the drawing's flex data store under the handle of a polyline that mirrors the vertices. Every
 * geometric query goes through Pline, which is rebuilt from NamedPoints on each access, so
 * chainage, directions and snapping follow the current vertex list. Derived classes supply
 * labelling, vertex arcs, drawing-number schemes and vertex-change handling through the abstract
 * members. ChangeNodes calls ChangeNodesSave and then VertexChangedEvent, in that order.
 * SaveToEntity writes the polyline and the XML together so that they stay in step.
 */
using System.Collections;
using MoreLinq;
using static bravera.AutoCAD.AcadFormExt;

namespace Raltevo.BusinessLogic;

public abstract class AbstractPipeline
{
	public string Handle { get; set; }
	public List<NamedPoint> NamedPoints { get; set; } = new();
	public List<NamedPoint> BifurcationPoints { get; set; } = new();
	public string Layer { get; set; }
	public double LineWeight { get; set; }
	public double StartMeters { get; set; }
	public string PointNamePrefix { get; set; }
	public PipeDiameter PipeDN { get; set; } = new();
	public List<PipelineNode> Components { get; set; } = new();
	public List<BoundingBox> Frames { get; set; } = new();
	public List<JcgxCountData> CrossPipes { get; set; } = new();
	public List<SimpleLeaderTag> CrossPipeTags { get; set; } = new();

	/// <summary>
	/// These are derived values, so XmlIgnore keeps them out of the stored XML; Points and Pline
	/// are rebuilt on every read.
	/// </summary>
	[XmlIgnore] public List<Point3d> Points => NamedPoints.Select(p => (Point3d)p.Point).ToList();
	[XmlIgnore] public Config Config => Globals.Singleton.MyConfig;
	[XmlIgnore] public Polyline Pline => NoDraw.Pline(Points);

	protected abstract List<LeaderTag> GetLeaderTagsForRotate();
	public abstract void UpdateSegmentLabel();
	protected abstract void AddArcOnVertex(List<ObjectId> curves, double arcRadius);
	protected abstract Func<int, string> GetDrawingNumberMethod(string sampleDrawingNumber);
	public abstract void Illustration(List<MapBoxAndViewRect> rects);
	protected abstract void ChangeNodesSave(List<Point3d> newPts, int fromIndex, int toIndex);
	public abstract void VertexChangedEvent();
	public virtual void RetriveCustomTagsByExisting() => Frames.RemoveNotAlive();

	#region Storage
	public void SaveToEntity()
	{
		// When Handle is null or its ObjectId is null, a new polyline is added to model space and
		// its handle replaces the old one before anything is serialized.
		var id = Handle == null ? ObjectId.Null : new IdHandle { Handle = Handle }.ObjectId;
		if (id.IsNull) Handle = NoDraw.Pline(Points).AddTo(App.Db.ModelSpaceId()).Handle.ToString();
		new IdHandle { Handle = Handle }.ObjectId.AWith((Polyline p) =>
		{
			p.SetPoints(Points);
			p.Layer = Layer;
			p.ConstantWidth = LineWeight;
		});
		// Serializing after Handle is settled puts the final handle into the XML, and that handle
		// is the store key that Load reads.
		var xml = new StringWriter();
		new XmlSerializer(GetType()).Serialize(xml, this);
		App.Db.FlexDataStore().SetValue(Handle, xml.ToString());
	}
	/// <summary>
	/// Deserializes only when the root tag is T's name followed by a space, so a record whose root
	/// is another type's name yields null instead of being read as T.
	/// </summary>
	public static T Load<T>(ObjectId polyline) where T : AbstractPipeline =>
		App.Db.FlexDataStore().GetValue(polyline.Handle.ToString())
			.MapSome(xml => xml.Contains($"<{typeof(T).Name} ") ? (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml)) : null);
	public void Zoom() => Interaction.Zoom(new Point3d(Points.Min(p => p.X), Points.Min(p => p.Y), 0), new Point3d(Points.Max(p => p.X), Points.Max(p => p.Y), 0));
	#endregion

	#region Geometry
	double Scale => EnvirenmentSettings.GlobalScale;
	public Point3 ClosestPoint(Point3 p) => Pline.GetClosestPointTo((Point3d)p, false);
	/// <summary>
	/// A point counts as on the pipeline when it lies within 0.01 drawing units of the closest
	/// point on Pline.
	/// </summary>
	public bool IsOnPipeline(Point3 p) => ClosestPoint(p).DistanceTo(p) < 0.01;
	public double Distance(Point3 p) => Pline.GetDistAtPoint((Point3d)p);
	public Point3 PointAtDistance(double distance) => Pline.GetPointAtDist(distance);
	/// <summary>
	/// Turns a distance along the polyline into chainage; for example, StartMeters 100, distance
	/// 250 and LengthUnitToMeters 1 give 350.
	/// </summary>
	double Meters(double distance) => StartMeters + distance * EnvirenmentSettings.LengthUnitToMeters;
	public string PileNumber(Point3 p) => Meters(Distance(p)).MetersToKilometersString();
	/// <summary>
	/// Gives the unit tangent by taking the first derivative at p's parameter and scaling it by
	/// 1/length.
	/// </summary>
	public Vector3 Direction(Point3 p) => ((Vector3)Pline.GetFirstDerivative(Pline.GetParameterAtPoint((Point3d)p))).Map(v => v * (1 / v.Length));
	public Vector3 GetPerpendicularDirection(Point3 p) => Vector3.VectorBy(Direction(p).Angle + Math.PI / 2, 1);

	/// <summary>
	/// The tag follows the pipe direction, and its text sits leaderLength*globalScale to the left
	/// of the tangent; for example, a +X tangent with length 10 and scale 2 puts Position 20 units
	/// above the anchor.
	/// </summary>
	public T GetLeaderCore<T>(string name, Point3 anchor, double leaderLength, double globalScale) where T : LeaderTag, new() => new T
	{
		Name = name,
		Anchor = anchor,
		Scale = globalScale,
		RotationAngle = Direction(anchor).Angle,
		Position = anchor + GetPerpendicularDirection(anchor) * (leaderLength * globalScale)
	};
	public List<T> RemoveAnchorNotOnPipeline<T>(List<T> tags) where T : CustomTag
	{
		// The drawn entities of off-pipeline tags are erased before the tags are dropped from the
		// list, so no drawn copies are left behind.
		tags.Where(t => !IsOnPipeline(t.Anchor)).Erase();
		tags.RemoveAll(t => !IsOnPipeline(t.Anchor));
		return tags;
	}
	public void RemoveAllExpiredSymbols()
	{
		// Walks every writable property holding an IList and removes CustomTags that are invalid
		// or off the pipeline, leaving BoundingBox frames alone; ToList snapshots the matches so
		// that removing them does not disturb the enumeration.
		foreach (var list in GetType().GetProperties().Where(p => p.CanWrite).Select(p => p.GetValue(this)).OfType<IList>())
			foreach (var tag in list.OfType<CustomTag>().Where(t => !(t is BoundingBox) && (!t.IsValid || !IsOnPipeline(t.Anchor))).ToList())
			{
				tag.Erase();
				list.Remove(tag);
			}
	}
	#endregion

	#region Vertices
	/// <summary>
	/// Numbers new points after the largest numeric suffix among the existing names; with J3 and J7
	/// present, n=1 gives prefix plus 8. Names without digits count as 0, and an empty list starts
	/// from 0.
	/// </summary>
	string NewPointName(int n) => $"{PointNamePrefix}{NamedPoints.Select(p => BusinessRule.ParsePointName(p.Name).Item2).DefaultIfEmpty(0).Max() + n}";
	/// <summary>
	/// The points go in after index, between vertex index and index+1. ToList builds all the names
	/// before InsertRange runs, so they number 1, 2, 3… past the current maximum.
	/// </summary>
	public void AddNodes(int index, List<Point3d> pts) =>
		NamedPoints.InsertRange(index + 1, pts.Select((p, i) => new NamedPoint(NewPointName(i + 1), p)).ToList());
	public void DeleteVertexes(int index, int count) => NamedPoints.RemoveRange(index, count);
	/// <summary>
	/// Snaps the picked point to the nearest vertex and returns that vertex's index, or -1 when no
	/// point is given.
	/// </summary>
	int PickVertex(string prompt) => Interaction.GetPoint(prompt) is Point3d p ? NamedPoints.IndexOf(NamedPoints.MinBy(np => np.Point.DistanceTo(p)).First()) : -1;
	public void ChangeNodes()
	{
		// If either pick yields no point, the command ends before anything changes.
		var from = PickVertex("选择替换段的起点:");
		var to = from < 0 ? -1 : PickVertex("选择替换段的终点:");
		if (to < 0) return;
		// Collects points until GetPoint returns no value. If none were entered, a polyline's
		// vertices may be used instead, and the list stays empty when that selection returns
		// nothing.
		var pts = MoreEnumerable.Generate(Interaction.GetPoint("指定新线路的点(回车结束):"), _ => Interaction.GetPoint("下一点(回车结束):"))
			.TakeWhile(p => p.HasValue).Select(p => p.Value).ToList();
		if (pts.Count == 0) pts = Interaction.GetEntity("或选择新线路的多段线:", typeof(Polyline)).MapSome(id => id.GetPolyPoints().ToList()) ?? pts;
		ChangeNodesSave(pts, from, to);
		VertexChangedEvent();
	}
	public List<ObjectId> DrawPline()
	{
		// Creates one Line per consecutive vertex pair, so n vertices give n-1 lines; the derived
		// class then adds vertex arcs using the configured bend radius times the global scale.
		var curves = Points.Pairwise((a, b) => (Entity)new Line(a, b) { Layer = Layer }).AddToCurrentSpace();
		AddArcOnVertex(curves, Config.ReadNumber<double>("弯管半径") * Scale);
		return curves;
	}
	#endregion

	#region Symbols
	public void InsertSymbol(string blockName, Point3d pt)
	{
		// Only the reducer block opens the diameter dialog; if that yields null, nothing is
		// inserted.
		var node = blockName != Blocks.Reducer ? new PipelineNode()
			: ShowModalDialog(new FormDxtGuanJing(PipeDN, PipeDN), f => new ReducerNode { InletDN = f.InletDN, OutletDN = f.OutletDN });
		node?.With(n =>
		{
			n.Name = blockName;
			// The symbol snaps to the pipeline and aligns with the tangent at that point.
			n.Anchor = ClosestPoint(pt);
			n.RotationAngle = Direction(n.Anchor).Angle;
			n.Scale = Scale;
			n.Layer = Layer;
			n.Draw();
			Components.Add(n);
			// Segment labels are redrawn only when the node is a segment node (a transition or any
			// reducer).
			if (n.IsSegmentNode) UpdateSegmentLabel();
		});
	}
	public void SetReducerNode(ReducerNode reducer, PipeDiameter inlet, PipeDiameter outlet)
	{
		reducer.InletDN = inlet;
		reducer.OutletDN = outlet;
		reducer.Draw();
	}
	public void ReverseNode(PipelineNode node)
	{
		node.IsReversed = !node.IsReversed;
		node.Draw();
		if (node.IsSegmentNode) UpdateSegmentLabel();
	}
	/// <summary>
	/// Moves the tags to the pipeline point nearest the pick. Leader text positions shift by the
	/// same offset as the anchor, and text below that starts with the pile-number prefix is
	/// recomputed for the new chainage.
	/// </summary>
	public void MoveGuanXianSymbol(Point3 from, List<CustomTag> tags) => Interaction.GetPoint("选择移动到的点:").WithSome(p =>
	{
		var to = ClosestPoint(p);
		foreach (var tag in tags)
		{
			tag.Anchor = to;
			tag.RotationAngle = Direction(to).Angle;
			if (tag is LeaderTag l) l.Position = l.Position + (to - from);
			if (tag is LeaderTag t && (t.TextBelow ?? "").StartsWith("桩号:")) t.TextBelow = $"桩号:{PileNumber(to)}";
		}
		tags.Draw();
		if (tags.OfType<PipelineNode>().Any(n => n.IsSegmentNode)) UpdateSegmentLabel();
	});
	#endregion

	/// <summary>
	/// Lists vertices with chainage and turning angle, merged with bifurcation points and sorted by
	/// chainage. At equal chainage a vertex comes first, because false sorts before true. Vertex i
	/// has parameter i on the polyline, which gives its distance.
	/// </summary>
	public List<NodeInfo> GetNodeInfo()
	{
		var pl = Pline;
		var last = NamedPoints.Count - 1;
		double Dir(int i) => Math.Atan2(Points[i + 1].Y - Points[i].Y, Points[i + 1].X - Points[i].X);
		// IEEERemainder folds the heading change into [-π, π]; for example, 170° followed by -170°
		// gives -340°, which becomes +20°. First and last vertices get angle 0.
		double Turn(int i) => Math.IEEERemainder(Dir(i) - Dir(i - 1), 2 * Math.PI);
		return NamedPoints.Select((p, i) => new NodeInfo
		{
			Name = p.Name, Point = p.Point, Meters = Meters(pl.GetDistanceAtParameter(i)),
			Angle = i == 0 || i == last ? 0 : Turn(i), IsFirst = i == 0, IsLast = i == last, RawIndex = i
		})
		.Concat(BifurcationPoints.Select(b => new NodeInfo { Name = "", Point = b.Point, Meters = Meters(Distance(b.Point)), RawIndex = -1 }))
		.OrderBy(n => n.Meters).ThenBy(n => n.RawIndex == -1)
		.ToList();
	}

	#region Map sheets
	double FrameWidth => Config.ReadNumber<double>("图框\\宽度");
	double FrameHeight => Config.ReadNumber<double>("图框\\高度");
	/// <summary>
	/// Frames step along the pipeline at 90% of the frame width, so neighbours overlap by 10%. For
	/// example, width 400 and length 1000 give a step of 360 and ceil(1000/360)=3 frames. Each
	/// frame is centred on the chord between its start and end points and turned to that chord, and
	/// the last end is clamped to the pipeline length.
	/// </summary>
	public void GenerateFrames() => Interaction.GetString("输入示例图号(如 A01):").WithSome(sample =>
	{
		var number = GetDrawingNumberMethod(sample);
		var width = FrameWidth * Scale;
		var step = width * 0.9;
		var length = Pline.Length;
		DeleteAllFrames();
		Frames.AddRange(Enumerable.Range(0, (int)Math.Ceiling(length / step)).Select(i =>
		{
			var a = PointAtDistance(i * step);
			var b = PointAtDistance(Math.Min(length, (i + 1) * step));
			return new BoundingBox
			{
				Anchor = a + (b - a) * 0.5, RotationAngle = (b - a).Angle, Width = width, Height = FrameHeight * Scale,
				BoxIndex = i + 1, DrawingNumber = number(i + 1), Layer = Layers.FrameLayer
			};
		}));
		Frames.Draw();
	});
	public void DeleteAllFrames() => Frames.EraseAndClear();
	public void GenerateViewports()
	{
		// Places one viewport per frame in BoxIndex order, side by side with a 20-unit gap. Each
		// viewport shows the frame centre, twisted by the negative frame angle so the frame
		// appears upright, at scale 1/GlobalScale. Each sheet also gets a title block whose
		// attributes merge the stored title data with the drawing number and the sheet index and
		// count.
		LayoutExt.CreateLayout("管线分幅图", "A3");
		var titleBlock = DrawX.GetBlockOrImportFromFile("图签");
		var tuqian = TuQianExt.ToStringDictionary(TuQianExt.Stored);
		var rects = Frames.OrderBy(f => f.BoxIndex).Select((box, i) =>
		{
			var rect = new ViewRect(new Point3(i * (FrameWidth + 20), 0, 0), new Point3(i * (FrameWidth + 20) + FrameWidth, FrameHeight, 0));
			new Viewport
			{
				CenterPoint = (Point3d)(rect.Min + (rect.Max - rect.Min) * 0.5), Width = FrameWidth, Height = FrameHeight,
				ViewTarget = (Point3d)box.Anchor, TwistAngle = -box.RotationAngle, CustomScale = 1 / Scale
			}.AddToCurrentSpace();
			new[] { new GroupInstance2(titleBlock, new Csys3(rect.CornerPoint(true, false)), new Dictionary<string, string>(tuqian)
			{
				["图号"] = box.DrawingNumber, ["TKINDEX"] = $"{i + 1}", ["TKCOUNT"] = $"{Frames.Count}"
			}) }.DrawBlockReferences("0");
			return new MapBoxAndViewRect { Box = box, Rect = rect };
		}).ToList();
		Illustration(rects);
	}
	/// <summary>
	/// Pipe sets the angle on each tag lazily, as Draw enumerates the sequence.
	/// </summary>
	void RotateTags(IEnumerable<LeaderTag> tags, double angle) => tags.Pipe(t => t.RotationAngle = angle).Draw();
	/// <summary>
	/// Each leader tag whose anchor lies inside a frame border takes that frame's angle; a tag
	/// inside overlapping frames keeps the angle of the later frame in the list.
	/// </summary>
	public void AdjustLabelDirection() => Frames.ForEach(f => RotateTags(GetLeaderTagsForRotate().Where(t => Geometry2DAlgorithm.IsPointIn(f.GetBorder(), t.Anchor)), f.RotationAngle));
	public void AdjustLabelDirectionBySpecifiedBox() => Interaction.GetEntity("选择图框:")
		.MapSome(id => Frames.FindById<BoundingBox>(id))
		.WithSome(f => RotateTags(GetLeaderTagsForRotate().Where(t => Geometry2DAlgorithm.IsPointIn(f.GetBorder(), t.Anchor)), f.RotationAngle));
	public void AdjustLabelDirectionByAngle(List<IdHandle> ids, double angle)
	{
		// A non-numeric angle such as NaN leaves the tags untouched; otherwise only tags sharing
		// an id with ids are rotated.
		if (DoubleExt.IsNumber(angle)) RotateTags(GetLeaderTagsForRotate().Where(t => t.Ids.Intersect(ids).Any()), angle);
	}
	public void ChangeFrameLength(BoundingBox box, double length)
	{
		if (!DoubleExt.IsNumber(length)) return;
		box.Width = length;
		box.Draw();
		SaveToEntity();
	}
	/// <summary>
	/// The legend block name is added to the requested names, and Distinct prevents duplicate
	/// dictionary keys.
	/// </summary>
	protected Dictionary<string, IdHandle> ImportIllustrationsByFile(IEnumerable<string> names) =>
		names.Attach("图例tl").Distinct().ToDictionary(n => n, DrawX.GetBlockOrImportFromFile);
	#endregion

	#region Crossing pipelines
	/// <summary>
	/// Finds block references on the crossing-pipe layer whose direction segment (position to
	/// position plus the rotation vector scaled by the X scale) meets a pipeline segment. They are
	/// ordered by chainage and numbered from 1. Existing records are matched by block handle, so
	/// fields entered by hand, such as depth and owner, survive renumbering.
	/// </summary>
	List<(JcgxCountData Data, Point3 At)> Crossings() => QuickSelection.SelectAll(FilterList.Create().AddType(typeof(BlockReference)).Layer(Layers.JiaoChaGuanXianLayer))
		.ASelect((BlockReference b) => (b.Handle.ToString(), b.Name, (Point3)b.Position, Vector3.VectorBy(b.Rotation, b.ScaleFactors.X)))
		.Select(c => (c, at: Points.Pairwise((p, q) => Geometry2DAlgorithm.SegmentIntersection(p, q, c.Item3, c.Item3 + c.Item4)).FirstOrDefault(x => x.HasValue)))
		.Where(c => c.at.HasValue)
		.OrderBy(c => Distance(c.at.Value))
		.Select((c, i) => (CrossPipes.FirstOrDefault(d => d.Handle == c.c.Item1) ?? new JcgxCountData()).With(d =>
		{
			d.编号 = i + 1;
			d.桩号 = PileNumber(c.at.Value);
			d.类型 = c.c.Item2;
			d.交叉角度 = (c.c.Item4.Angle - Direction(c.at.Value).Angle).GetSharpAngle().RadianToDmsString();
			d.Handle = c.c.Item1;
		}).Map(d => (d, c.at.Value)))
		.ToList();
	/// <summary>
	/// Also replaces CrossPipes, which drops records whose blocks no longer cross the pipeline.
	/// </summary>
	public List<JcgxCountData> GetCrossPipeCountData() => CrossPipes = Crossings().Select(c => c.Data).ToList();
	public void JcgxBianHao()
	{
		var crossings = Crossings();
		CrossPipes = crossings.Select(c => c.Data).ToList();
		// Old number tags are erased before new ones are made: one per crossing, labelled with its
		// sequence number and kept at angle 0.
		CrossPipeTags.EraseAndClear();
		CrossPipeTags.AddRange(crossings.Select(c => GetLeaderCore<SimpleLeaderTag>($"{c.Data.编号}", c.At, CommonConstants.RanQiSegmentLeaderLength, Scale)
			.With(t => { t.Layer = Layers.DimRed; t.RotationAngle = 0; t.Style = new TextStyle { Height = Config.ReadNumber<double>("符号标注字高") }; })));
		CrossPipeTags.Draw();
	}
	#endregion
}
