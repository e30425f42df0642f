using System;

namespace Rendario.Applications.Perseus.BaseExceptions
{
    /// <summary>A project can't be created, imported or found where it was asked for.</summary>
    public class ProjectException : Exception
    {
        public ProjectException(string message) : base(message)
        {
        }
    }
}
