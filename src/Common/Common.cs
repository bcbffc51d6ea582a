/*
 * Holds shared constants for layers, block names, leader lengths and pressure levels, and reads
 * and writes the per-drawing scale settings as invariant-culture numbers in the flex data store.
 */
using System.Globalization;

namespace Raltevo.Common;

public static class CommonConstants
{
	public const double VertexLeaderLength = 10;
	public const double RanQiSegmentLeaderLength = 10;
	public const double SegmentMaxLenForYx = 30;
	public static readonly string[] Pressures = { "低压", "中压", "次高压", "高压" };
}

public static class Layers
{
	public const string DimRed = "标注";
	public const string JiaoChaGuanXianLayer = "交叉管线";
	public const string FrameLayer = "图框";
}

public static class Blocks
{
	public const string Reducer = "大小头";
	public const string Transition = "钢塑转换";
	public static readonly Dictionary<string, double> RanQiBreakerWidths = new Dictionary<string, double>
	{
		["绝缘法兰"] = 2,
		["绝缘卡套"] = 2,
	};
	public static readonly string[] ElectricProtections = { "绝缘法兰", "绝缘卡套", "测试桩", "牺牲阳极", "接地极" };
}

public static class DimStyles
{
	public const string JieDianDimStyle = "JieDian";
}

public enum SymbolSubType { 管道组件, 电子标识器, 电保护, 碳钢三通 }

public static class EnvirenmentSettings
{
	/// <summary>
	/// A missing or unparsable value reads as 1, so an unset drawing uses global scale 1 and one
	/// drawing unit per metre.
	/// </summary>
	static double Read(string key) => double.TryParse(App.Db.FlexDataStore().GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 1;
	static void Write(string key, double v) => App.Db.FlexDataStore().SetValue(key, v.ToString(CultureInfo.InvariantCulture));
	public static double GlobalScale { get => Read(nameof(GlobalScale)); set => Write(nameof(GlobalScale), value); }
	public static double LengthUnitToMeters { get => Read(nameof(LengthUnitToMeters)); set => Write(nameof(LengthUnitToMeters), value); }
}
