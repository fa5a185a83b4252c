// Stand-in for part of the AutoCAD Architecture .NET API (Autodesk.Aec.DatabaseServices). There is no solid
// modeler: a body is only its vertices, and SaveToSAT writes them as text, not as ACIS SAT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Aec.DatabaseServices
{
    public class MassElement : DBObject
    {
        public Matrix3d Ecs { get; set; } = Matrix3d.Identity;
        public Body Body { get; set; }
    }

    public class Body
    {
        readonly Point3d[] vertices;

        public Body(IEnumerable<Point3d> vertices) { this.vertices = vertices.ToArray(); }

        public Body Transform(Matrix3d matrix) => new Body(vertices.Select(v => v.TransformBy(matrix)));

        public void SaveToSAT(string fileName) => File.WriteAllLines(fileName,
            vertices.Select(v => FormattableString.Invariant($"{v.X} {v.Y} {v.Z}")).Prepend("stand-in body, one vertex a line; not ACIS SAT"));
    }
}
