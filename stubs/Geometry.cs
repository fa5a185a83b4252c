// Stand-in for part of AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only what the plug-in calls, computed for real.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly record struct Point2d(double X, double Y);

    public readonly record struct Vector3d(double X, double Y, double Z)
    {
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);

        internal double Dot(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Vector3d Cross(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        internal Vector3d Unit() => (1 / Math.Sqrt(Dot(this))) * this;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => a + b.Negate();
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
    }

    public readonly record struct Point3d(double X, double Y, double Z)
    {
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d point) => point.GetAsVector() - GetAsVector();

        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
    }

    // An affine 4x4 matrix acting on points as columns, so A * B applies B first.
    public readonly struct Matrix3d
    {
        static readonly Vector3d X = new Vector3d(1, 0, 0), Y = new Vector3d(0, 1, 0), Z = new Vector3d(0, 0, 1);
        readonly double[,] m;

        Matrix3d(double[,] m) { this.m = m; }

        public double this[int row, int column] => m[row, column];

        public static Matrix3d Identity => Displacement(default);

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[,] r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += a.m[i, k] * b.m[k, j];
            return new Matrix3d(r);
        }

        // The images of the three axes and of the origin.
        static Matrix3d Columns(Vector3d x, Vector3d y, Vector3d z, Vector3d origin) => new Matrix3d(new double[,] {
            { x.X, y.X, z.X, origin.X }, { x.Y, y.Y, z.Y, origin.Y }, { x.Z, y.Z, z.Z, origin.Z }, { 0, 0, 0, 1 } });

        static Matrix3d Rows(Vector3d a, Vector3d b, Vector3d c) =>
            Columns(new Vector3d(a.X, b.X, c.X), new Vector3d(a.Y, b.Y, c.Y), new Vector3d(a.Z, b.Z, c.Z), default);

        public static Matrix3d Displacement(Vector3d vector) => Columns(X, Y, Z, vector);

        public static Matrix3d Scaling(double scaleAll, Point3d center) =>
            Columns(scaleAll * X, scaleAll * Y, scaleAll * Z, center.GetAsVector() - scaleAll * center.GetAsVector());

        // Right-hand rule about the axis through the center (Rodrigues' formula).
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.Unit();
            Vector3d Turn(Vector3d v) => Math.Cos(angle) * v + Math.Sin(angle) * k.Cross(v) + (1 - Math.Cos(angle)) * k.Dot(v) * k;
            Vector3d c = center.GetAsVector();
            return Columns(Turn(X), Turn(Y), Turn(Z), c - Turn(c));
        }

        // The plane's X axis comes from the arbitrary axis algorithm of the DXF reference.
        public static Matrix3d WorldToPlane(Vector3d normal)
        {
            Vector3d n = normal.Unit();
            Vector3d ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Y.Cross(n) : Z.Cross(n)).Unit();
            return Rows(ax, n.Cross(ax), n);
        }

        // Takes a point to its coordinates in the first system, then places those coordinates in the second.
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
                                                     Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            double det = fromXAxis.Dot(fromYAxis.Cross(fromZAxis));
            Matrix3d toFrom = Rows((1 / det) * fromYAxis.Cross(fromZAxis), (1 / det) * fromZAxis.Cross(fromXAxis), (1 / det) * fromXAxis.Cross(fromYAxis))
                              * Displacement(fromOrigin.GetAsVector().Negate());
            return Columns(toXAxis, toYAxis, toZAxis, toOrigin.GetAsVector()) * toFrom;
        }
    }
}
