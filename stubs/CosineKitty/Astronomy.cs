// Stand-in for the CosineKitty Astronomy Engine (not served here): only the members that
// Sources/GannSkyModel.cs and the engine's fragments in the first commit use. Compiled into the
// program beside those fragments. Written from published facts, not from the engine's source:
// the planets from the JPL mean Keplerian elements (J2000 ecliptic, 1800–2050, Standish),
// the Moon from the low-precision lunar series of the Astronomical Almanac, the mean obliquity
// and general precession of the IAU, and Greenwich mean sidereal time (Meeus 12.4).
// Accuracy: well under a degree for the Sun and planets, about 0.3° for the Moon. Nutation,
// aberration and ΔT (each under a minute of arc here) are left out.
using System;

namespace CosineKitty
{
    public enum Body { Invalid = -1, Mercury, Venus, Earth, Mars, Jupiter, Saturn, Uranus, Neptune, Pluto, Sun, Moon }

    /// <summary>A moment, kept as days since J2000 (2000-01-01 12:00 UTC).</summary>
    public class AstroTime
    {
        public readonly double ut;
        public AstroTime(DateTime utc) => ut = (utc.ToUniversalTime() - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        internal double Centuries => ut / 36525.0;
    }

    public struct AstroVector
    {
        public double x, y, z;
        public AstroTime t;
        public AstroVector(double x, double y, double z, AstroTime t) { this.x = x; this.y = y; this.z = z; this.t = t; }
    }

    public struct Ecliptic
    {
        public AstroVector vec;
        public double elat, elon;
    }

    public class RotationMatrix
    {
        public readonly double[,] rot;
        public RotationMatrix(double[,] rot) => this.rot = rot;
    }

    public static class Astronomy
    {
        const double Deg = Math.PI / 180.0;
        const double J2000Obliquity = 23.4392911;          // mean obliquity of the ecliptic at J2000 (IAU 1976)
        const double LightDaysPerAu = 0.00577551833;       // 1 AU / c in days
        const double EarthRadiusAu = 6378.14 / 149597870.7;

        // a (AU), e, I, L, long. perihelion, long. node (deg), each with its rate per Julian century.
        static readonly double[][] Elements =
        {
            new[] { 0.38709927, 0.00000037, 0.20563593, 0.00001906, 7.00497902, -0.00594749, 252.25032350, 149472.67411175, 77.45779628, 0.16047689, 48.33076593, -0.12534081 },
            new[] { 0.72333566, 0.00000390, 0.00677672, -0.00004107, 3.39467605, -0.00078890, 181.97909950, 58517.81538729, 131.60246718, 0.00268329, 76.67984255, -0.27769418 },
            new[] { 1.00000261, 0.00000562, 0.01671123, -0.00004392, -0.00001531, -0.01294668, 100.46457166, 35999.37244981, 102.93768193, 0.32327364, 0.0, 0.0 },
            new[] { 1.52371034, 0.00001847, 0.09339410, 0.00007882, 1.84969142, -0.00813131, -4.55343205, 19140.30268499, -23.94362959, 0.44441088, 49.55953891, -0.29257343 },
            new[] { 5.20288700, -0.00011607, 0.04838624, -0.00013253, 1.30439695, -0.00183714, 34.39644051, 3034.74612775, 14.72847983, 0.21252668, 100.47390909, 0.20469106 },
            new[] { 9.53667594, -0.00125060, 0.05386179, -0.00050991, 2.48599187, 0.00193609, 49.95424423, 1222.49362201, 92.59887831, -0.41897216, 113.66242448, -0.28867794 },
            new[] { 19.18916464, -0.00196176, 0.04725744, -0.00004397, 0.77263783, -0.00242939, 313.23810451, 428.48202785, 170.95427630, 0.40805281, 74.01692503, 0.04240589 },
            new[] { 30.06992276, 0.00026291, 0.00859048, 0.00005105, 1.77004347, 0.00035372, -55.12002969, 218.45945325, 44.96476227, -0.32241464, 131.78422574, -0.00508664 },
            new[] { 39.48211675, -0.00031596, 0.24882730, 0.00005170, 17.14001206, 0.00004818, 238.92903833, 145.20780515, 224.06891629, -0.04062942, 110.30393684, -0.01183482 },
        };

        /// <summary>Heliocentric position in the J2000 ecliptic frame (AU); Earth stands for the Earth–Moon barycentre.</summary>
        static (double X, double Y, double Z) Heliocentric(Body body, double T)
        {
            double[] k = Elements[(int)body];
            double a = k[0] + k[1] * T, e = k[2] + k[3] * T, i = (k[4] + k[5] * T) * Deg, L = k[6] + k[7] * T;
            double perihelion = k[8] + k[9] * T, node = (k[10] + k[11] * T) * Deg;
            double w = perihelion * Deg - node, M = Normalize(L - perihelion) * Deg;
            double E = M;
            for (int n = 0; n < 8; n++) E -= (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
            double xp = a * (Math.Cos(E) - e), yp = a * Math.Sqrt(1 - e * e) * Math.Sin(E);
            double cw = Math.Cos(w), sw = Math.Sin(w), cn = Math.Cos(node), sn = Math.Sin(node), ci = Math.Cos(i), si = Math.Sin(i);
            return ((cw * cn - sw * sn * ci) * xp + (-sw * cn - cw * sn * ci) * yp,
                    (cw * sn + sw * cn * ci) * xp + (-sw * sn + cw * cn * ci) * yp,
                    sw * si * xp + cw * si * yp);
        }

        /// <summary>Geocentric Moon, ecliptic of date: longitude, latitude (deg) and distance (AU).</summary>
        static (double Lon, double Lat, double Dist) Moon(double T)
        {
            double S(double a, double b) => Math.Sin((a + b * T) * Deg);
            double C(double a, double b) => Math.Cos((a + b * T) * Deg);
            double lon = 218.32 + 481267.881 * T + 6.29 * S(135.0, 477198.87) - 1.27 * S(259.3, -413335.36) + 0.66 * S(235.7, 890534.22)
                         + 0.21 * S(269.9, 954397.74) - 0.19 * S(357.5, 35999.05) - 0.11 * S(186.5, 966404.03);
            double lat = 5.13 * S(93.3, 483202.02) + 0.28 * S(228.2, 960400.89) - 0.28 * S(318.3, 6003.15) - 0.17 * S(217.6, -407332.21);
            double parallax = 0.9508 + 0.0518 * C(135.0, 477198.87) + 0.0095 * C(259.3, -413335.36) + 0.0078 * C(235.7, 890534.22) + 0.0028 * C(269.9, 954397.74);
            return (lon, lat, EarthRadiusAu / Math.Sin(parallax * Deg));
        }

        static double Normalize(double degrees) => (degrees % 360 + 360) % 360;

        /// <summary>General precession in longitude since J2000, degrees (5029.0966″ per century).</summary>
        static double Precession(double T) => 5029.0966 / 3600.0 * T;

        static AstroVector EclipticToEquatorial(double x, double y, double z, AstroTime time)
        {
            double c = Math.Cos(J2000Obliquity * Deg), s = Math.Sin(J2000Obliquity * Deg);
            return new AstroVector(x, y * c - z * s, y * s + z * c, time);
        }

        /// <summary>Geocentric position of a body in J2000 equatorial coordinates (AU), corrected for light travel time.</summary>
        public static AstroVector GeoVector(Body body, AstroTime time, Aberration aberration)
        {
            double T = time.Centuries;
            if (body == Body.Earth) throw new EarthNotAllowedException();
            if (body == Body.Moon)
            {
                var (lon, lat, dist) = Moon(T);
                double l = (lon - Precession(T)) * Deg, b = lat * Deg;
                return EclipticToEquatorial(dist * Math.Cos(b) * Math.Cos(l), dist * Math.Cos(b) * Math.Sin(l), dist * Math.Sin(b), time);
            }
            if (body < Body.Mercury || body > Body.Sun) throw new InvalidBodyException(body);
            var earth = Heliocentric(Body.Earth, T);
            double lag = 0, x = 0, y = 0, z = 0;
            for (int n = 0; n < 2; n++)
            {
                var p = body == Body.Sun ? (X: 0.0, Y: 0.0, Z: 0.0) : Heliocentric(body, T - lag / 36525.0);
                x = p.X - earth.X; y = p.Y - earth.Y; z = p.Z - earth.Z;
                lag = Math.Sqrt(x * x + y * y + z * z) * LightDaysPerAu;
            }
            return EclipticToEquatorial(x, y, z, time);
        }

        /// <summary>J2000 equatorial vector to ecliptic coordinates of date (precession in longitude applied).</summary>
        public static Ecliptic EquatorialToEcliptic(AstroVector eqj)
        {
            double c = Math.Cos(J2000Obliquity * Deg), s = Math.Sin(J2000Obliquity * Deg);
            double x = eqj.x, y = eqj.y * c + eqj.z * s, z = -eqj.y * s + eqj.z * c;
            double lon = Normalize(Math.Atan2(y, x) / Deg + (eqj.t is null ? 0 : Precession(eqj.t.Centuries)));
            double lat = Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Deg;
            return new Ecliptic { vec = new AstroVector(x, y, z, eqj.t), elat = lat, elon = lon };
        }

        /// <summary>Greenwich mean sidereal time in sidereal hours (0–24).</summary>
        public static double SiderealTime(AstroTime time)
        {
            double T = time.Centuries;
            double degrees = 280.46061837 + 360.98564736629 * time.ut + 0.000387933 * T * T - T * T * T / 38710000.0;
            return Normalize(degrees) / 15.0;
        }

        /// <summary>Rotation from the equator of date to the ecliptic of date (by the mean obliquity of date).</summary>
        public static RotationMatrix Rotation_EQD_ECT(AstroTime time)
        {
            double T = time.Centuries;
            double e = (J2000Obliquity - 0.0130042 * T - 1.64e-7 * T * T + 5.04e-7 * T * T * T) * Deg;
            double c = Math.Cos(e), s = Math.Sin(e);
            return new RotationMatrix(new double[,] { { 1, 0, 0 }, { 0, c, -s }, { 0, s, c } });
        }

        /// <summary>Applies a rotation: the result's component j is Σ rot[i, j] · v[i].</summary>
        public static AstroVector RotateVector(RotationMatrix rotation, AstroVector vector)
        {
            double[,] r = rotation.rot;
            return new AstroVector(
                r[0, 0] * vector.x + r[1, 0] * vector.y + r[2, 0] * vector.z,
                r[0, 1] * vector.x + r[1, 1] * vector.y + r[2, 1] * vector.z,
                r[0, 2] * vector.x + r[1, 2] * vector.y + r[2, 2] * vector.z,
                vector.t);
        }
    }
}
