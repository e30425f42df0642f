// Stands in for the maker's WPF matrix helpers (Rendario.Applications.Common).
using System;
using System.Windows.Media;

namespace Rendario.Applications.Common
{
    public static class MatrixExtensions
    {
        /// <summary>An independent copy (Matrix is a value type, so this is the value itself).</summary>
        public static Matrix Clone(this Matrix matrix) => matrix;

        /// <summary>The rotation the matrix applies: the angle of its transformed x axis.</summary>
        public static Rendario.Types.Angle GetAngle(this Matrix matrix)
        {
            return new Rendario.Types.Angle(Math.Atan2(matrix.M12, matrix.M11), Rendario.Types.AngleUnit.Radians);
        }
    }
}
