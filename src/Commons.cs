/*
 * Declares the project-wide global usings, plus app-level helpers for the user role, assembly
 * version, last-write date and paths under the Support folder beside the assembly.
 */
global using Raltevo.Forms.BuzForms;
global using System.Xml.Serialization;
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using Autodesk.AutoCAD.DatabaseServices;
global using Autodesk.AutoCAD.Geometry;
global using bravera;
global using bravera.AutoCAD;
global using bravera.Geometry;
global using bravera.Structure.Element;
global using bravera.Structure.Raltevo;
global using Raltevo.BusinessLogic;
global using Raltevo.Common;
global using Raltevo.Utilities;
using System.Reflection;

namespace Raltevo;

public enum UserRole { 燃气管线 }

public static class Commons
{
	public static UserRole UserRole { get; set; }
	public static string Role => $"Raltevo{UserRole}";
	public static string VersionNo => Assembly.GetExecutingAssembly().GetName().Version.ToString();
	public static string LasteUpDateDate => File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd");
	/// <summary>
	/// Backslashes become the platform separator, so "a\\b.dwg" resolves to Support/a/b.dwg where
	/// the separator is a slash.
	/// </summary>
	public static string AppPath(string relative) => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Support",
		relative.Replace('\\', Path.DirectorySeparatorChar));
	/// <summary>
	/// Returns null when the drawing file is absent.
	/// </summary>
	public static string FindDwg(string name) => File.Exists(AppPath(name + ".dwg")) ? AppPath(name + ".dwg") : null;
}
