using System.Linq;

namespace CosineKitty
{
    /// <summary>
    /// One axis of the orientation of a rigid body with respect to the J2000 equatorial system.
    /// </summary>
    /// <remarks>
    /// Identifies the direction that a user-defined axis of rotation is oriented in space,
    /// and also provides a north vector for measuring the spin angle with respect to the axis.
    /// </remarks>
    public struct AxisInfo
    {
        /// <summary>
        /// The J2000 right ascension (RA) of the body's axis, in angular hours.
        /// </summary>
        public double ra;

        /// <summary>
        /// The J2000 declination (DEC) of the body's axis, in degrees.
        /// </summary>
        public double dec;

        /// <summary>
        /// The angle in degrees that the body has spun around its rotation axis.
        /// </summary>
        public double spin;

        /// <summary>
        /// A unit vector pointing in the direction of the body's north, using J2000 equatorial coordinates.
        /// </summary>
        public AstroVector north;
    }

    /// <summary>
    /// Information about an atmosphere consistent with the <a href="https://en.wikipedia.org/wiki/1976_U.S._Standard_Atmosphere">U.S. Standard Atmosphere (1976)</a> model.
    /// </summary>
    /// <remarks>
    /// Holds values of pressure, temperature, and density that
    /// are calculated together, consistent with a given elevation above
    /// sea level.
    /// </remarks>
    public struct AtmosphereInfo
    {
        /// <summary>
        /// Atmospheric pressure in <a href="https://en.wikipedia.org/wiki/Pascal_(unit)">pascal</a> units.
        /// </summary>
        public double pressure;

        /// <summary>
        /// Atmospheric temperature in <a href="https://en.wikipedia.org/wiki/Kelvin">Kelvins</a> (0 K = absolute zero).
        /// </summary>
        public double temperature;

        /// <summary>
        /// Atmospheric density relative to sea level.
        ///
        /// Ranges from `1.0` at sea level down to nearly `0.0` at outer space.
        /// </summary>
        public double density;
    }
}
