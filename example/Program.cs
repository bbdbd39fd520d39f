// Example host: does Grasshopper's part for the Elytra plug-in. It loads the plug-in, lists it,
// sets a component's inputs, solves it and prints the outputs, and passes a double-click on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace ElytraHost
{
    /// <summary>
    /// Main returns 0 after listing, a double-click or a solve, and 2 through Fail when the
    /// component, an input name or an input value is not accepted.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// PrintOutput prints at most this many items per output, counted across all branches
        /// together, and then one line with the count of the rest.
        /// </summary>
        private const int MaxItems = 8;
        /// <summary>
        /// Numbers are parsed and printed in the invariant culture, so "1.5" means the same
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int Main(string[] args)
        {
            // The plug-in must sit beside this executable; Assembly.LoadFrom throws if the file is
            // not there.
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elytra.dll"));
            // Leaving out abstract types also drops interfaces and static classes, since
            // Activator.CreateInstance cannot build them; every type kept must have a public
            // parameterless constructor.
            var types = plugin.GetTypes().Where(t => !t.IsAbstract).ToList();
            // First throws when the plug-in declares no GH_AssemblyInfo subclass; with several,
            // the first in GetTypes order is used.
            var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t))
                .Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).First();
            // Constructing a component registers its parameters, so input defaults are already in
            // VolatileData here; the list keeps GetTypes order, which List prints and the name
            // lookup below searches.
            var components = types.Where(t => typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();

            // Without arguments the host only lists the plug-in and exits with 0.
            if (args.Length == 0) { List(info, components); return 0; }
            // The flag is recognised only as the first argument; after it is dropped, args[0] is
            // the component name as usual.
            bool doubleClick = args[0] == "--double-click";
            if (doubleClick) args = args.Skip(1).ToArray();
            // A match is the full name, the nickname, or the name with the plug-in's name and a
            // space put in front, all ignoring case; the first component that matches wins.
            var component = args.Length == 0 ? null : components.FirstOrDefault(c =>
                string.Equals(c.Name, args[0], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.NickName, args[0], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, info.Name + " " + args[0], StringComparison.OrdinalIgnoreCase));
            // This also handles a lone "--double-click" with no component name after it.
            if (component == null) return Fail("unknown component: " + (args.Length == 0 ? "(none)" : args[0]));

            if (doubleClick)
            {
                // As the canvas does: the component makes its attributes, which take the event.
                component.CreateAttributes();
                // No canvas exists in this host, so a canvas and a mouse event are built with
                // their parameterless constructors just to carry the call.
                var response = component.Attributes.RespondToMouseDoubleClick(new GH_Canvas(), new GH_CanvasMouseEvent());
                Console.WriteLine("double-click on " + component.Name + ": " + response);
                return 0;
            }

            // Every argument after the component name sets one input as key=value.
            foreach (string arg in args.Skip(1))
            {
                // The key ends at the first '=', so everything after it, even another '=', belongs
                // to the value.
                int eq = arg.IndexOf('=');
                string key = eq < 0 ? arg : arg.Substring(0, eq);
                // Exact names first: Calyx has both "Sp" (Spacing) and "SP" (StartPoint).
                var param = component.Params.Input.FirstOrDefault(p => p.Name == key || p.NickName == key)
                    ?? component.Params.Input.FirstOrDefault(p =>
                        string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.NickName, key, StringComparison.OrdinalIgnoreCase));
                // A missing '=' and an unknown name give the same message, because both mean the
                // key cannot be used.
                if (eq < 0 || param == null) return Fail("unknown input: " + key);
                List<object> values;
                // ParseValues throws FormatException for a bad number, a wrong count of
                // coordinates or corners, or a type it does not read, and OverflowException for an
                // integer out of range; other exceptions are not caught.
                try { values = ParseValues(param.TypeName, arg.Substring(eq + 1)); }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                { return Fail($"malformed value for {param.Name} ({param.TypeName}): {arg.Substring(eq + 1)}"); }
                // Clearing first makes the given values replace the registered default instead of
                // adding to it; if a key is given twice, the later one wins.
                param.VolatileData.Clear();
                param.VolatileData.AddRange(values, new GH_Path(0));
            }

            // Solving happens only after every input is set, and inputs not named on the command
            // line keep their defaults.
            component.ComputeData();
            Console.WriteLine(component.Name);
            // Messages are grouped as errors, then warnings, then remarks, whatever order the
            // component added them in.
            foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (string message in component.RuntimeMessages(level))
                    Console.WriteLine($"  {level}: {message}");
            foreach (var output in component.Params.Output) PrintOutput(output);
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("error: " + message);
            return 2;
        }

        private static void List(GH_AssemblyInfo info, List<GH_Component> components)
        {
            Console.WriteLine($"{info.Name} {info.AssemblyVersion}");
            Console.WriteLine($"  Author:  {info.AuthorName}");
            Console.WriteLine($"  Contact: {info.AuthorContact}");
            Console.WriteLine($"  Id:      {info.Id}");
            // Newlines inside the description get the same two-space indent as its first line.
            Console.WriteLine("  " + info.Description.Replace("\n", "\n  "));
            foreach (var c in components)
            {
                Console.WriteLine();
                Console.WriteLine($"{c.Name} ({c.NickName}) - {c.Category} > {c.SubCategory}, {c.Exposure}, icon {c.Icon_24x24.Width}x{c.Icon_24x24.Height}");
                Console.WriteLine("  " + c.Description);
                foreach (var p in c.Params.Input)
                {
                    // Defaults are flattened across all branches, so each item is shown whatever
                    // its path.
                    var data = p.VolatileData.Paths.SelectMany(path => p.VolatileData.Branch(path)).ToList();
                    string def = data.Count == 0 ? "" : ", default " + string.Join("; ", data.Select(Format));
                    Console.WriteLine($"  in  {p.Name} ({p.NickName}): {p.TypeName} {p.Access}{(p.Optional ? ", optional" : "")}{def}");
                }
                foreach (var p in c.Params.Output)
                    Console.WriteLine($"  out {p.Name} ({p.NickName}): {p.TypeName} {p.Access}");
            }
        }

        /// <summary>Values of one input: list items split by ';', surfaces (four corners each) by '|'.</summary>
        private static List<object> ParseValues(string type, string text)
        {
            // A surface is four corner points split by ';', and several surfaces are split by '|';
            // for example "0,0,0;1,0,0;1,1,0;0,1,0" gives one unit square.
            if (type == "Surface")
                return text.Split('|').Select(s =>
                {
                    var c = s.Split(';').Select(ParsePoint).ToArray();
                    if (c.Length != 4) throw new FormatException();
                    return (object)NurbsSurface.CreateFromCorners(c[0], c[1], c[2], c[3]);
                }).ToList();
            // Every other type is a ';' list of trimmed items; "1; 2.5" as Number gives 1.0 and
            // 2.5, while empty text leaves one empty item, which fails to parse.
            return text.Split(';').Select(s => ParseValue(type, s.Trim())).ToList();
        }

        private static object ParseValue(string type, string s)
        {
            switch (type)
            {
                // NumberStyles.Float accepts a sign, a decimal point and an exponent such as
                // "1e-3", but no thousands separators.
                case "Number": return double.Parse(s, NumberStyles.Float, Inv);
                case "Integer": return int.Parse(s, NumberStyles.Integer, Inv);
                // bool.Parse accepts "true" or "false" in any letter case.
                case "Boolean": return bool.Parse(s);
                case "Point": return ParsePoint(s);
                // A vector is written like a point, as "x,y,z".
                case "Vector": var p = ParsePoint(s); return new Vector3d(p.X, p.Y, p.Z);
                // Types not read here, such as Text, reach Main as a FormatException and are
                // reported as malformed.
                default: throw new FormatException();
            }
        }

        private static Point3d ParsePoint(string s)
        {
            // A point needs exactly three comma-separated numbers, so "1,2" and "1,2,3,4" both
            // throw.
            var xyz = s.Split(',').Select(v => double.Parse(v, NumberStyles.Float, Inv)).ToArray();
            if (xyz.Length != 3) throw new FormatException();
            return new Point3d(xyz[0], xyz[1], xyz[2]);
        }

        private static void PrintOutput(GH_Param output)
        {
            var tree = output.VolatileData;
            int total = tree.Paths.Sum(p => tree.Branch(p).Count);
            Console.WriteLine($"{output.Name} ({output.NickName}): {total} item(s)");
            // A single branch at path {0} is printed without branch headers, the way one list of
            // items is shown.
            bool flat = tree.Paths.Count == 1 && tree.Paths[0].Equals(new GH_Path(0));
            int shown = 0;
            foreach (var path in tree.Paths)
            {
                var branch = tree.Branch(path);
                if (!flat && shown < MaxItems) Console.WriteLine($"  {path} {branch.Count} item(s)");
                foreach (var item in branch)
                    if (shown++ < MaxItems) Console.WriteLine((flat ? "  " : "    ") + Format(item).Replace("\n", "\n    "));
            }
            if (shown > MaxItems) Console.WriteLine($"  ... {shown - MaxItems} more not shown");
        }

        private static string Format(object item)
        {
            // Cases are checked in order, so double is caught before the general IFormattable case
            // and line, plane and curve values get their own wording.
            switch (item)
            {
                // At most six decimals are kept and trailing zeros are dropped, so 2.5000001
                // prints as "2.5" and 3.0 as "3".
                case double d: return d.ToString("0.######", Inv);
                case Point3d p: return Xyz(p.X, p.Y, p.Z);
                case Vector3d v: return Xyz(v.X, v.Y, v.Z);
                case Line l: return $"line {Xyz(l.From.X, l.From.Y, l.From.Z)} to {Xyz(l.To.X, l.To.Y, l.To.Z)}, length {Format(l.Length)}";
                case Plane pl: return $"plane at {Format(pl.Origin)}, x {Format(pl.XAxis)}, y {Format(pl.YAxis)}";
                case Curve c: return $"curve, length {Format(c.GetLength())}";
                case Brep b: return $"brep, {b.Faces.Count} face(s), area {Format(AreaMassProperties.Compute(b).Area)}";
                case Mesh m: return $"mesh, {m.Vertices.Count} vertices, {m.Faces.Count} faces";
                // Other formattable values, such as integers, are printed in the invariant
                // culture, and a null item prints as "null".
                case IFormattable f: return f.ToString(null, Inv);
                default: return item?.ToString() ?? "null";
            }
        }

        private static string Xyz(double x, double y, double z) => $"({Format(x)}, {Format(y)}, {Format(z)})";
    }
}
