/*
 * Gas pipeline entity that keeps its labels as serialized tag lists, each paired with a list of
 * drawing handles, and builds those tags from the pipeline's points and components. Segment
 * labeling gathers named points, reducers and steel-plastic transits into distance-ordered section
 * nodes, spreads material and diameter along them, and turns each adjacent pair into a length
 * label. Vertex and component labeling follow the same route: build fresh tags, drop tags whose
 * anchors left the pipeline, then merge the fresh tags into the existing ones. Illustration adds
 * per-sheet legend tables for symbols and electronic markers, and node edits end by raising the
 * vertex-changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using MoreLinq;
using Raltevo.Common;
using Raltevo.Forms.BuzForms;
using bravera;
using bravera.AutoCAD;
using bravera.Geometry;
using bravera.Structure.Element;
using bravera.Structure.Raltevo;
using static bravera.AutoCAD.AcadFormExt;
using static bravera.AutoCAD.Info;
using static bravera.AutoCAD.Interaction;
using static bravera.Log;
using static System.Math;
using static Raltevo.Common.CommonConstants;
using static Raltevo.Common.Layers;
using static bravera.Geometry.Geometry2DAlgorithm;
using static bravera.DoubleExt;
using static bravera.InteractionX;
using static bravera.TimingExt;
using static bravera.TryExt;

namespace Raltevo.BusinessLogic
{
	/// <summary>
	/// 燃气管线只会有常规钢带钢塑两种钢种
	/// </summary>
	[Serializable]
	public class RanQiGuanXian : AbstractPipeline
	{
		#region Serialized
		/// <summary>
		/// Each handle list feeds ImportCustomTags for the tag list declared after it in
		/// RetriveCustomTagsByExisting: TailedSymbols into LeaderComponents, SegmentLabels into
		/// SegmentTags, SymbolDims into ComponentTags, VertexLabels into VertexTags.
		/// </summary>
		public List<IdHandle> TailedSymbols { get; set; } = new List<IdHandle>();
		/// <summary>
		/// Filled by InsertTailedSymbol; Illustration reads SubType to pick out the 碳钢三通 and 电子标识器
		/// entries.
		/// </summary>
		public List<SqrtTag> LeaderComponents { get; set; } = new List<SqrtTag>();
		public List<IdHandle> SegmentLabels { get; set; } = new List<IdHandle>();
		public List<SimpleLeaderTag> SegmentTags { get; set; } = new List<SimpleLeaderTag>();
		public List<IdHandle> SymbolDims { get; set; } = new List<IdHandle>();
		public List<SimpleLeaderTag> ComponentTags { get; set; } = new List<SimpleLeaderTag>();
		public List<IdHandle> VertexLabels { get; set; } = new List<IdHandle>();
		public List<SpotTag> VertexTags { get; set; } = new List<SpotTag>();
		public double VertexLeaderLength { get; set; } = CommonConstants.VertexLeaderLength;
		/// <summary>
		/// Shared by segment labels, component labels and tailed symbols; InsertTailedSymbol resets
		/// it to the constant when it is zero.
		/// </summary>
		public double SegmentLeaderLength { get; set; } = CommonConstants.RanQiSegmentLeaderLength;
		#endregion

		#region Overrided
		/// <summary>
		/// Gathers every kind of leader tag this pipeline owns into one list for rotation in the
		/// base class.
		/// </summary>
		protected override List<LeaderTag> GetLeaderTagsForRotate() =>
			LeaderComponents
				.OfType<LeaderTag>()
				.Concat(ComponentTags)
				.Concat(VertexTags)
				.Concat(SegmentTags)
				.ToList()
				;
		/// <summary>
		/// Relabels only when segment tags already exist, and passes false so the leader-length
		/// prompt is skipped.
		/// </summary>
		public override void UpdateSegmentLabel() =>
			SegmentTags
				.WithSome(_ => SectionLabeling(retriveLeaderLength: false));
		public override void RetriveCustomTagsByExisting()
		{
			base.RetriveCustomTagsByExisting();
			LeaderComponents.ImportCustomTags(TailedSymbols);
			SegmentTags.ImportCustomTags(SegmentLabels);
			ComponentTags.ImportCustomTags(SymbolDims);
			VertexTags.ImportCustomTags(VertexLabels);
		}
		/// <summary>
		/// Each vertex tuple gives the arc centre as Item2, with the start and end angles taken
		/// from Item3 and Item1. Colour index 256 is ByLayer, and the new ids are appended to the
		/// caller's curve list.
		/// </summary>
		protected override void AddArcOnVertex(List<ObjectId> curves, double arcRadius) =>
			PipelineAlgorithm.GetVertexParameters(Points)
				.Select(x => new Arc(x.Item2, arcRadius, AngleOnXoY(x.Item3), AngleOnXoY(x.Item1)) { Layer = Layer, ColorIndex = 256 }).ToArray()
				.AddToCurrentSpace()
				.Map(ids => { curves.AddRange(ids); return curves; });
		/// <summary>
		/// Keeps only the first character of the sample; with sample "A17", box 3 gives "A03" and
		/// box 123 gives "A123".
		/// </summary>
		protected override Func<int, string> GetDrawingNumberMethod(string sampleDrawingNumber)
		{
			var prefix = sampleDrawingNumber.Substring(0, 1);
			return boxIndex => $"{prefix}{boxIndex:00}";
		}
		public override void Illustration(List<MapBoxAndViewRect> rects)
		{
			var nodes = GetNodeInfo();
			// Symbol names come from crossing-line block references, components and 碳钢三通 leader
			// tags, each suffixed with "tl" so they match the legend blocks that
			// ImportIllustrationsByFile loads.
			var symbols = QuickSelection.SelectAll(FilterList.Create().AddType(typeof(BlockReference)).Layer(JiaoChaGuanXianLayer))
				.ASelect((BlockReference blr) => ((Point3)blr.Position, blr.BlockTableRecord.AMap((BlockTableRecord btr) => btr.Name)), OpenMode.ForRead)
				.Concat(Components.Select(t => (t.Anchor, t.Name)))
				.Concat(LeaderComponents.Where(t => t.SubType == SymbolSubType.碳钢三通.ToString()).Select(t => (t.Anchor, t.TextAbove)))
				.Select(s => (s.Item1, s.Item2 + "tl"))
				.ToList()
			;
			// Electronic markers keep their raw TextAbove without the suffix, because the regex
			// below parses it.
			var electronic = LeaderComponents.Where(t => t.SubType == SymbolSubType.电子标识器.ToString()).Select(t => (t.Anchor, t.TextAbove)).ToList();

			// Tuple layout: Item1 and Item2 are two corners of the view rectangle, Item3 is the
			// symbol names inside the box border, Item4 is the node info (the same for every
			// sheet), and Item5 is the electronic markers inside the border.
			var illustrations = rects.Select(r => (r.Rect.CornerPoint(false, true),
												   r.Rect.CornerPoint(false, false),
												   r.Box.GetBorder()))
									 .Select(corners => (corners.Item1,
														 corners.Item2,
														 SymbolsInBorder(symbols, corners.Item3),
														 nodes,
														 SymbolsInBorder(electronic, corners.Item3)))
									 .ToList();
			// The abbreviation table is placed 170 right of and 20 below the Item2 corner, on
			// every sheet only if the shared node list is non-empty.
			var sectionAbbreviationOffset = new Vector3d(170, -20, 0);
			illustrations
				.Where(x => x.Item4?.Count > 0)
				.ForEach(x => PipelineDrawing.DrawSectionAbbreviationTable(x.Item4, (Point3d)(x.Item2 + (Vector3)sectionAbbreviationOffset)));
			// The marker table is drawn only when markers exist and the template drawing is found.
			if (electronic.Count > 0)
				Commons.FindDwg("电子标识器图例表模板")
					.WithSome(dzbsqTemplateFile =>
					{
						var blocks = App.Db.BlockTableId.GetSymbolTableRecordDictionary();
						const string titleBlockName = "dzbsqTitle";
						var titleBlock = BlockExt.BlockInDwg(titleBlockName
																		, dzbsqTemplateFile);
						const string contentBlockName = "dzbsqRec";
						var contentBlock = BlockExt.BlockInDwg(contentBlockName
																		, dzbsqTemplateFile);
						// The marker's own block is shifted by the alignment point of the content
						// block's 符号 attribute, so it lands in that cell of each row.
						var symbolDisplacement = (Vector3)contentBlock.GetBlockAttributeDefinitions()
							.FirstOrDefault(ad => ad.Tag == "符号")
							.AlignmentPoint.GetAsVector();

						// Names that fail to match give empty arrays and are dropped. The first
						// three entries become the symbol text, the block name looked up in the
						// drawing's block table, and the note.
						var pattern = new System.Text.RegularExpressions.Regex(@"(.*)电子标识器\((.*)\)");
						illustrations.Where(x => x.Item5.Count > 0)
							.SelectMany(x =>
						{
							// The title sits above the sheet corner by 22 plus 8 per marker, so
							// three markers put it 46 units up. CreateBlockReferences reuses the same
							// height so the symbol legend stacks above this table.
							var titleOrigin = x.Item1 + new Vector3(5, 22 + x.Item5.Count * 8, 0);
							// Rows start 17 below the title and step down 8 each, so with three
							// markers (title at 46) the rows sit at 29, 21 and 13 above the
							// corner.
							var lineOrigin = titleOrigin + new Vector3(0, -17, 0);
							var lineOffset = new Vector3(0, -8, 0);
							// Each marker yields two instances, its block and a content row filled
							// with 类型 and 备注; the title instance is appended last, and everything
							// is drawn on layer "0".
							return x.Item5.Select(name => pattern.Match(name)).Select(match => match.ToArray())
								.Where(m => m.Length != 0)
								.Select(ss => (Symbol: ss[0], BlockName: ss[1], Note: ss[2]))
								.Select((s, i) => (Symbol: s.Symbol, BlockId: blocks[s.BlockName], Note: s.Note, Position: lineOrigin + lineOffset * i))
								.SelectMany(s => new GroupInstance2[]
								{
									new GroupInstance2(s.BlockId, new Csys3(s.Position + symbolDisplacement, 0, 1), null, null),
									new GroupInstance2(contentBlock, new Csys3(s.Position, 0, 1), new Dictionary<string, string>()
									{
										["类型"] = s.Symbol,
										["备注"] = s.Note
									}, null)
								})
								.Attach(new GroupInstance2(titleBlock, new Csys3(titleOrigin, 0, 1), null, null))
								.WhereNotNull()
								.ToList();
						}).DrawBlockReferences("0");
					});
			// ImportIllustrationsByFile maps legend names to block handles, and
			// CreateBlockReferences consumes that map.
			if (symbols.Count > 0)
				ImportIllustrationsByFile(symbols.Select(c => c.Item2)).With(CreateBlockReferences);
			// Legend entries stack upward in a column 35 right of the corner, starting from the
			// marker table height (22 + 8 per marker, or 0 with no markers) and rising 7 each.
			// With two symbols and no markers they sit at 7 and 14, and the attached "图例tl" header
			// sits at 21 on top.
			void CreateBlockReferences(Dictionary<string, IdHandle> symbolsMap)
			{
				illustrations
					.Where(x => x.Item3.Count > 0)
					.Select(x => (x.Item1, x.Item3, x.Item5.Count > 0 ? 22 + x.Item5.Count * 8 : 0))
					.SelectMany(x => x.Item2
						.Attach("图例tl")
						.Select((s, i) => new GroupInstance2(symbolsMap[s],
							new Csys3(x.Item1 + new Vector3(35, x.Item3 + (i + 1) * 7, 0), 0, 1), null, null)))
					.DrawBlockReferences("0");
			}
		}
		/// <summary>
		/// Only acts when toIndex exceeds fromIndex. For 2 and 5 it deletes two vertices from index
		/// 3 (indices 3 and 4), keeps vertex 5, then hands the new points to AddNodes at index 2.
		/// </summary>
		protected override void ChangeNodesSave(List<Point3d> newPts, int fromIndex, int toIndex)
		{
			if (toIndex - fromIndex > 0)
			{
				DeleteVertexes(fromIndex + 1, toIndex - (fromIndex + 1));
				AddNodes(fromIndex, newPts);
			}
		}
		#endregion
		public RanQiGuanXian() { }
		#region 交叉管线
		/// <summary>
		/// Needs at least one point, because the name prefix is parsed from the first point's name.
		/// A null bifurcation list becomes empty, and SaveToEntity runs last so it sees every
		/// field.
		/// </summary>
		public RanQiGuanXian(List<NamedPoint> pts,
							 string layer,
							 double lineWeight,
							 double startMiles,
							 List<NamedPoint> bifurcationPoints)
		{
			NamedPoints = pts;
			Layer = layer;
			LineWeight = lineWeight;
			StartMeters = startMiles;
			BifurcationPoints = bifurcationPoints ?? new List<NamedPoint>();
			PointNamePrefix = BusinessRule.ParsePointName(NamedPoints[0].Name).Item1;

			SaveToEntity();
		}
		#endregion
		/// <summary>
		/// Zooms to the picked point, then builds, draws and records a leader whose upper text is
		/// treated as a block name and whose lower text holds the pile number.
		/// </summary>
		public void InsertTailedSymbol(string blockName, Point3d ptOnCurve, string subType)
		{
			if (SegmentLeaderLength == 0) SegmentLeaderLength = CommonConstants.RanQiSegmentLeaderLength;
			var globalScale = EnvirenmentSettings.GlobalScale;
			var lengthUnit = EnvirenmentSettings.LengthUnitToMeters;
			ZoomPoint(ptOnCurve, lengthUnit);
			GetLeaderCore<SqrtTag>(string.Empty, ptOnCurve, SegmentLeaderLength, globalScale)
				.With(t =>
				{
					t.TreatTextAboveAsBlock = true;
					t.TextAbove = blockName;
					t.TextBelow = $"桩号:{PileNumber(ptOnCurve)}";
					t.Layer = DimRed;
					t.SubType = subType;
					new[] { t }.Draw();
					LeaderComponents.Add(t);
				});
		}
		public void UpdateTailedSymbol() =>
			LeaderComponents.RemoveInvalid();
		/// <summary>
		/// The dialog opens prefilled with the reducer's current inlet and outlet sizes; on accept
		/// the node is updated and the segment labels are rebuilt.
		/// </summary>
		public void GuanXianEditReducerNode(ReducerNode reducer)
		{
			ShowModalDialog(new FormDxtGuanJing(reducer.InletDN, reducer.OutletDN), frm =>
				reducer.With(r =>
				{
					SetReducerNode(r, frm.InletDN, frm.OutletDN);
					UpdateSegmentLabel();
				}));
		}
		/// <summary>
		/// Asks for a leader length only on a first labeling, when no segment tags exist yet.
		/// </summary>
		public void SectionLabeling(bool retriveLeaderLength = true)
		{
			if (retriveLeaderLength && SegmentTags.Count == 0)
			{
				GetSegmentLeaderLength();
			}
			RunInSilence(() => Labeling());
		}
		void GetSegmentLeaderLength()
		{
			// A non-numeric reply, such as a cancel, leaves the current length unchanged.
			var leaderLength = GetValue("\n默认引线长度?(负值表示向右侧生成):", SegmentLeaderLength);
			if (IsNumber(leaderLength)) SegmentLeaderLength = leaderLength;
		}
		/// <summary>
		/// The label is anchored at the span's midpoint. With start 10 and end 35.5 it sits at
		/// 22.75 and reads "L=25.500", and spans longer than SegmentMaxLenForYx times the scale get
		/// no leader line.
		/// </summary>
		SimpleLeaderTag
			  SegmentLabel(double start, double end, PipeDiameter dn, TextStyle style, double globalScale) =>
			GetLeaderCore<SimpleLeaderTag>(dn.ToString(), PointAtDistance((start + end) / 2), SegmentLeaderLength, globalScale)
				.With(t =>
				{
					var distance = Abs(start - end);
					t.TextBelow = $"L={distance:0.000}";
					t.Style = style;
					t.RotationAngle = 0;
					t.NoLeader = distance > SegmentMaxLenForYx * globalScale;
					t.Layer = DimRed;
					t.AlignTextAwayFromHorizontalCenter = !t.NoLeader;
				});
		public void Labeling()
		{
			var globalScale = EnvirenmentSettings.GlobalScale;
			var style = new TextStyle { Height = Config.ReadNumber<double>("管段标注字高") };
			var newTags = Timing(() =>
							   {
								   Components.RemoveNotAlive();
								   var reducers = Components.OfType<ReducerNode>()
									   .Select(r => new SectionNode(Distance(r.Anchor), r.InletDN, r.OutletDN)).ToList();
								   // Asks for a pipe size only when no reducer and no pipe size
								   // exist, and aborts labeling if the dialog still gives none.
								   if (reducers.Count == 0 && PipeDN.IsNone())
								   {
									   PipeDN = ShowModalDialog(new FormGxGuanJing(null), frm => frm.GuanJing);
									   if (PipeDN.IsNone()) throw new InvalidOperationException("未取得有效的管径！");
								   }
								   var transits = Components.Where(x => x.IsTransit).ToList();
								   // Transits, taken in component order, must alternate direction;
								   // two consecutive transits with the same IsReversed value
								   // throw.
								   if (transits.Count > 1 && transits.Select(t => t.IsReversed).Pairwise((l, r) => l == r).Any(same => same)) throw new ArgumentException("输入有误！存在两个相邻且同向的钢塑转换！");
								   var transitions = transits
									   .Select(r => new SectionNode(Distance(r.Anchor), r.IsReversed)).ToList();
								   // Named points enter with empty sizes and are sorted with
								   // reducers and transits by distance along the pipe.
								   var nodes = NamedPoints
									   .Select(pt => new SectionNode(Distance(pt.Point), new PipeDiameter(), new PipeDiameter()))
									   .Concat(reducers)
									   .Concat(transitions)
									   .OrderBy(n => n.Distance)
									   .ToList();
								   // Runs of plain nodes take their material from the neighbouring
								   // transit. DistinctBy keeps the first pair naming a run, so in
								   // A,T1,B,T2,C the run B takes T1's DnAfter and not T2's
								   // DnBefore.
								   if (transitions.Count > 0)
								   {
									   nodes.GroupAdjacent(n => n.IsTransit)
											.Pairwise((l, r) => (Material: (l.Key ? l.Last().DnAfter : r.First().DnBefore).Material, GroupToModify: l.Key ? r : l))
											.DistinctBy(x => x.GroupToModify)
											.ForEach(x => x.GroupToModify.ForEach(n => n.SetMaterial(x.Material)));
								   } else nodes.ForEach(n => n.SetMaterial(PipeDN.Material));
								   // Diameter spreads the same way, grouping on whether DnAfter is
								   // valid, so runs between reducers inherit the size of the
								   // nearest reducer on their left.
								   if (reducers.Count > 0)
								   {
									   nodes.GroupAdjacent(n => n.DnAfter.IsValid())
											.Pairwise((l, r) => (Diameter: (l.Key ? l.Last().DnAfter : r.First().DnBefore).Diameter, GroupToModify: l.Key ? r : l))
											.DistinctBy(x => x.GroupToModify)
											.ForEach(x => x.GroupToModify.ForEach(n => n.SetDiameter(x.Diameter)));
								   } else nodes.ForEach(n => n.SetDiameter(PipeDN.Diameter));
								   // Sorted nodes numbering n give n-1 labels, each sized by the
								   // left node's DnAfter.
								   return nodes
									 .Pairwise((l, r) => SegmentLabel(l.Distance, r.Distance, l.DnAfter, style, globalScale))
									 .ToList();
							   }, "Labeling prepare");
			// Existing tags whose anchor lies more than 0.001 from every new anchor are erased
			// before the merge.
			SegmentTags
				.Where(t => newTags.All(x => x.Anchor.DistanceTo(t.Anchor) > 0.001))
				.Erase();
			// Matching uses name and length text. A matched tag keeps its placement and is moved
			// only when it has no leader.
			RemoveAnchorNotOnPipeline(SegmentTags)
			.Merge(newTags
					  , (existing, t) => existing.Name == t.Name && existing.TextBelow == t.TextBelow
					  , (existing, t) =>
					  {
						  existing.Name = t.Name;
						  existing.TextBelow = t.TextBelow;
						  if (existing.NoLeader) existing.Position = t.Position;
						  return existing;
					  })
			;
		}
		/// <summary>
		/// Always prompts for the leader length. Names longer than three characters get width
		/// factor 0.65 instead of 0.8, and the configured circle size is halved and then doubled
		/// back into Diameter.
		/// </summary>
		public void VertexLabeling()
		{
			var fontHeightForPoints = Config.ReadNumber<double>("节点标注\\节点号字高");
			var circleRadius = Config.ReadNumber<double>("节点标注\\点号圆直径") / 2;
			GetVertexLeaderLength();
			var globalScale = EnvirenmentSettings.GlobalScale;
			var newTags = NamedPoints
				.Select(pt => GetLeaderCore<SpotTag>(pt.Name, pt.Point, VertexLeaderLength, globalScale)
					.With(t =>
					{
						t.Style = new TextStyle { Height = fontHeightForPoints, WidthFactor = pt.Name.Length > 3 ? 0.65 : 0.8 };
						t.Diameter = circleRadius * 2;
						t.RotationAngle = 0;
						t.Layer = DimRed;
					}))
				.ToList();
			// Matches on name alone, so a surviving vertex tag keeps its position and only its
			// style is refreshed.
			RemoveAnchorNotOnPipeline(VertexTags)
				.Merge(newTags
					, (existing, t) => existing.Name == t.Name
					, (existing, t) =>
					{
						existing.Style = t.Style;
						existing.Name = t.Name;
						return existing;
					});
		}
		void GetVertexLeaderLength()
		{
			var leaderLength = GetValue("\n默认引线长度?(负值表示向右侧生成):", VertexLeaderLength);
			if (IsNumber(leaderLength)) VertexLeaderLength = leaderLength;
		}
		public void LabelAllComponents()
		{
			LabelComponents(Components.OfType<PipelineNode>().ToList());
		}
		public void LabelSingleComponent(PipelineNode symbData)
		{
			LabelComponents(new List<PipelineNode> { symbData });
		}
		/// <summary>
		/// Component tags carry the node's Guid and, unlike segment tags, always keep their
		/// existing position when merged.
		/// </summary>
		public void LabelComponents(List<PipelineNode> nodes)
		{
			var globalScale = EnvirenmentSettings.GlobalScale;
			var height = Config.ReadNumber<double>("符号标注字高");
			var newTags = nodes
				.Select(node => GetLeaderCore<SimpleLeaderTag>(node.Name, node.Anchor, SegmentLeaderLength, globalScale)
					.With(t =>
					{
						t.TextBelow = $"桩号:{PileNumber(node.Anchor)}";
						t.Style = new TextStyle { Height = height };
						t.Layer = DimRed;
						t.Guid = node.Guid;
						t.SubType = SymbolSubType.管道组件.ToString();
						t.AlignTextAwayFromHorizontalCenter = true;
					}))
				.ToList();
			RemoveAnchorNotOnPipeline(ComponentTags)
				.Merge(newTags
						, (existing, t) => existing.Name == t.Name && existing.TextBelow == t.TextBelow
						, (existing, t) =>
						{
							existing.Name = t.Name;
							existing.TextBelow = t.TextBelow;
							return existing;
						});
		}
		public void DeleteAllComponentLabels()
		{
			ComponentTags.EraseAndClear();
		}
		internal void ClearVertexLabels() => VertexTags.EraseAndClear();
		internal void ClearSegmentLabels() => SegmentTags.EraseAndClear();
		/// <summary>
		/// Snaps are off while picking. The nearest named point is removed only if it lies within
		/// PickErrorTolerance of the pick; otherwise a message is printed.
		/// </summary>
		public void DeleteNode()
		{
			TurnOffSnap(() =>
			{
				GetPoint("选择要删除的点:").WithSome(pt =>
				{
					var node = NamedPoints.MinBy(np => np.Point.DistanceTo(pt)).First();
					if (node.Point.DistanceTo(pt) > RaltevoCommands.PickErrorTolerance)
					{
						WriteLine("您拾取的点离已有点太远,请靠近拾取!");
					}
					else
					{
						DeleteVertexes(NamedPoints.IndexOf(node), 1);
						VertexChangedEvent();
					}
				});
			});
		}

		/// <summary>
		/// The first pick chooses the segment through Pline.GetSegmentIndex, and that index plus
		/// the second pick go to AddNodes.
		/// </summary>
		public void AddNode()
		{
			TurnOffSnap(() =>
			{
				GetPoint("选择要增加点的段:").WithSome(pointForSegment =>
					GetPoint("选择要增加的点:").WithSome(newPoint =>
					{
						var index = Pline.GetSegmentIndex(pointForSegment);
						AddNodes(index, new List<Point3d> { newPoint });
						VertexChangedEvent();
					}));
			});
		}
		public override void VertexChangedEvent() =>
			GxCommands.RaiseEvent_VertexChanged(this, null);
		/// <summary>
		/// Returns the distinct names of points inside the border polygon in first-seen order, and
		/// that order sets the legend stacking.
		/// </summary>
		internal static List<string> SymbolsInBorder(IEnumerable<(Point3 Item1, string Symbol)> list, Point3[] border) =>
			list.Where(c => IsPointIn(border, c.Item1))
				.Select(c => c.Symbol)
				.Distinct()
				.ToList();
	}

}
