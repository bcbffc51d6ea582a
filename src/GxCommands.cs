/*
 * Registers the AutoCAD commands of a gas-pipeline drawing toolset and, as the extension
 * application, builds its pull-down menu and wires change handlers when loaded. Most commands are
 * thin wrappers: Operate or OperateWithoutSavingToDatabase prompts for a pipeline and hands the
 * resulting RanQiGuanXian and picked point to a lambda through PipelineOperate. The menu nodes
 * point at the same methods, so menu and command line take one path. Initialize runs its setup at
 * most once per instance. Terminate closes the log, disposes globals and detaches the delegates
 * that WireEventHandlers recorded in static lists. The table commands gather node info, let the
 * user classify points in a dialog, then page rows and headers into block groups on a new A4
 * layout.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Raltevo.BusinessLogic;
using Raltevo.Forms;
using Raltevo.Forms.BuzForms;
using Raltevo.Utilities;
using MoreLinq;
using Npoi.Mapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using bravera;
using bravera.AutoCAD;
using bravera.AutoCAD.Menu;
using bravera.Geometry;
using bravera.Structure.Element;
using bravera.Structure.Raltevo;
using static bravera.AutoCAD.AcadFormExt;
using static Raltevo.BusinessLogic.PipelineOperate;

[assembly: CommandClass(typeof(Raltevo.GxCommands))]

namespace Raltevo
{
    /// <summary>
    /// AutoCAD creates this class through IExtensionApplication and also instantiates it for the
    /// non-static CommandMethod members, which is why the instance field loaded guards Initialize.
    /// </summary>
    public class GxCommands : IExtensionApplication
    {
        private const string Block001 = "Block001";
        private const string Block002 = "Block002";
        /// <summary>
        /// Prompt text shared by gx_symbols_inverse and gx_symbols_edit, both of which pick a
        /// component rather than a whole pipeline.
        /// </summary>
        private const string AskPickPoint = "选择一点";
        /// <summary>
        /// Header block name used for the page header of both paged tables, in Achievement and
        /// gx_material.
        /// </summary>
        private const string A4TableHeader = "材料表样式A4";
        /// <summary>
        /// Holds the vertex-changed delegate that WireEventHandlers subscribed, so
        /// CleanEventHandlers can unsubscribe that exact instance; the field is static, like the
        /// event it tracks.
        /// </summary>
        private static List<VertexChangedDelegate> _vertexChanged_handlerList;
        /// <summary>
        /// Dimension style names passed to RaltevoCommands.MakeCtblChangedDelegate when the
        /// handlers are wired.
        /// </summary>
        private static readonly List<string> Styles = new List<string> { Common.DimStyles.JieDianDimStyle };
        /// <summary>
        /// Set at the end of Initialize; a second Initialize on the same instance then skips the
        /// menu, log and handler setup, so no duplicate menu or subscriptions arise.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Insertion point of the first A4 page in the paged tables; later pages are shifted from
        /// here by the page offset vector.
        /// </summary>
        private static Point3d A4TableOrigin => new Point3d(25.5, 265, 0);

        #region Commands
        /// <summary>
        /// Commands in this region forward straight to RaltevoCommands, TestPalettes or one
        /// RanQiGuanXian method and hold no state of their own.
        /// </summary>
        [CommandMethod("LoadDefaults")]
        public static void LoadDefaults() => RaltevoCommands.gx_loadDefault();
        [CommandMethod("InitializeEnvirenment")]
        public static void InitializeEnvirenment() => RaltevoCommands.gx_init();
        [CommandMethod("TrivialSettings")]
        public static void TrivialSettings() => RaltevoCommands.TrivialSettings();
        [CommandMethod("ProjectManage")]
        public static void ProjectManage() => TestPalettes.GXProjectManage();
        [CommandMethod("DrawCrossPipes")]
        public static void DrawCrossPipes() => RaltevoCommands.gx_jcgx_huizhi();
        [CommandMethod("BurstBlockReference")]
        public static void BurstBlockReference() => RaltevoCommands.BurstBlockReference();
        [CommandMethod("ModifyBoundingBoxSize")]
        public static void ModifyBoundingBoxSize() => RaltevoCommands.gx_mapping_changeTk();
        /// <summary>
        /// The ObjectId and point passed by OperateWithoutSavingToDatabase are not used; only the
        /// selected pipeline matters.
        /// </summary>
        [CommandMethod("GenerateViewports")] 
        public void GenerateViewports() => OperateWithoutSavingToDatabase((gx, _, pt) => gx.GenerateViewports());
        [CommandMethod("DeleteAllFrames")]
        public static void DeleteAllFrames() => OperateWithoutSavingToDatabase((gx, _, pt) => gx.DeleteAllFrames());
        [CommandMethod("AdjustSingleLabelDirection")]
        public static void AdjustSingleLabelDirection() => Operate((gx, _) => gx.AdjustLabelDirectionBySpecifiedBox());
        /// <summary>
        /// The wrapper first asks for a pipeline, then for an angle and a label selection inside
        /// the lambda, so three prompts come in that order.
        /// </summary>
        [CommandMethod("AdjustLabelDirectionByAngle")]
        public static void AdjustLabelDirectionByAngle() => Operate((gx, _) =>
        {
            // The angle is read once, before the selection, so every label chosen next gets the
            // same angle.
            var angle = Interaction.GetAngle("请指定标注角度（与X轴正向夹角°）");
            // Selected entities are turned into serializable id handles before being passed on, so
            // the pipeline method receives handles and not raw ObjectIds.
            Interaction.GetSelection("选择您所要调整的自定义标注")
                .GetSerializableIdHandles()
                .WithSome(ids => gx.AdjustLabelDirectionByAngle(ids, angle));
        });

        [CommandMethod("AdjustLabelDirection")]
        public static void AdjustLabelDirection() => Operate((gx, _) => gx.AdjustLabelDirection());
        /// <summary>
        /// Overrides Operate's default pipeline prompt with one asking for the pipeline to split
        /// into frames.
        /// </summary>
        [CommandMethod("GenerateFrames")] 
        public void GenerateFrames() => Operate((gx, pt) => gx.GenerateFrames(), "选择要分图的管线:");
        [CommandMethod("gx_jcgx_bianHao")] 
        public void gx_jcgx_bianHao() => Operate((gx, pt) => gx.JcgxBianHao());
        /// <summary>
        /// Counts the crossing pipes of the selected pipeline and, when data is returned, opens a
        /// modal form that gets the data, the pipeline and the active document for editing and
        /// export.
        /// </summary>
        [CommandMethod("gx_jcgx_editAndExport")]
        public void gx_jcgx_editAndExport()
        {
            Operate((gx, pt) =>
            {
                gx.GetCrossPipeCountData()
                    .WithSome(jcgxCountDatas => ShowModalDialog(new FormSetCrossPipeProps(jcgxCountDatas, gx, App.Doc)));
            });
        }

        [CommandMethod("RemoveAllExpiredSymbols")]
        public void RemoveAllExpiredSymbols() => Operate((gx, pt) => gx.RemoveAllExpiredSymbols());
        #endregion

        /// <summary>
        /// Asks for an XML file and hands its path to the timing overload below.
        /// </summary>
        [CommandMethod("Benchmark")]
        public static void Benchmark()
        {
            FileDialogExt.OpenFile("*.xml|*.xml")
                .WithSome(Benchmark);
        }

        /// <summary>
        /// Times reading, rewriting, zipping, unzipping and writing and reading the zipped bytes.
        /// Output goes next to the input: for "a.xml" it writes "a.xml.xml" and "a.xml.bin". The
        /// 200 ms sleep comes before the first timed step.
        /// </summary>
        private static void Benchmark(string xml)
        {
            Thread.Sleep(200);
            var xmlContents = TimingExt.Timing(() => File.ReadAllText(xml), "Read");
            // Writing to the path with ".xml" appended leaves the source file untouched.
            TimingExt.Timing(() => File.WriteAllText(xml + ".xml", xmlContents), "Write");
            var zipped = TimingExt.Timing(() => ZipExt.Zip(xmlContents), "Zip");
            var unzipped = TimingExt.Timing(() => ZipExt.UnZip(zipped), "UnZip");
            // The zipped bytes are written and then read back, so the last two timings compare
            // with the plain text read and write.
            TimingExt.Timing(() => File.WriteAllBytes(xml + ".bin", zipped), "Write Zip");
            TimingExt.Timing(() => File.ReadAllBytes(xml + ".bin"), "Read Zip");
        }

        /// <summary>
        /// Compares the cost of drawing and reading lines in several ways and logs each timing
        /// under its label.
        /// </summary>
        [CommandMethod("TestAddToCurrentSpaceX")]
        public static void TestAddToCurrentSpaceX()
        {
            // With N = 60 each route below works on 120 points.
            var N = 60;
            var seq = Enumerable.Range(0, N);
            // For each i the points (i,i) and (i+1,i) are emitted, so consecutive points form a
            // staircase; Pairwise joins each neighbour pair, giving 119 lines added to the current
            // space.
            TimingExt.Timing(() => seq.SelectMany(i => new[] { new Point3d(i, i, 0), new Point3d(i + 1, i, 0) }).Pairwise((l, r) => NoDraw.Line(l, r)).AddToCurrentSpace(), "Raw Line");
            // Same 120 points through GetInterlinkingLines and DrawObjects on layer "0"; the
            // returned ids feed the read tests below.
            var result = TimingExt.Timing(() => seq.SelectMany(i => new[] { new Point3(i, i, 0), new Point3(i + 1, i, 0) }).GetInterlinkingLines().DrawObjects("0"),"My Line");
            // Reads StartParam for all lines in one batched open, for comparison with the next
            // line, which opens each id on its own.
            TimingExt.Timing(() => result.ASelect((Line line) => line.StartParam).ToArray(), "Read Database");
            TimingExt.Timing(() => result.Select(id => id.AMap((Line line) => line.StartParam)).ToArray(), "频繁打开数据库是性能杀手");
            // Opens every line for write inside one transaction and counts the StartParam values,
            // timing write access in bulk.
            TimingExt.Timing(() => result.Transaction(() => 0, (Database db, Transaction tr, Line[] x) =>
            {
                return x.Select(l => l.StartParam).Count();
            }, OpenMode.ForWrite), "Write");
            TimingExt.Timing(() => result.ToStrings().Select(x => x.GetBlockId()).ToArray(), "GetBlockId也是性能杀手");
            // Times the conversion from ObjectId to IdHandle and, on the next line, back again.
            var ids = TimingExt.Timing(() => result.Select(x => (IdHandle)x).ToArray(), "ObjectId -> IdHandle");
            TimingExt.Timing(() => ids.Select(x => x.ObjectId).ToArray(), "IdHandle -> ObjectId");
            // Reads the global scale and a config number 60 times each to time repeated lookups of
            // those settings.
            TimingExt.Timing(() => seq.Select(i => EnvirenmentExt.GlobalScale).ToArray(), "Read GlobalScale 性能杀手++");
            TimingExt.Timing(() => seq.Select(i => Globals.Singleton.MyConfig.ReadNumber<double>("管段标注字高")).ToArray(), "Read Config 性能杀手");
        }

        [CommandMethod("TestDatabase")]
        public static void TestDatabase()
        {
            // Writes the properties of the active database to the log.
            Log.ListProperties(App.Db);
        }

        /// <summary>
        /// Draws one Note2 per NoteAlignment value on a grid and marks each text location, to check
        /// the alignments visually.
        /// </summary>
        [CommandMethod("TestNote2")]
        public static void TestNote2()
        {
            // Position comes from the enum's integer value: x = value / 3 * 30 and y = value % 3 *
            // 15, so value 4 lands at (30, 15) and each column holds three notes.
            var notes = EnumExt.Range<NoteAlignment>()
                .Select(a => new Note2(a.ToString(), new Point3((int)a / 3 * 30, (int)a % 3 * 15, 0), a))
                .ToArray();
            notes.DrawObjects("0");
            notes.ForEach(n => n.TextLocation.Show());
            Interaction.ZoomExtents();
        }

        [CommandMethod("TestCustomTag")]
        public static void TestCustomTag()
        {
            Test.CustomTags.CustomTagTest.Test();
        }

        /// <summary>
        /// Loads a block definition from a drawing file, inserts it at (-1000, -1000) with rotation
        /// 0 and scale 1, then sets a dynamic block property on the new reference.
        /// </summary>
        [CommandMethod("TestDynamicBlock")]
        [Obsolete]
        public static void TestDynamicBlock()
        {
            var blockName = "a2";
            var x = BlockExt.BlockOfDwg(blockName, $@"C:\Drawings\20190426-交流资料\图签\{blockName}.dwg");
            NoDraw.Insert(x, new Point3d(-1000, -1000, 0), 0, 1).AddToCurrentSpace().WithSome(id => new Dictionary<string, object>
            {
                ["查寻"] = "1.5"
            }.SetDynamicBlockReferenceAttributes(id));
        }

        /// <summary>
        /// Round-trips a large string through the database's FlexDataStore and logs whether length
        /// and content survive.
        /// </summary>
        [CommandMethod("TestDataStore")]
        public static void TestDataStore()
        {
            // 1,000,000 random byte values (0..254) are Base64-encoded, giving 1,333,336
            // characters, since each 3 bytes become 4 characters and the last group is padded.
            var s = Convert.ToBase64String(MoreEnumerable.Random(255).Take(1000000).Select(i => (byte)(i % 255)).ToArray());
            // The string's hash code serves as the storage key and as a check value; both hashes
            // are taken in the same process, so equal strings give equal codes.
            var key = s.GetHashCode();
            var slen = s.Length;
            Log.WriteLine($"[{s.Length,10}]{key}");
            App.Db.FlexDataStore().SetValue(key.ToString(), s);
            var result = App.Db.FlexDataStore().GetValue(key.ToString());
            var resultCode = result.GetHashCode();
            var rlen = result.Length;
            // Logs the read length, its hash, the length difference from the original (0 when
            // intact), and whether the strings and the hashes are equal.
            Log.WriteLine($"[{result.Length,10}]{resultCode}, {rlen-slen}, {result == s}, {(resultCode == key)}");
        }

        /// <summary>
        /// Builds one block definition from a line and two notes, then places three instances that
        /// fill the note attributes in different ways.
        /// </summary>
        [CommandMethod("TestBlock")]
        public void TestBlock()
        {
            // The template names its notes "T01" and "T02"; these names are the keys that the
            // instance dictionaries below fill.
            var die = new GroupTemplate2("Block003",
                new DrawingObject2[]
                {
                    new Line2(new Point3(0, 0, 0), new Point3(20, 0, 0)),
                    new Note2("T01", new Point3(15, 5, 0), NoteAlignment.TopLeft),
                    new Note2("T02", new Point3(15, -5, 0), NoteAlignment.TopLeft) })
                .DrawBlockTableRecord(5, 0.67, "gbxwt".GetTextStyleId(), "0", false);
            // First instance at (100,0) sets only T01; second at (100,50) rotated 15° sets both;
            // third at the same origin rotated -45° passes null for attribute values.
            var grps = new[]
            {
                new GroupInstance2(die, new Csys3(new Point3(100, 0, 0))
                    , new Dictionary<string, string>
                    {
                        ["T01"] = "001"
                    }),
                new GroupInstance2(die, new Csys3(new Point3(100, 50, 0), Matrix3.Rotation((15).DegreeToRadian(), Vector3.ZAxis))
                    , new Dictionary<string, string>
                    {
                        ["T01"] = "001",
                        ["T02"] = "002"
                    }),
                new GroupInstance2(die, new Csys3(new Point3(100, 50, 0), Matrix3.Rotation((-45).DegreeToRadian(), Vector3.ZAxis)),
                    null)
            };
            grps.DrawBlockReferences("0");
            Interaction.ZoomExtents();
        }

        [CommandMethod("GetGroupId")]
        public static void GetGroupId()
        {
            // Prints the group ids of the picked entity.
            Interaction.GetEntity("select a group").WithSome(
                id => id.GetGroupIds().Print());
        }


        /// <summary>
        /// Logs a curve's parameter range, the points at its parameters and the distances between
        /// them, before and after ReverseCurve, so the two runs can be compared.
        /// </summary>
        [CommandMethod("GetCurveParam")]
        public static void GetCurveParam()
        {
            Interaction.GetEntity("select a curve", typeof(Curve), true).WithSome(
                id => id.AWith<Curve>(pl =>
                {
                    Log.WriteLine($"{pl.StartParam} -> {pl.EndParam}");
                    pl.GetPointsByParam().Print();
                    pl.GetPointsByParam().Pairwise((l, r) => l.DistanceTo(r)).Print();
                    // Reversing changes the curve inside the AWith callback, so the second set of
                    // prints shows the reversed direction.
                    pl.ReverseCurve();
                    Log.WriteLine($"{pl.StartParam} -> {pl.EndParam}");
                    pl.GetPointsByParam().Print();
                    pl.GetPointsByParam().Pairwise((l, r) => l.DistanceTo(r)).Print();
                }));
        }

        /// <summary>
        /// Draws 12 rosettes of rotated dimensions, each with a rotated bounding box and two red
        /// reference lines, to check HorizontalRotation at many angles.
        /// </summary>
        [CommandMethod("TestRotatedDimension")]
        public static void TestRotatedDimension()
        {
            var n = 24; var m = 12;
            var offset = 5.0;
            var length = 60.0;
            // Anchors lie 150 units apart on the X axis (i * 60 * 2.5), each paired with an angle
            // that steps by 2π/12, so anchor 3 sits at (450,0,0) with 90°.
            var ps = Enumerable.Range(0, m).Select(i =>
                (new Point3(i * length * 2.5, 0, 0), (2 * Math.PI) / m * i)).ToArray();
            // Builds 24 dimensions around one point at 15° steps, each measuring 60 units outward
            // with its dimension line at the midpoint, offset 5 units to the left.
            RotatedDimension[] dimensionsAround(Point3 line1Point) => Enumerable.Range(0, n).Select(i => i * 1.0 / n)
                .Select(a =>
                {
                    // Arguments follow AutoCAD's RotatedDimension constructor: rotation, first and
                    // second extension-line points, dimension-line point, null text and the null
                    // style id.
                    var dim1 = new RotatedDimension(a * Math.PI * 2, (Point3d)line1Point,
                        (Point3d)(line1Point + Vector3.VectorBy(a * Math.PI * 2, length)),
                        (Point3d)(line1Point + Vector3.VectorBy(a * Math.PI * 2, length) * 0.5 +
                        Vector3.VectorBy(a * Math.PI * 2 + Math.PI / 2, offset)), null, ObjectId.Null);
                    dim1.Dimscale = 1;
                    return dim1;
                }).ToArray();
            ps.SelectMany(x =>
                dimensionsAround(x.Item1).Pipe(d => d.HorizontalRotation = -x.Item2)).ToArray().AddToCurrentSpace();
            // Each box is 120 by 60, rotated by the anchor angle, and its BoxIndex holds that
            // angle in degrees, so box 3 gets index 90.
            ps.Select(x =>
            {
                var a = new BoundingBox();
                a.Anchor = x.Item1;
                a.RotationAngle = x.Item2;
                a.Width = length * 2;
                a.Height = length;
                a.BoxIndex = (int)new Angle(x.Item2).Degrees;
                return a;
            }).Draw();
            // Two lines per anchor, 90 units along the anchor angle and 72 units at a right angle
            // to it, get ACI colour 1 (red) as a visual axis.
            ps.SelectMany(x => new[]
            {
                new Line2(x.Item1, x.Item1 +Vector3.VectorBy(x.Item2, length * 1.5)),
                new Line2(x.Item1, x.Item1 +Vector3.VectorBy(x.Item2 + Math.PI/2, length * 1.2))
            }).GetEntities().Pipe(e => e.ColorIndex = 1).ToArray().AddToCurrentSpace();
            Interaction.ZoomExtents();
        }

        /// <summary>
        /// Logs the reflected property text of a picked entity and, when a previous pick exists,
        /// prints only the lines that differ as "old" -&gt; "new".
        /// </summary>
        [CommandMethod("TestCompare")]
        public static void TestCompare()
        {
            Interaction.GetEntity("Select a entity:").WithSome(
                id =>
                {
                    var j = id.AMap((Entity e) => e.RefelectionInfo());
                    Log.WriteLine(j);
                    if (Last.IsNotEmpty() && j.IsNotEmpty())
                    {
                        var a = Last.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        var b = j.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // Zip pairs lines by position and stops at the shorter list, so lines past
                        // the end of the shorter dump are not compared.
                        a.Zip(b, (ll, rr) => ll == rr ? "" : $"\"{ll}\" -> \"{rr}\"")
                                .Where(x => x.IsNotEmpty())
                        .Print();
                    }
                    // Keeping this pick in Last makes the next TestCompare run diff against it;
                    // Last is static, so it lasts for the session.
                    Last = j;
                });
        }

        static string Last { get; set; } = string.Empty;

        /// <summary>
        /// Runs an action on a pipeline picked with the given prompt; DebuggerStepThrough makes the
        /// debugger step over this wrapper into the lambda. The bool comes straight from
        /// PipelineOperate.Operate.
        /// </summary>
        [DebuggerStepThrough]
        public static bool Operate(Action<RanQiGuanXian, Point3d> action, string prompt = "选择管线") 
            => PipelineOperate.Operate<RanQiGuanXian>(action, prompt);
        /// <summary>
        /// Same as Operate, but the action also gets an ObjectId alongside the pipeline and point.
        /// </summary>
        [DebuggerStepThrough]
        public static bool OperateWithoutSavingToDatabase(Action<RanQiGuanXian, ObjectId, Point3d> action, string prompt = "选择管线")
            => PipelineOperate.OperateWithoutSavingToDatabase<RanQiGuanXian>(action, prompt);
        /// <summary>
        /// Builds the menu tree and adds it as a pop-up menu. A Node with a null handler and a
        /// child list becomes a submenu. The handlers are method groups, so instance methods stay
        /// bound to this object.
        /// </summary>
        public void AddMenuToCAD()
        {
            var popMenuArray = new List<Node>
            {
                new Node("项目管理", ProjectManage),
                Node.Seperator,
                new Node("载入图层线型", LoadDefaults),
                new Node("初始化环境", InitializeEnvirenment),
                Node.Seperator,
                new Node("绘制管线",null,new List<Node>()
                {
                    new Node("从Excel数据",gx_hzGx),
                    new Node("从图面Pline线",gx_hzGx_fromPLine)
                }),
                new Node("管线编辑",null,new List<Node>()
                {
                    new Node("获取管线Pline线",gx_edit_getGxPl),
                    Node.Seperator,
                    new Node("增加节点",gx_edit_addVertex),
                    new Node("删除节点",gx_edit_deleteVertex),
                    new Node("更换线路",gx_edit_alterVertexes),
                }),
                new Node("符号", null, new List<Node>()
                {
                    new Node("添加", null, new List<Node>()
                    {
                        new Node("大小头",gx_symbols_dxt),
                        new Node("钢塑转换",gx_symbols_gszh),
                        Node.Seperator,
                        new Node("PE阀室",gx_symbols_PE),
                        new Node("钢管阀室",gx_symbols_ggfs),
                        new Node("绝缘接头",gx_symbols_jyjt),
                        new Node("放散井",gx_symbols_fsj),
                        new Node("管帽",gx_symbols_gm),
                        Node.Seperator,
                        new Node("钢套管",gx_symbols_gtg),
                        new Node("砼管",gx_symbols_tg),
                        new Node("保护管",gx_symbols_bhg),
                        Node.Seperator,
                        new Node("电子标识器",gx_symbols_dzbsq),
                        Node.Seperator,
                        new Node("电保护",gx_symbols_dianBaoHu),
                    }),
                    new Node("标注", null, new List<Node>()
                    {
                        new Node("为所有符号生成标注",gx_symbols_labelAll),
                        new Node("为单个符号生成标注",gx_symbols_labelSingle),
                        new Node("删除所有符号标注",gx_symbols_deleteAllLabel),
                    }),
                    new Node("反向",gx_symbols_inverse),
                    new Node("编辑大小头",gx_symbols_edit),
                    new Node("删除",gx_symbols_delete),
                    new Node("移动",gx_symbols_move),
                }),
                new Node("节点标注", null, new List<Node>()
                {
                    new Node("自动节点标注",gx_vertex_labeling),
                    new Node("删除节点标注",gx_vertex_labeling_delete),
                    new Node("节点信息输出",gx_vertex_export),
                }),
                new Node("管段标注", null, new List<Node>()
                {
                    new Node("自动生成管段标注",gx_section_labeling),
                    new Node("删除所有管段标注",gx_section_labeling_delete),
                    new Node("管段信息输出",gx_section_export),
                    Node.Seperator,
                    new Node("切换为[带/不带]引线标注类型",gx_section_labeling_toggleType),
                    new Node("全部切换为[带/不带]引线标注类型",gx_section_labeling_toggleTypeAll),
                }),
                new Node("清除所有失效标注",RemoveAllExpiredSymbols),
                new Node("汇总", null, new List<Node>()
                {
                    new Node("绘制管道中线成果表",gx_cgb),
                    new Node("Excel输出管道中线成果表",gx_excelsc),
                    new Node("材料汇总表",gx_material),
                }),
                new Node("交叉管线统计",null,new List<Node>()
                {
                    new Node("交叉管线绘制",DrawCrossPipes),
                    new Node("交叉管线自动编号",gx_jcgx_bianHao),
                    new Node("交叉管线属性编辑与输出",gx_jcgx_editAndExport),
                }),
                new Node("设定自定义标注方向",AdjustLabelDirectionByAngle),
                new Node("自动分幅", null, new List<Node>()
                {
                    new Node("生成图框",GenerateFrames),
                    new Node("自动调整图框内标注方向",AdjustLabelDirection),
                    new Node("指定标注对齐到图框",AdjustSingleLabelDirection),
                    new Node("生成布局",GenerateViewports),
                    Node.Seperator,
                    new Node("工具",null,new List<Node>()
                    {
                        new Node("删除所有图框",DeleteAllFrames),
                        new Node("炸开图签",BurstBlockReference),
                        new Node("更改图框长度",ModifyBoundingBoxSize),
                    })
                }),
                Node.Seperator,
                new Node("设置", TrivialSettings),
                Node.Seperator,
                new Node("关于",Raltevo_RanQi_about)
            };
            // Added once per loaded instance, because Initialize calls this only while loaded is
            // false.
            Node.AddPopupMenu("燃气管线", popMenuArray);
        }
        [CommandMethod("gx_vertex_labeling")] 
        public void gx_vertex_labeling() => Operate((gx, pt) => gx.VertexLabeling());
        [CommandMethod("gx_vertex_labeling_delete")] 
        public void gx_vertex_labeling_delete() => Operate((gx, pt) => gx.ClearVertexLabels());
        /// <summary>
        /// The same SectionLabeling(true) call is made again from OnVertexChanged when segment
        /// labels exist.
        /// </summary>
        [CommandMethod("gx_section_labeling")] 
        public void gx_section_labeling() => Operate((gx, pt) => gx.SectionLabeling(true));
        [CommandMethod("gx_section_labeling_delete")] 
        public void gx_section_labeling_delete() => Operate((gx, pt) =>
        {
            gx.ClearSegmentLabels();
            gx.PipeDN = new PipeDiameter();
        }, "选择标注所在的管线:");
        /// <summary>
        /// After the pipeline, asks for one segment label; if it is not a SimpleLeaderTag among the
        /// pipeline's SegmentTags, an alert is shown instead.
        /// </summary>
        [CommandMethod("gx_section_labeling_toggleType")]
        public void gx_section_labeling_toggleType()
        {
            Operate((gx, pt) =>
                Interaction.GetEntity("选择管段标注:")
                    .MapSome(id => gx.SegmentTags.FindById<SimpleLeaderTag>(id))
                    .Match(AlertExt.AlertAction("未选择有效的管段标注"),
                        simpleLeaderTag =>
                        {
                            // The leader offset is the pipeline's perpendicular direction at the
                            // given point scaled by SegmentLeaderLength; only the switched tag is
                            // redrawn.
                            simpleLeaderTag.SwitchLeaderType(a => gx.GetPerpendicularDirection(a) * gx.SegmentLeaderLength);
                            new[] { simpleLeaderTag }.Draw();
                        }));
        }
        /// <summary>
        /// Switches all segment labels to the opposite of the first label's leader state. For
        /// NoLeader values [true, false, true] the target is false, so only the first and third
        /// labels switch, and all end up alike.
        /// </summary>
        [CommandMethod("gx_section_labeling_toggleTypeAll")]
        public void gx_section_labeling_toggleTypeAll()
        {
            Operate((gx, pt) =>
            {
                gx.SegmentTags.WithSome(segments =>
                {
                    var noLeader = !segments[0].NoLeader;
                    // Tags already in the target state are skipped, so a mixed set becomes uniform
                    // instead of each tag flipping.
                    gx.SegmentTags.Where(t => t.NoLeader != noLeader)
                        .Pipe(t => t.SwitchLeaderType(a => gx.GetPerpendicularDirection(a) * gx.SegmentLeaderLength)).Draw();
                });
            });
        }
        [CommandMethod("gx_symbols_labelAll")] 
        public void gx_symbols_labelAll() => Operate((gx, pt) => gx.LabelAllComponents());
        [CommandMethod("gx_symbols_labelSingle")] 
        public void gx_symbols_labelSingle() => OperateComponent<RanQiGuanXian, PipelineNode>((gx, c, pt) => gx.LabelSingleComponent(c), "选择符号", 2);
        [CommandMethod("gx_symbols_deleteAllLabel")] 
        public void gx_symbols_deleteAllLabel() => Operate((gx, pt) => gx.DeleteAllComponentLabels());

        /// <summary>
        /// Creates the main pipeline and its branches from an Excel file chosen in the form. Each
        /// pipeline gets a layer built from the pressure text plus a fixed suffix.
        /// </summary>
        [CommandMethod("gx_hzGx")] 
        public void gx_hzGx() => ShowModalDialog<FormDrawGx>(new FormDrawGx(), frm =>
        {
            var layer = frm.GxPressure + "天然气管线";
            // The form's width is scaled by the global drawing scale, so width 0.5 at scale 100
            // gives 50.
            var lineWidth = frm.GxWidth * EnvirenmentExt.GlobalScale;
            TryExt.RunInSilence(() =>
            {
                // Returns the main-line points and fills branches and mainlinePoints through out
                // parameters; the main line starts at the form's start mileage.
                var mainLinePts = ExcelUtils.GetPipelinePointsByExcel(frm.XlsFileName, out var branches, out var mainlinePoints);
                new RanQiGuanXian(mainLinePts, layer, lineWidth, frm.StartMiles, mainlinePoints).Zoom();
                // Each branch starts at mileage 0 and is given its bifurcation points against the
                // main line; ToList forces the lazy query so every branch constructor actually
                // runs.
                branches.Select(branch => new
                    {
                        branch,
                        branchBifurcationPoints = ExcelUtils.GetBranchBifurcationPoints(branch, mainLinePts)
                    })
                    .Select(a => new RanQiGuanXian(a.branch, layer, lineWidth, 0, a.branchBifurcationPoints))
                    .ToList();
            });
        });

        /// <summary>
        /// Creates one pipeline from a polyline picked in the form, naming its vertices with the
        /// form's prefix and a 1-based index, so prefix "J" gives J1, J2, J3.
        /// </summary>
        [CommandMethod("gx_hzGx_fromPLine")] 
        public void gx_hzGx_fromPLine() => ShowModalDialog<FormDrawGxFromPline>(new FormDrawGxFromPline(), frm =>
        {
            var pts = frm.InputPolyline.GetPolyPoints().ToList();
            var layer = frm.GxPressure + "天然气管线";
            var lineWidth = frm.GxWidth * EnvirenmentExt.GlobalScale;
            new RanQiGuanXian(
                    pts.Select((pt, i) => new NamedPoint($"{frm.PtNamePrefix}{i + 1}", pt)).ToList(),
                    layer, lineWidth, frm.StartMiles, new List<NamedPoint>())
                .Zoom();
        });
        [CommandMethod("gx_edit_getGxPl")] 
        public void gx_edit_getGxPl() => Operate((gx, pt) => gx.DrawPline());
        [CommandMethod("gx_edit_addVertex")] 
        public void gx_edit_addVertex() => Operate((gx, pt) => gx.AddNode());
        [CommandMethod("gx_edit_deleteVertex")] 
        public void gx_edit_deleteVertex() => Operate((gx,_) => gx.DeleteNode());
        [CommandMethod("gx_edit_alterVertexes")] 
        public void gx_edit_alterVertexes() => Operate((gx, pt) => gx.ChangeNodes());

        [CommandMethod("Raltevo_RanQi_about")]
        public void Raltevo_RanQi_about() => ShowModalDialog(new FormAbout(Commons.Role, Commons.VersionNo, Commons.LasteUpDateDate));

        /// <summary>
        /// Picks a point on a pipeline and inserts the named block symbol there; every fixed-symbol
        /// command below only picks the block name.
        /// </summary>
        public void InsertSymbol(string blockName) => GetPointOnGx<RanQiGuanXian>((gx, pt) => gx.InsertSymbol(blockName, pt));
        [CommandMethod("gx_symbols_PE")] 
        public void gx_symbols_PE() => InsertSymbol("PE阀室");
        [CommandMethod("gx_symbols_ggfs")] 
        public void gx_symbols_ggfs() => InsertSymbol("钢管阀室");
        [CommandMethod("gx_symbols_gszh")] 
        public void gx_symbols_gszh() => InsertSymbol(Common.Blocks.Transition);
        [CommandMethod("gx_symbols_jyjt")] 
        public void gx_symbols_jyjt() => InsertSymbol("绝缘接头");
        [CommandMethod("gx_symbols_fsj")] 
        public void gx_symbols_fsj() => InsertSymbol("放散井");
        [CommandMethod("gx_symbols_gm")] 
        public void gx_symbols_gm() => InsertSymbol("管帽");
        [CommandMethod("gx_symbols_gtg")] 
        public void gx_symbols_gtg() => InsertSymbol("钢套管");
        [CommandMethod("gx_symbols_tg")] 
        public void gx_symbols_tg() => InsertSymbol("砼管");
        [CommandMethod("gx_symbols_bhg")] 
        public void gx_symbols_bhg() => InsertSymbol("保护管");
        [CommandMethod("gx_symbols_dxt")] 
        public void gx_symbols_dxt() => InsertSymbol(Common.Blocks.Reducer);
        /// <summary>
        /// Lets the user pick a marker image from a folder under the app path, then places it as a
        /// tailed symbol tagged with its subtype name.
        /// </summary>
        [CommandMethod("gx_symbols_dzbsq")]
        public void gx_symbols_dzbsq()
        {
            var bsqPath = Commons.AppPath(@"images\电子标识器");
            // The dialog's SelectedBsq becomes the block name, and the point pick runs only when
            // the dialog yields one.
            ShowModalDialog<FormBiaoShiQiSelect, string>(new FormBiaoShiQiSelect(bsqPath), frm => frm.SelectedBsq)
                .MapSome(bsqName => GetPointOnGx<RanQiGuanXian>((gx, ptOnCurve) =>
            {
                gx.InsertTailedSymbol(bsqName, ptOnCurve, Common.SymbolSubType.电子标识器.ToString());
            }));
        }
        /// <summary>
        /// Symbols listed in RanQiBreakerWidths go in as plain symbols; any other choice becomes a
        /// tailed symbol tagged with its subtype.
        /// </summary>
        [CommandMethod("gx_symbols_dianBaoHu")]
        public void gx_symbols_dianBaoHu() => ShowModalDialog<FormSymbolPanel, string>(new FormSymbolPanel(), frm => frm.SelectedSymbolName).MapSome(dbhName => GetPointOnGx<RanQiGuanXian>((gx, ptOnCurve) =>
        {
            if (Common.Blocks.RanQiBreakerWidths.ContainsKey(dbhName))
            {
                gx.InsertSymbol(dbhName, ptOnCurve);
            }
            else
            {
                gx.InsertTailedSymbol(dbhName, ptOnCurve, Common.SymbolSubType.电保护.ToString());
            }
        }));

        [CommandMethod("gx_symbols_move")] 
        public void gx_symbols_move() =>
            gx_symbols_operate((gx, pt, ids) => gx.MoveGuanXianSymbol(pt, ids));

        /// <summary>
        /// Finds every symbol, symbol label and leader component whose anchor lies within the pick
        /// tolerance of the picked point and passes that list to the action.
        /// </summary>
        public void gx_symbols_operate(Action<RanQiGuanXian,Point3d,List<CustomTag>> action)
        {
            Operate((gx, pt) =>
            {
                // Tolerance is read once and reused for every comparison in the filter below.
                var pickPointTolerance = RaltevoCommands.PickPointTolerance;
                // The three collections are merged so that one picked point reaches a symbol
                // together with the labels anchored at the same spot.
                gx.Components.OfType<CustomTag>().Concat(gx.ComponentTags)
                    .Concat(gx.LeaderComponents)
                    .Where(t => t.Anchor.AlmostEqual(pt, pickPointTolerance))
                    .ToList()
                    .WithSome(tags => action.Invoke(gx, pt, tags));
            }, "选择符号与管线的交点");
        }

        [CommandMethod("gx_symbols_inverse")] 
        public void gx_symbols_inverse() => OperateComponent<RanQiGuanXian, PipelineNode>((gx, x, pt) => gx.ReverseNode(x), AskPickPoint, 2);
        /// <summary>
        /// Deletes every symbol and label anchored at the picked point, then drops the erased
        /// entries from the pipeline's collections.
        /// </summary>
        [CommandMethod("gx_symbols_delete")]
        public void gx_symbols_delete()
        {
            gx_symbols_operate((gx, pt, tags) =>
            {
                // Decided before the erase, while the tags are still intact: segment labels are
                // rebuilt only if a removed tag was a PipelineNode that is a segment node.
                var needUpdateSegmentLabel = tags.Any(t =>
                {
                    var node = t as PipelineNode;
                    return node != null && node.IsSegmentNode;
                });
                // 删除对应对象
                tags.Erase();
                // 并更新数据源
                gx.Components.RemoveNotAlive();
                // All three collections are pruned because gx_symbols_operate may have gathered
                // tags from each of them.
                gx.ComponentTags.RemoveNotAlive();
                gx.LeaderComponents.RemoveNotAlive();
                if (needUpdateSegmentLabel) gx.UpdateSegmentLabel();
            });
        }
        [CommandMethod("gx_symbols_edit")] 
        public void gx_symbols_edit() => OperateComponent<RanQiGuanXian, ReducerNode>((gx, dxt, pt) => gx.GuanXianEditReducerNode(dxt), AskPickPoint, 2);

        /// <summary>
        /// Static, so handlers wired by any instance are shared; RaiseEvent_VertexChanged is the
        /// way to fire it.
        /// </summary>
        public static event VertexChangedDelegate VertexChanged;

        /// <summary>
        /// Refreshes a pipeline's annotations after its vertices change: vertex and segment labels
        /// are regenerated only when some already exist, and tailed symbols are always updated. The
        /// sender must be a RanQiGuanXian, or the cast throws.
        /// </summary>
        private void OnVertexChanged(object sender, VertexChangedArgs args)
        {
            var gx = (RanQiGuanXian)sender;
            if (gx.VertexTags.Count > 0)
            {
                gx.VertexLabeling();
            }
            if (gx.SegmentTags.Count > 0)
            {
                gx.SectionLabeling(true);
            }
            gx.UpdateTailedSymbol();
        }

        public static void RaiseEvent_VertexChanged(object sender, VertexChangedArgs args)
        {
            // With no subscribers the null-conditional makes this do nothing.
            VertexChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Asks for title-block values in a form and, if given, draws the paged table of the
        /// pipeline's nodes, keying point info by node name.
        /// </summary>
        [CommandMethod("gx_cgb")] 
        public void gx_cgb() => OperateWithoutSavingToDatabase((gx, _, pt) => TuQianExt.GetTuQianViaForm().WithSome(
            dictTuQianInfo =>
            {
                var nodes = gx.GetNodeInfo();
                var pointsInfo = GetGxPointInfoByNodes(nodes, pi => pi.Name);
                Achievement(dictTuQianInfo, nodes,pointsInfo);
            }));

        /// <summary>
        /// After the classification dialog, lays out 25 rows per A4 page on a new layout. Each page
        /// gets a header block filled with the title-block values plus page number and count, and a
        /// grid block. All groups are drawn at the end on layer "0".
        /// </summary>
        private static void Achievement(TuQian<string> dictTuQianInfo, List<NodeInfo> nodes, Dictionary<string, PipelinePointInfo> pointsInfo)
        {
            ShowModalDialog<FormAssignPtRankCgb>(new FormAssignPtRankCgb(pointsInfo), _ =>
            {
                var tableGrid = DrawX.GetBlockOrImportFromFile("成果表模板");
                var table = DrawX.GetBlockOrImportFromFile(A4TableHeader);
                var row = DrawX.GetBlockOrImportFromFile("AchievementRow");
                LayoutExt.CreateLayout("管道中线成果表", "A4");
                var insertPoint = A4TableOrigin;
                var rowsPerPage = 25;
                // Total page count comes from all nodes, so every page header shows the same
                // TKCOUNT value.
                var totalPages = LayoutIndex.PagingCount(nodes.Count, rowsPerPage).ToString();
                // Rows step 8 units down and pages 280 units to the right; the extra offset vector
                // is passed through to Paging.
                var offsetVector = new Vector3d(0, -8, 0);
                var excelOffsetVector = new Vector3d(0, -29, 0);
                var a4PageOffsetVector = new Vector3d(280, 0, 0);
                var brs = new List<GroupInstance2>();
                var tuqian = TuQianExt.ToStringDictionary(dictTuQianInfo);
                nodes.Paging(rowsPerPage,(node, transform, index) =>
                    {
                        var component = node.Name;
                        // Lookup cannot miss, because pointsInfo was built from the same nodes
                        // keyed by Name; for duplicate names the first node's info is used.
                        var classInfo = pointsInfo[component];
                        // Separator points add no row group.
                        if (classInfo.IsSeperator) return;
                        var currentRowGroup = new GroupInstance2(row,
                            transform, node.GetDictionary(new Dictionary<string, string>
                            {
                                ["桩号"] = component,
                                ["里程"] = $"{classInfo.PileNumber}",
                                ["备注"] = classInfo.Class
                            }));
                        brs.Add(currentRowGroup);
                    },
                    (i, transform) =>
                    {
                        // The title-block dictionary is copied for each page so that the TKINDEX
                        // and TKCOUNT entries, with TKINDEX 1-based, stay per page.
                        brs.Add(new GroupInstance2(
                            table,
                            transform, new Dictionary<string, string>(tuqian)
                            {
                                { "TKINDEX", $"{i + 1}" },
                                { "TKCOUNT", totalPages }
                            }));
                        brs.Add(new GroupInstance2(tableGrid, transform));
                    }, insertPoint, offsetVector, a4PageOffsetVector, 1, excelOffsetVector);
                brs.DrawBlockReferences("0");
            });
        }

        /// <summary>
        /// Exports the non-separator nodes to an .xlsx chosen by the user, after the classification
        /// dialog.
        /// </summary>
        [CommandMethod("gx_excelsc")]
        public void gx_excelsc()
        {
            Operate((gx, _) =>
            {
                var nodes = gx.GetNodeInfo();
                var pointsInfo = GetGxPointInfoByNodes(nodes, pi => pi.Name);
                ShowModalDialog<FormAssignPtRankCgb>(new FormAssignPtRankCgb(pointsInfo), form =>
                    {
                        // Each node's dictionary gets mileage and remark added, then seven fixed
                        // keys are projected; the anonymous property names and their order become
                        // the sheet's column headers and order, Y before X.
                        var achievementNodes = nodes.Select(node => new {node,classInfo = pointsInfo[node.Name]})
                            .Where(x => !x.classInfo.IsSeperator)
                            .Select(x => x.node.GetDictionary(new Dictionary<string, string>
                            {
                                ["里程"] = $"{x.classInfo.PileNumber}",
                                ["备注"] = x.classInfo.Class
                            }))
                            .Select(x => new
                            {
                                序号 = x["序号"],
                                点名 = x["点名"],
                                转角 = x["转角"],
                                里程 = x["里程"],
                                Y = x["Y"],
                                X = x["X"],
                                备注 = x["备注"]
                            });
                        FileDialogExt.SaveFile(@"*.xlsx|*.xlsx")
                            .WithSome(file =>
                                {
                                    var mapper = new Mapper();
                                    // The query is lazy and is enumerated here, so it reads the
                                    // point classes as the dialog left them.
                                    mapper.Put(achievementNodes, "管道中线成果表", true);
                                    mapper.Save(file);
                                }
                            );
                    });
            });
        }

        /// <summary>
        /// Exports vertex info to Excel with three decimals. The spacing is the next node's mileage
        /// minus this one, blank for the last node: mileages 120.5 and 245.25 give "124.750".
        /// </summary>
        [CommandMethod("gx_vertex_export")] 
        public void gx_vertex_export() => Operate((gx, pt) =>
        {
            var nameAndMeters = gx.GetNodeInfo();
            var displayContents = nameAndMeters
                .Select((x, i) => new
                {
                    点名 = x.Name,
                    里程 = $"{x.Meters:0.000}",
                    间距 = x.IsLast ? "" : $"{nameAndMeters[i + 1].Meters - x.Meters:0.000}",
                    转角 = x.AngleDmsString,
                    X = $"{x.Point.X:0.000}",
                    Y = $"{x.Point.Y:0.000}"
                })
                .ToList();
            displayContents.ExportDataToExcel("节点信息表");
        });
        [CommandMethod("gx_section_export")] 
        public void gx_section_export() => OperateWithoutSavingToDatabase((gx,_, pt) =>
        {
            // Draws the section table with the picked point as its top-left corner; nothing is
            // drawn if no point is picked.
            Interaction.GetPoint("选择绘制位置(绘制区域的左上角):").WithSome(ptInsert =>
            {
                var namedPoints = gx.GetNodeInfo();
                namedPoints.DrawSectionAbbreviationTable(ptInsert);
            });
        });

        /// <summary>
        /// Reduces a turn angle to its sharp form and formats it as degrees, minutes and seconds;
        /// used for the angle column of the material table.
        /// </summary>
        public static string GetSharpAngleDmsString(double angle)
        {
            return angle.GetSharpAngle().RadianToDmsString();
        }

        /// <summary>
        /// Builds the paged bend table of interior nodes whose turn is 3° or more, with 26 rows per
        /// A4 page.
        /// </summary>
        [CommandMethod("gx_material")]
        public void gx_material()
        {
            OperateWithoutSavingToDatabase((gx, _, pt) =>
            {
                var tuqian = TuQianExt.GetTuQianViaForm();
                // Cancelling the title-block form ends the command before anything is drawn.
                if (tuqian == null) return;
                // First and last nodes are left out, so pointsInfo and the rows cover only
                // interior vertices.
                var nodeInfos = gx.GetNodeInfo().Where(nd => !nd.IsFirst && !nd.IsLast).ToList();
                // Keyed by PileNumber here, where gx_cgb keys by Name; the row lookup below must
                // produce the same string.
                var pointsInfo = GetGxPointInfoByNodes(nodeInfos, pi => pi.PileNumber);
                // Anything but OK from the classification dialog ends the command.
                if (ShowModalDialog<FormAssignPtRankCgb>(new FormAssignPtRankCgb(pointsInfo)) != System.Windows.Forms.DialogResult.OK) return;
                var insertPoint = A4TableOrigin;
                var tableGrid = DrawX.GetBlockOrImportFromFile("材料汇总表模板");
                var row = DrawX.GetBlockOrImportFromFile("MaterialBomRow");
                var table = DrawX.GetBlockOrImportFromFile(A4TableHeader);
                LayoutExt.CreateLayout("热煨弯管明细表", "A4");
                var rowsPerPage = 26;
                // Nearly straight vertices (see IsAngleIn3Degrees) are removed after pointsInfo is
                // built, so the page count counts only real bends.
                var nodes = nodeInfos
                    .Where(n => !IsAngleIn3Degrees(n.Angle))
                    .ToList();
                var totalPages = LayoutIndex.PagingCount(nodes.Count, rowsPerPage).ToString();
                var offsetVector = new Vector3d(0, -8, 0);
                var excelOffsetVector = new Vector3d(0, -21, 0);
                var a4PageOffsetVector = new Vector3d(280, 0, 0);
                var brs = new List<GroupInstance2>();
                var tq = TuQianExt.ToStringDictionary(tuqian);
                nodes.Paging(rowsPerPage,
                    (node, transform, index) =>
                    {
                        // The mileage text is both the displayed station and the pointsInfo key,
                        // so it must match the PileNumber key built above.
                        var meterInfo = node.Meters.MetersToKilometersString();
                        var classInfo = pointsInfo[meterInfo];
                        brs.Add(new GroupInstance2(row,
                            transform, new Dictionary<string, string>
                            {
                                ["序号"] = $"{index.SequenceIndex + 1}",
                                ["管线桩号"] = meterInfo,
                                ["转角"] = GetSharpAngleDmsString(node.Angle),
                                ["朝向"] = "平面",
                                ["备注"] = classInfo.Class
                            }));
                    },
                    (i, transform) =>
                    {
                        brs.Add(new GroupInstance2(
                            table,
                            transform, new Dictionary<string, string>(tq)
                            {
                                { "TKINDEX", $"{i + 1}" },
                                { "TKCOUNT", totalPages }
                            }));
                        brs.Add(new GroupInstance2(tableGrid, transform));
                    }, insertPoint, offsetVector, a4PageOffsetVector, 1, excelOffsetVector);
                brs.DrawBlockReferences("0");
            });
        }

        /// <summary>
        /// Maps nodes to point info keyed by the selector. A RawIndex of -1 marks a separator
        /// entry. DistinctBy keeps the first entry per key, so ToDictionary does not throw: two
        /// nodes named "J3" keep only the first.
        /// </summary>
        private static Dictionary<string, PipelinePointInfo> GetGxPointInfoByNodes(List<NodeInfo> nodes, Func<PipelinePointInfo, string> keySelector)
        {
            return nodes
                .Select(nd => nd.RawIndex != -1
                        ? new PipelinePointInfo
                        {
                            Index = nd.RawIndex,
                            Name = nd.Name,
                            Meters = nd.Meters
                        }
                        : PipelinePointInfo.Seperator(nd.Name))
                .DistinctBy(keySelector)
                .ToDictionary(keySelector, pi => pi);
        }

        /// <summary>
        /// True when the angle is within 3° of straight in either direction, since |sin| is below
        /// sin 3° ≈ 0.0523 near 0 and near π: 2° and 178° give true, 90° gives false.
        /// </summary>
        private static bool IsAngleIn3Degrees(double temp) => Math.Abs(Math.Sin(temp)) < Math.Sin(3 * Math.PI / 180);

        /// <summary>
        /// Called when the application loads. Everything runs inside the license check, and the
        /// order is fixed: role reset, log file in My Documents named after the role, menu,
        /// handlers, project palette, then the loaded flag.
        /// </summary>
        public void Initialize()
        {
            Commands.CmdCommon.DoIfIsLicensed(() =>
            {
                if (!loaded)
                {
                    Commons.UserRole = default(UserRole);
                    Log.OpenFile(PathExt.MyDocumentsPath(Commons.Role + ".log"));
                    AddMenuToCAD();
                    WireEventHandlers();
                    TestPalettes.GXProjectManage();
                    Log.WriteLine("-----燃气绘图工具集载入完成-----");
                    loaded = true;
                }
            });
        }

        /// <summary>
        /// Subscribes OnVertexChanged to the static VertexChanged event and a CTBL-change handler
        /// built from Styles. Each list is created only while it is null, so it records the
        /// delegate from the first call; CleanEventHandlers removes exactly the recorded delegates.
        /// </summary>
        public void WireEventHandlers()
        {
            var vertexChangedHandler = new VertexChangedDelegate(OnVertexChanged);
            VertexChanged += vertexChangedHandler;
            if (_vertexChanged_handlerList == null)
            {
                _vertexChanged_handlerList = new List<VertexChangedDelegate> { vertexChangedHandler };
            }
            var ctblChangedHandler = RaltevoCommands.MakeCtblChangedDelegate(Styles);
            RaltevoCommands.CtblChanged += ctblChangedHandler;
            if (RaltevoCommands._CtblChanged_handlerList == null)
            {
                RaltevoCommands._CtblChanged_handlerList = new List<RaltevoCommands.CtblChangedDelegate> { ctblChangedHandler };
            }
        }

        /// <summary>
        /// Unsubscribes each recorded delegate; the lists are left in place afterwards.
        /// </summary>
        public void CleanEventHandlers()
        {
            if (_vertexChanged_handlerList != null)
            {
                foreach (var handler in _vertexChanged_handlerList)
                {
                    VertexChanged -= handler;
                }
            }
            if (RaltevoCommands._CtblChanged_handlerList != null)
            {
                foreach (var handler in RaltevoCommands._CtblChanged_handlerList)
                {
                    RaltevoCommands.CtblChanged -= handler;
                }
            }
        }

        /// <summary>
        /// Closes the log first, then disposes the global singleton, then detaches the event
        /// handlers.
        /// </summary>
        public void Terminate()
        {
            Log.CloseFile();
            Globals.Singleton.CallDispose();
            CleanEventHandlers();
        }

        /// <summary>
        /// Carries no data; handlers read everything from the sender pipeline.
        /// </summary>
        public class VertexChangedArgs
        {
        }

        public delegate void VertexChangedDelegate(object sender, VertexChangedArgs args);
    }
}
