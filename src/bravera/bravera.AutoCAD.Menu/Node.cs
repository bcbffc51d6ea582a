/*
 * Builds AutoCAD context menus from a tree of Node values. Each node becomes a menu item that runs
 * its Action when clicked and holds its children as submenu items. AddPopupMenu registers the top
 * level as the default context menu.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

namespace bravera.AutoCAD.Menu;

public class Node
{
	public Node(string text, Action action, List<Node> children = null) { Text = text; Action = action; Children = children ?? new List<Node>(); }
	public string Text { get; }
	public Action Action { get; }
	public List<Node> Children { get; }
	public static Node Seperator => new Node("", null);

	MenuItem ToMenuItem() => new MenuItem(Text).With(m =>
	{
		if (Action != null) m.Click += (s, e) => Action();
		m.MenuItems.AddRange(Children.Select(c => c.ToMenuItem()));
	});

	public static ContextMenuExtension AddPopupMenu(string title, List<Node> nodes) => new ContextMenuExtension { Title = title }.With(menu =>
	{
		menu.MenuItems.AddRange(nodes.Select(n => n.ToMenuItem()));
		Application.AddDefaultContextMenuExtension(menu);
	});
}
