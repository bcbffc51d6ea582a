/*
 * Commands that prepare a drawing for gas pipeline work and then edit its contents. gx_loadDefault
 * and gx_init create linetypes, layers, a text style and a dimension style through AddRecord.
 * AddRecord keeps any record that already exists under the same name, so running these commands
 * again adds nothing and leaves existing records unchanged. gx_init also stores the global scale
 * and length unit in EnvirenmentSettings, and the handler built by MakeCtblChangedDelegate reads
 * the scale when the layout changes. The other commands prompt the user, then insert, explode or
 * resize objects.
 */
using Autodesk.AutoCAD.ApplicationServices;
using static bravera.AutoCAD.AcadFormExt;

namespace Raltevo;

public static class RaltevoCommands
{
	public delegate void CtblChangedDelegate(string layoutName);
	public static event CtblChangedDelegate CtblChanged;
	public static List<CtblChangedDelegate> _CtblChanged_handlerList;
	public static double PickPointTolerance => 1;
	public static double PickErrorTolerance => 2;

	/// <summary>
	/// Switching layouts changes CTAB, so subscribers to CtblChanged receive the new layout name on
	/// every switch.
	/// </summary>
	static RaltevoCommands() => Application.SystemVariableChanged += (s, e) =>
	{
		if (e.Name == "CTAB") CtblChanged?.Invoke(Info.CurrentLayoutName);
	};

	/// <summary>
	/// The returned handler sets Dimscale on each listed dimension style that exists: GlobalScale
	/// in the Model layout, 1 in any paper layout. Names that are not found are skipped.
	/// </summary>
	public static CtblChangedDelegate MakeCtblChangedDelegate(List<string> styles) => layout =>
		styles.Where(s => App.Db.DimStyleTableId.GetSymbolTableRecordDictionary().ContainsKey(s))
			.Select(s => App.Db.DimStyleTableId.GetSymbolTableRecordDictionary()[s])
			.ToList().ForEach(id => id.AWith((DimStyleTableRecord d) => d.Dimscale = layout == "Model" ? EnvirenmentSettings.GlobalScale : 1));

	/// <summary>
	/// Returns the id of the record with this name if the table has one, leaving its properties as
	/// they are; otherwise adds the given record.
	/// </summary>
	static ObjectId AddRecord(ObjectId table, SymbolTableRecord record) =>
		table.AMap((SymbolTable t) => t.Has(record.Name) ? t[record.Name] : t.Add(record));

	public static void gx_loadDefault()
	{
		var dashed = AddRecord(App.Db.LinetypeTableId, new LinetypeTableRecord { Name = "DASHED", Comments = "__ __ __" });
		var continuous = AddRecord(App.Db.LinetypeTableId, new LinetypeTableRecord { Name = "Continuous" });
		AddRecord(App.Db.LayerTableId, new LayerTableRecord { Name = Layers.DimRed, Color = 1, LinetypeObjectId = continuous });
		AddRecord(App.Db.LayerTableId, new LayerTableRecord { Name = Layers.JiaoChaGuanXianLayer, Color = 3, LinetypeObjectId = dashed });
		AddRecord(App.Db.LayerTableId, new LayerTableRecord { Name = Layers.FrameLayer, Color = 5, LinetypeObjectId = continuous });
		// Adds one layer per pressure, named by the pressure followed by the fixed suffix, all
		// with colour 6 and a continuous linetype.
		CommonConstants.Pressures.ToList().ForEach(p => AddRecord(App.Db.LayerTableId, new LayerTableRecord { Name = p + "天然气管线", Color = 6, LinetypeObjectId = continuous }));
		Log.WriteLine("图层与线型已载入。");
	}

	public static void gx_init()
	{
		var scale = InteractionX.GetValue("全局比例", double.NaN);
		// A cancelled prompt yields NaN, which ends the command before any setting is changed.
		if (!DoubleExt.IsNumber(scale)) return;
		var unit = InteractionX.GetValue("图形长度单位(米)", double.NaN);
		if (!DoubleExt.IsNumber(unit)) return;
		EnvirenmentSettings.GlobalScale = scale;
		EnvirenmentSettings.LengthUnitToMeters = unit;
		var style = AddRecord(App.Db.TextStyleTableId, new TextStyleTableRecord { Name = "gbxwt", FileName = "gbenor.shx", BigFontFileName = "gbcbig.shx", XScale = 0.8 });
		AddRecord(App.Db.DimStyleTableId, new DimStyleTableRecord { Name = DimStyles.JieDianDimStyle, Dimtxsty = style, Dimscale = scale });
		Log.WriteLine($"环境已初始化: 全局比例 {scale}, 长度单位 {unit} 米。");
	}

	public static void TrivialSettings() => ShowModalDialog(new FormTrivialSettings(Globals.Singleton.MyConfig));

	public static void gx_jcgx_huizhi()
	{
		var kind = Interaction.GetString("交叉管线类型(如 给水):");
		if (!kind.IsSome()) return;
		Interaction.GetPoint("起点:").WithSome(a => Interaction.GetPoint("终点:").WithSome(b =>
		{
			// If no block exists for this kind yet, a block holding a single line from (0,0) to
			// (1,0) is made. Rotating it toward the end point and scaling it by the distance makes
			// it span exactly from start to end; for example, points 10 apart give scale 10.
			var block = kind.GetBlockId().IsNull
				? (ObjectId)new GroupTemplate2(kind, new DrawingObject2[] { new Line2(new Point3(0, 0, 0), new Point3(1, 0, 0)) }).DrawBlockTableRecord(2.5, 0.8, ObjectId.Null, "0", true)
				: kind.GetBlockId();
			NoDraw.Insert(block, a, ((Point3)b - a).Angle, a.DistanceTo(b)).With(br => br.Layer = Layers.JiaoChaGuanXianLayer).AddToCurrentSpace();
		}));
	}

	public static void BurstBlockReference() => Interaction.GetEntity("选择图签:", typeof(BlockReference)).WithSome(id => id.AWith((BlockReference br) =>
	{
		var parts = new DBObjectCollection();
		br.Explode(parts);
		// Attribute definitions among the exploded parts are dropped, and each attribute reference
		// becomes plain text with the same position, height, rotation and string. Everything goes
		// onto the reference's layer before the reference is erased.
		parts.OfType<Entity>().Where(e => !(e is AttributeDefinition))
			.Concat(br.AttributeCollection.Select(a => new DBText { Position = a.Position, Height = a.Height, Rotation = a.Rotation, TextString = a.TextString }))
			.Select(e => e.With(x => x.Layer = br.Layer)).ToList().AddToCurrentSpace();
		br.Erase();
	}));

	public static void gx_mapping_changeTk() => PipelineOperate.OperateWithoutSavingToDatabase<RanQiGuanXian>((gx, id, pt) =>
		gx.Frames.FindById<BoundingBox>(id).WithSome(box => gx.ChangeFrameLength(box, InteractionX.GetValue("图框长度", box.Width))), "选择图框:");
}
