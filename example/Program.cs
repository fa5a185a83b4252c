// Plays AutoCAD's part for the plug-in on the stand-in API in stubs/: opens a small drawing, finds the LISP
// functions by their LispFunction attributes, and evaluates one AutoLISP call a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace VelroNor.Example
{
    /// <summary>
    /// Holds the database that Host.Open builds, with direct references to the objects the host
    /// prints and the tests address, so none of them has to be looked up by handle.
    /// </summary>
    public class Drawing
    {
        public Database Database = new Database();
        /// <summary>
        /// Maps a layer name to the id AddLayer returned. This dictionary compares names ordinally,
        /// so case matters here, unlike in the layer table, and keys must be spelled as in Open.
        /// </summary>
        public Dictionary<string, ObjectId> Layers = new Dictionary<string, ObjectId>();
        /// <summary>
        /// There is one floating viewport per layout, in layout order: index 0 belongs to Layout1
        /// and index 1 to Layout2.
        /// </summary>
        public List<Viewport> Viewports = new List<Viewport>();
        public MassElement MassElement;
    }

    /// <summary>
    /// Builds the sample drawing, evaluates typed AutoLISP calls against every LispFunction method
    /// in the assembly of LispCommands, and prints viewport state. If two function names differed
    /// only in case, the ToDictionary in the static initializer would throw, and no member of Host
    /// could be used.
    /// </summary>
    public static class Host
    {
        // AutoLISP reads symbols without regard to case.
        static readonly Dictionary<string, MethodInfo> functions = typeof(LispCommands).Assembly.GetTypes().SelectMany(t => t.GetMethods())
            .Where(m => m.GetCustomAttribute<LispFunctionAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<LispFunctionAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Objects are added in a fixed order, so their handles are predictable. The layer table is
        /// 1 and layers 0 to Furniture are 2 to 5. Each layout then adds its block record, layout
        /// and viewport (6, 7, 8 and 9, 10, 11), and the mass element comes last at 12.
        /// </summary>
        public static Drawing Open()
        {
            Drawing d = new Drawing();
            foreach (string name in new[] { "0", "Walls", "Doors", "Furniture" }) d.Layers[name] = d.Database.AddLayer(name);
            foreach (string name in new[] { "Layout1", "Layout2" })
            {
                Layout layout = new Layout { LayoutName = name, BlockTableRecordId = d.Database.Add(new BlockTableRecord()) };
                d.Database.Add(layout);
                // Numbering starts at 2 because CVPORT 1 means paper space. Layout1's viewport
                // gets 2 and Layout2's gets 3.
                d.Viewports.Add(new Viewport { OwnerId = layout.BlockTableRecordId, Number = d.Viewports.Count + 2 });
                d.Database.Add(d.Viewports.Last());
            }
            // Only the first viewport gets a non-default view. The second keeps centre (0,0) and
            // scale 1.
            d.Viewports[0].CenterPoint = new Point3d(100, 50, 0);
            d.Viewports[0].ViewCenter = new Point2d(10, 5);
            d.Viewports[0].CustomScale = 0.5;
            // A unit box, turned a quarter about Z and moved by (10,20,0).
            d.MassElement = new MassElement
            {
                Body = new Body(from x in new[] { 0, 1 } from y in new[] { 0, 1 } from z in new[] { 0, 1 } select new Point3d(x, y, z)),
                Ecs = Matrix3d.Displacement(new Vector3d(10, 20, 0)) * Matrix3d.Rotation(Math.PI / 2, new Vector3d(0, 0, 1), new Point3d())
            };
            d.Database.Add(d.MassElement);
            // The stub's Editor and LayoutManager find layouts and viewports through the active
            // document, so it must be set before any LISP call. Each Open replaces it, so the
            // latest drawing wins.
            Application.DocumentManager.MdiActiveDocument = new Document(d.Database);
            // Starts on a layout tab (TILEMODE 0) in Layout1 with paper space current (CVPORT 1),
            // which is the state the tests assume.
            LayoutManager.Current.CurrentLayout = "Layout1";
            Application.SetSystemVariable("TILEMODE", 0);
            Application.SetSystemVariable("CVPORT", 1);
            return d;
        }

        /// <summary>
        /// Prints the handle as upper-case hex without leading zeros, e.g. handle 12 gives "C".
        /// This is the text the tests pass to the LISP functions.
        /// </summary>
        public static string Hex(ObjectId id) => id.Handle.Value.ToString("X");

        // Evaluates one call such as (AEM-WCS2DCS "A" '(12 5 0)) and shows its value as AutoLISP does.
        public static string Eval(string line)
        {
            // Group 1 is the function name and group 2 is everything up to the last closing
            // bracket. For (F (G)), the name is F and the arguments are " (G)", which then fail at
            // the stray "(".
            Match call = Regex.Match(line, @"^\s*\(([^\s()""']+)(.*)\)\s*$");
            if (!call.Success) return "; error: cannot read: " + line;
            List<TypedValue> args = new List<TypedValue>();
            // A token is a quoted string with no inner quotes, an unnested quoted list, an atom,
            // or any other single character. The last case catches stray brackets and quotes so
            // that Argument rejects them instead of skipping them.
            foreach (Match m in Regex.Matches(call.Groups[2].Value, @"""(?<text>[^""]*)""|'\((?<point>[^()]*)\)|(?<atom>[^\s()""']+)|\S"))
            {
                TypedValue? arg = Argument(m);
                if (arg == null) return "; error: cannot read: " + m.Value;
                args.Add(arg.Value);
            }
            // The lookup ignores case through the dictionary's comparer. Arguments are read first,
            // so a bad argument is reported even when the function is unknown.
            if (!functions.TryGetValue(call.Groups[1].Value, out MethodInfo function)) return "; error: no function definition: " + call.Groups[1].Value;
            // A new instance of the declaring type is created for every call, so instance fields
            // do not survive between calls. An exception thrown inside the function reaches the
            // caller wrapped in TargetInvocationException, because nothing here catches it.
            TypedValue tv = (TypedValue)function.Invoke(Activator.CreateInstance(function.DeclaringType), new object[] { new ResultBuffer(args.ToArray()) });
            // Int16, Int32 and Double results fall to the default case and are printed with the
            // invariant culture, so 2.0 prints as 2 and 0.5 as 0.5.
            switch ((LispDataType)tv.TypeCode)
            {
                case LispDataType.Nil: return "nil";
                case LispDataType.T_atom: return "T";
                case LispDataType.Text: return "\"" + tv.Value + "\"";
                case LispDataType.Point3d: Point3d p = (Point3d)tv.Value; return List(p.X, p.Y, p.Z);
                default: return Convert.ToString(tv.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Turns one token into a TypedValue, or into null when it cannot be read, which Eval then
        /// reports.
        /// </summary>
        static TypedValue? Argument(Match m)
        {
            if (m.Groups["text"].Success) return new TypedValue((int)LispDataType.Text, m.Groups["text"].Value);
            if (m.Groups["point"].Success)
            {
                // A null separator splits on whitespace. A part that is not a number becomes NaN,
                // so '(1 x 3) is rejected below instead of being read as a two-number list.
                double[] xyz = m.Groups["point"].Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
                // Exactly three numbers are required, so '(1 2) and '(1 2 3 4) both give null.
                return xyz.Length == 3 && !xyz.Any(double.IsNaN) ? new TypedValue((int)LispDataType.Point3d, new Point3d(xyz[0], xyz[1], xyz[2])) : null;
            }
            // For the single-character catch-all, the atom group is empty, and no test below
            // accepts an empty string, so such tokens give null.
            string atom = m.Groups["atom"].Value;
            if (atom.Equals("nil", StringComparison.OrdinalIgnoreCase)) return new TypedValue((int)LispDataType.Nil);
            if (atom.Equals("T", StringComparison.OrdinalIgnoreCase)) return new TypedValue((int)LispDataType.T_atom);
            // Only a leading sign is allowed, so "5.0" and "1e3" fall through to the double case.
            // Values from -32768 to 32767 become Int16 and larger ones Int32 (40000 is Int32),
            // while anything beyond the int range becomes a Double.
            if (int.TryParse(atom, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i))
                return i >= short.MinValue && i <= short.MaxValue ? new TypedValue((int)LispDataType.Int16, (short)i) : new TypedValue((int)LispDataType.Int32, i);
            if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new TypedValue((int)LispDataType.Double, d);
            return null;
        }

        /// <summary>
        /// Rounds to six places and always shows at least one decimal: 2 gives 2.0 and 1/3 gives
        /// 0.333333. Adding 0.0 turns the negative zero produced by rounding, say, -1e-9 into
        /// positive zero.
        /// </summary>
        static string Real(double v) => (Math.Round(v, 6) + 0.0).ToString("0.0#####", CultureInfo.InvariantCulture);
        static string List(params double[] values) => "(" + string.Join(" ", values.Select(Real)) + ")";

        /// <summary>
        /// Main prints this line for every viewport at startup and after each call, and one test
        /// matches its ending.
        /// </summary>
        public static string State(Viewport vp)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            // The layer names are read from the active document's database, so this only works for
            // viewports of the drawing most recently opened.
            string frozen = string.Join(",", vp.FrozenLayers.Select(id => ((LayerTableRecord)db.TransactionManager.GetObject(id, OpenMode.ForRead, false)).Name));
            // Columns 0 to 2 of the UCS matrix are its X, Y and Z axes and column 3 is its origin,
            // which is why the origin is printed from column 3.
            string Ucs(int column) => List(vp.Ucs[0, column], vp.Ucs[1, column], vp.Ucs[2, column]);
            return $"viewport {vp.Number} ({Hex(vp.ObjectId)}): frozen [{frozen}] target {List(vp.ViewTarget.X, vp.ViewTarget.Y, vp.ViewTarget.Z)}"
                + $" direction {List(vp.ViewDirection.X, vp.ViewDirection.Y, vp.ViewDirection.Z)} twist {Real(vp.TwistAngle)} scale {Real(vp.CustomScale)}"
                + $" center {List(vp.ViewCenter.X, vp.ViewCenter.Y)} ucs origin {Ucs(3)} x {Ucs(0)} y {Ucs(1)} z {Ucs(2)} icon {(vp.UcsIconVisible ? "on" : "off")}";
        }

        static void Main()
        {
            Drawing d = Open();
            foreach (KeyValuePair<string, ObjectId> layer in d.Layers) Console.WriteLine($"layer {layer.Key}: {Hex(layer.Value)}");
            foreach (Viewport vp in d.Viewports) Console.WriteLine(State(vp));
            Console.WriteLine($"mass element: {Hex(d.MassElement.ObjectId)}");
            string line;
            // Reads until end of input and skips blank lines without printing. Every other line,
            // including one that gives an error, is followed by the state of every viewport.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "") continue;
                Console.WriteLine(Eval(line));
                foreach (Viewport vp in d.Viewports) Console.WriteLine(State(vp));
            }
        }
    }
}
