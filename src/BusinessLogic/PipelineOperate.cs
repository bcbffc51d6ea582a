/*
 * Lets commands pick an entity, find the pipeline that owns it, run an action and optionally save.
 * Control runs through GetPick, then FindOwner, then RetriveCustomTagsByExisting, then the action,
 * and finally SaveToEntity when saving is requested and the action returned true.
 */
using MoreLinq;

namespace Raltevo.BusinessLogic;

public static class PipelineOperate
{
	/// <summary>
	/// First tries the picked entity as a pipeline polyline. Otherwise it loads each stored record
	/// that resolves to an object as T and returns the first whose enumerable properties hold a tag
	/// drawn with that entity.
	/// </summary>
	public static T FindOwner<T>(ObjectId id) where T : AbstractPipeline =>
		AbstractPipeline.Load<T>(id) ?? App.Db.FlexDataStore().Keys.Select(k => new IdHandle { Handle = k }.ObjectId)
			.Where(pl => !pl.IsNull).Select(AbstractPipeline.Load<T>).WhereNotNull()
			.FirstOrDefault(gx => gx.GetType().GetProperties().Select(p => p.GetValue(gx)).OfType<System.Collections.IEnumerable>()
				.SelectMany(list => list.OfType<CustomTag>()).Any(t => t.Ids.Contains(id)));

	static bool Pick<T>(string prompt, Func<T, ObjectId, Point3d, bool> action, bool save) where T : AbstractPipeline
	{
		var pick = Interaction.GetPick(prompt);
		if (pick == null) return false;
		var gx = FindOwner<T>(pick.Value.Id);
		if (gx == null)
		{
			Log.WriteLine("所选对象不是管线!");
			return false;
		}
		gx.RetriveCustomTagsByExisting();
		if (!action(gx, pick.Value.Id, pick.Value.Point)) return false;
		if (save) gx.SaveToEntity();
		return true;
	}

	public static bool Operate<T>(Action<T, Point3d> action, string prompt = "选择管线") where T : AbstractPipeline =>
		Pick<T>(prompt, (gx, _, pt) => { action(gx, pt); return true; }, true);
	public static bool OperateWithoutSavingToDatabase<T>(Action<T, ObjectId, Point3d> action, string prompt = "选择管线") where T : AbstractPipeline =>
		Pick<T>(prompt, (gx, id, pt) => { action(gx, id, pt); return true; }, false);
	/// <summary>
	/// Takes the TC component that was clicked, or whose anchor lies within tolerance of the pick,
	/// with the nearest winning. With none, it logs and returns false, so nothing is saved.
	/// </summary>
	public static bool OperateComponent<T, TC>(Action<T, TC, Point3d> action, string prompt, double tolerance) where T : AbstractPipeline where TC : PipelineNode =>
		Pick<T>(prompt, (gx, id, pt) => gx.Components.OfType<TC>()
			.Where(c => c.Ids.Contains(id) || c.Anchor.DistanceTo(pt) <= tolerance).MinBy(c => c.Anchor.DistanceTo(pt)).FirstOrDefault()
			.Map(c => { if (c == null) Log.WriteLine("未选中符号!"); else action(gx, c, pt); return c != null; }), true);
	public static bool GetPointOnGx<T>(Action<T, Point3d> action) where T : AbstractPipeline =>
		Operate<T>((gx, pt) => action(gx, (Point3d)gx.ClosestPoint(pt)), "选择管线上的点:");
}
