// Stands in for the maker's input validation exception (Rendario.Types.ValidationException).
using System;

namespace Rendario.Types
{
    /// <summary>Thrown by a property setter when the entered value is not allowed.</summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
