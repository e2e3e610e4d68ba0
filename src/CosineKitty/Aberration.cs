namespace CosineKitty
{
    /// <summary>
    /// Allows the user to choose whether or not to correct for stellar aberration.
    /// See: https://en.wikipedia.org/wiki/Aberration_of_light
    /// </summary>
    public enum Aberration
    {
        /// <summary>Correct for stellar aberration (relative to the Solar System Barycenter).</summary>
        Corrected,

        /// <summary>Assume no stellar aberration correction.</summary>
        None
    }
}
