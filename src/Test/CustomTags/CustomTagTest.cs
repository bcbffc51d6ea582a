/*
 * Draws one sample of each tag kind, spaced along the X axis, then zooms so all of them are
 * visible. One leader tag has NoLeader set, so its texts sit around its anchor.
 */
namespace Raltevo.Test.CustomTags;

public static class CustomTagTest
{
	public static void Test()
	{
		new CustomTag[]
		{
			new SimpleLeaderTag { Name = "DN100", TextBelow = "L=12.000", Anchor = new Point3(0, 0, 0), Position = new Point3(5, 10, 0) },
			new SpotTag { Name = "J1", Diameter = 6, Anchor = new Point3(30, 0, 0), Position = new Point3(35, 10, 0) },
			new SqrtTag { TextAbove = "标识器", TextBelow = "桩号:K0+000.000", Anchor = new Point3(60, 0, 0), Position = new Point3(65, 10, 0) },
			new SimpleLeaderTag { Name = "DN100", TextBelow = "L=12.000", Anchor = new Point3(90, 0, 0), NoLeader = true },
			new BoundingBox { Anchor = new Point3(150, 0, 0), Width = 40, Height = 25, BoxIndex = 1 }
		}.Draw();
		Interaction.ZoomExtents();
	}
}
