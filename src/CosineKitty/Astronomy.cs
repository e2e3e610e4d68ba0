using System.Runtime.ConstrainedExecution;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace CosineKitty
{
    /// <summary>
    /// Properties of geometric points defined astronomically with respect to
    /// the orbit of a body (such as the Moon or a star) around an object. 
    /// </summary>
    /// <remarks>
    /// Identifies whether a #ApsisInfo object is for a pericenter or apocenter event.
    /// </remarks>
    public enum ApsisKind
    {
        /// <summary>
        /// The body is at its closest approach to the object it is orbiting.
        /// </summary>
        Pericenter,

        /// <summary>
        /// The body is at its farthest distance from the object it is orbiting.
        /// </summary>
        Apocenter
    }
}
