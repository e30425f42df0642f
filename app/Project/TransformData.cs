using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One alignment step of a layer: a matrix, what it was, and the point pairs it came from.</summary>
    public class TransformData
    {
        public TransformData(Matrix matrix, string description, IList<PointMapping> points = null)
        {
            Matrix = matrix;
            Description = description;
            Points = points == null ? null : new List<PointMapping>(points);
            Created = DateTime.Now;
        }

        public Matrix Matrix { get; }

        public string Description { get; }

        /// <summary>The point pairs this transform was made from, or null.</summary>
        public IList<PointMapping> Points { get; }

        public DateTime Created { get; internal set; }

        /// <summary>
        /// The matrix that takes the reference points onto the microscope points: one pair gives
        /// a shift, two pairs a shift, rotation and uniform scale, three pairs a full affine
        /// transform. Coinciding or collinear points fall back to fewer pairs.
        /// </summary>
        public static Matrix CreateMatrix(IList<PointMapping> points)
        {
            if (points == null || points.Count == 0)
                return Matrix.Identity;
            if (points.Count >= 3)
            {
                Matrix? affine = Affine(points[0], points[1], points[2]);
                if (affine.HasValue)
                    return affine.Value;
            }
            if (points.Count >= 2 && points[0].ReferenceD != points[1].ReferenceD)
                return Similarity(points[0], points[1]);
            Vector shift = points[0].MicroscopeD - points[0].ReferenceD;
            return new Matrix(1, 0, 0, 1, shift.X, shift.Y);
        }

        // z' = a z + b in complex numbers: a = (m2 - m1) / (r2 - r1), b = m1 - a r1.
        private static Matrix Similarity(PointMapping p1, PointMapping p2)
        {
            Vector r = p2.ReferenceD - p1.ReferenceD;
            Vector m = p2.MicroscopeD - p1.MicroscopeD;
            double d = r.X * r.X + r.Y * r.Y;
            double ar = (m.X * r.X + m.Y * r.Y) / d;
            double ai = (m.Y * r.X - m.X * r.Y) / d;
            Point r1 = p1.ReferenceD, m1 = p1.MicroscopeD;
            double bx = m1.X - (ar * r1.X - ai * r1.Y);
            double by = m1.Y - (ai * r1.X + ar * r1.Y);
            // WPF matrices act on row vectors: x' = x M11 + y M21 + OffsetX, y' = x M12 + y M22 + OffsetY.
            return new Matrix(ar, ai, -ai, ar, bx, by);
        }

        private static Matrix? Affine(PointMapping p1, PointMapping p2, PointMapping p3)
        {
            Point r1 = p1.ReferenceD, r2 = p2.ReferenceD, r3 = p3.ReferenceD;
            double det = r1.X * (r2.Y - r3.Y) - r1.Y * (r2.X - r3.X) + (r2.X * r3.Y - r3.X * r2.Y);
            if (Math.Abs(det) < 1e-30)
                return null;
            // Solves [x y 1] * (c1 c2 c3) = target for each output coordinate (Cramer's rule).
            double[] Solve(double t1, double t2, double t3)
            {
                double a = (t1 * (r2.Y - r3.Y) - r1.Y * (t2 - t3) + (t2 * r3.Y - t3 * r2.Y)) / det;
                double b = (r1.X * (t2 - t3) - t1 * (r2.X - r3.X) + (r2.X * t3 - r3.X * t2)) / det;
                double c = (r1.X * (r2.Y * t3 - r3.Y * t2) - r1.Y * (r2.X * t3 - r3.X * t2) + t1 * (r2.X * r3.Y - r3.X * r2.Y)) / det;
                return new[] { a, b, c };
            }
            double[] x = Solve(p1.MicroscopeD.X, p2.MicroscopeD.X, p3.MicroscopeD.X);
            double[] y = Solve(p1.MicroscopeD.Y, p2.MicroscopeD.Y, p3.MicroscopeD.Y);
            return new Matrix(x[0], y[0], x[1], y[1], x[2], y[2]);
        }
    }
}
