// Stand-in for part of AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): only what the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }

        // The name AutoLISP calls the function by.
        public string GlobalName { get; }
    }

    public enum LispDataType
    {
        Double = 5001,
        Int16 = 5003,
        Text = 5005,
        Point3d = 5009,
        Int32 = 5010,
        Nil = 5019,
        T_atom = 5021
    }
}
