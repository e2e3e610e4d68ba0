/*
 * Computes a geocentric sky snapshot for a local time and place: ecliptic longitudes and
 * retrograde flags for ten bodies, plus ascendant, midheaven and twelve house cusps. Calculate
 * shifts the local time to UTC and fills a Snapshot, with Normalize and SignedDelta keeping angles
 * in range.
 */
using System;
using CosineKitty;

namespace MarketExplorerWinForms;

internal static class GannSkyModel
{
    /// <summary>
    /// Array order sets each body's index in Snapshot's ten-slot Longitude and Retrograde arrays.
    /// </summary>
    internal static readonly Body[] Bodies = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn, Body.Uranus, Body.Neptune, Body.Pluto };

    internal sealed class Snapshot
    {
        internal double[] Longitude = new double[10];
        internal bool[] Retrograde = new bool[10];
        internal double Ascendant, Midheaven;
        internal double[] Houses = new double[12];
        internal DateTime Utc;
    }

    /// <summary>
    /// Maps any angle into [0, 360); for example, -30 gives 330.
    /// </summary>
    internal static double Normalize(double a) => (a % 360 + 360) % 360;
    /// <summary>
    /// Gives the shortest signed difference a minus b in [-180, 180); for example, a=10 and b=350
    /// gives 20.
    /// </summary>
    internal static double SignedDelta(double a, double b) => Normalize(a - b + 180) - 180;
    internal static double Longitude(Body body, AstroTime t) => Normalize(Astronomy.EquatorialToEcliptic(Astronomy.GeoVector(body, t, Aberration.Corrected)).elon);

    internal static Snapshot Calculate(DateTime local, double utcHours, double latitude, double longitude, bool wholeSign)
    {
        if (Math.Abs(latitude) >= 89) throw new ArgumentOutOfRangeException(nameof(latitude));
        var utc = DateTime.SpecifyKind(local.AddHours(-utcHours), DateTimeKind.Utc);
        var t = new AstroTime(utc); var tb = new AstroTime(utc.AddHours(-1)); var ta = new AstroTime(utc.AddHours(1));
        var s = new Snapshot { Utc = utc };
        // A body is retrograde when its longitude an hour later lies behind its longitude an hour
        // earlier, so wrapping at 0/360 is ignored.
        for (int i = 0; i < Bodies.Length; i++) { s.Longitude[i] = Longitude(Bodies[i], t); s.Retrograde[i] = SignedDelta(Longitude(Bodies[i], ta), Longitude(Bodies[i], tb)) < 0; }
        const double d = .017453292519943295;
        var lst = (Astronomy.SiderealTime(t) * 15 + longitude) * d; var lat = latitude * d; var m = Astronomy.Rotation_EQD_ECT(t);
        var zen = Astronomy.RotateVector(m, new AstroVector(Math.Cos(lat) * Math.Cos(lst), Math.Cos(lat) * Math.Sin(lst), Math.Sin(lat), t));
        var east = Astronomy.RotateVector(m, new AstroVector(-Math.Sin(lst), Math.Cos(lst), 0, t));
        // When the zenith's projection is zero, no ascendant direction exists.
        var x = -zen.y; var y = zen.x; if (Math.Abs(x) + Math.Abs(y) < 1e-10) throw new InvalidOperationException("الطالع غير محدد عند هذه الإحداثيات والوقت.");
        // The direction is flipped into the eastern half before the ascendant is taken.
        if (x * east.x + y * east.y < 0) { x = -x; y = -y; } s.Ascendant = Normalize(Math.Atan2(y, x) / d);
        var nx = -east.y; var ny = east.x; if (nx * zen.x + ny * zen.y < 0) { nx = -nx; ny = -ny; } s.Midheaven = Normalize(Math.Atan2(ny, nx) / d);
        // With whole-sign houses, an ascendant of 47 gives cusps at 30, 60 and so on.
        var offset = wholeSign ? Math.Floor(s.Ascendant / 30) * 30 : s.Ascendant; for (int h = 0; h < 12; h++) s.Houses[h] = Normalize(offset + h * 30);
        return s;
    }
}
