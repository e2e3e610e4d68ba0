/*
 * Builds a line from two clicks: the first AddPoint sets the start, the second sets the end and
 * returns true, and later calls change nothing.
 */
using System.Drawing;

public class Trendline
{
    public Point StartPoint { get; private set; }
    public Point EndPoint { get; private set; }
    public decimal StartPrice { get; set; }
    public decimal EndPrice { get; set; }
    public bool IsComplete { get; private set; }

    public bool AddPoint(Point point)
    {
        if (!IsComplete)
        {
            // Point.Empty is (0,0), so a start point at the origin is not kept, and the next point
            // becomes the start again.
            if (StartPoint == Point.Empty)
            {
                StartPoint = point;
                return false;
            }
            else
            {
                EndPoint = point;
                IsComplete = true;
                return true;
            }
        }
        return false;
    }
}
