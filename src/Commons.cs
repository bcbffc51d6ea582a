using System.IO;
using System.Reflection;

namespace Raltevo
{
	public enum UserRole { 燃气管线 }

	public static class Commons
	{
		public static UserRole UserRole { get; set; }
		public static string Role => $"Raltevo{UserRole}";
		public static string VersionNo => Assembly.GetExecutingAssembly().GetName().Version.ToString();
		public static string LasteUpDateDate => File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd");
		public static string AppPath(string relative) => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Support",
			relative.Replace('\\', Path.DirectorySeparatorChar));
		public static string FindDwg(string name) => File.Exists(AppPath(name + ".dwg")) ? AppPath(name + ".dwg") : null;
	}
}
