/*
 * The slow tram and freight railway on the world map. RailDistrict holds the six stations (cell,
 * name, axis), the ground around them, the rail towns counted as city, the main road, and the cash
 * shops of the outer towns. RailNetwork lays one line through the stations in the order 沈平南 –
 * 红岔 – 锦河南 – 白石 – 长坡 – 新和, with a short run past each end station, and answers the
 * path, next stop and stop count between any two stations. RailPath is one polyline of track,
 * sampled by distance like CoachRoute. The track follows rows and columns: row 35 is the traced
 * corridor from 锦河南站 to 新和 (VillageMap.cs), which then turns north on column 177; west of
 * 锦河 the line keeps south of 红岔 on row 38, passes west of the trails around 红土村 on column -12
 * and reaches 沈平 on column 8. It keeps off houses and village squares, and runs straight along
 * each station's axis for at least 3 cells either way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Stations, station ground and the towns along the railway.
    /// </summary>
    internal static class RailDistrict
    {
        /// <summary>
        /// The station where the tram waits in a new game.
        /// </summary>
        internal const int HomeRail = 0;
        /// <summary>
        /// Station cells on the track. Stations 3 and 5 run north–south with the platform and
        /// entrance to the east; the others run east–west with them to the south.
        /// </summary>
        internal static readonly Point[] Stations = {
            new Point(91, 35), new Point(128, 35), new Point(151, 35), new Point(177, 32), new Point(26, 38), new Point(8, -60)
        };
        internal static readonly string[] StationNames = { "锦河南站", "白石站", "长坡站", "新和站", "红岔站", "沈平南站" };

        /// <summary>
        /// Cash shops of the outer towns and the metro streets; a house listed here opens its
        /// counter instead of talk. Houses 87 to 90 are the metro street shops, whose goods share
        /// the metro stock and so hold at most four items.
        /// </summary>
        internal static readonly (int House, Item[] Goods)[] Shops = {
            (36, new[] { Item.Rope, Item.Pick, Item.Lantern }),
            (37, new[] { Item.Ration, Item.Soup, Item.Tea, Item.Berry }),
            (44, new[] { Item.Ration, Item.Lantern, Item.RainCape, Item.DryBag }),
            (45, new[] { Item.Revolver }),
            (47, new[] { Item.Herb, Item.Soup, Item.Tea }),
            (48, new[] { Item.FloatBelt, Item.DryBag, Item.Rope }),
            (58, new[] { Item.Ration, Item.Rope, Item.Lantern }),
            (87, new[] { Item.Canvas, Item.SisalFiber, Item.Rope, Item.RainCape }),
            (88, new[] { Item.Soup, Item.GrilledFish, Item.Ration, Item.Tea }),
            (89, new[] { Item.Herb, Item.Berry, Item.Tea }),
            (90, new[] { Item.FloatBelt, Item.DryBag, Item.Rope, Item.Lantern })
        };

        /// <summary>
        /// 新和城, 沈平城 with its south station, and 锦河's outer town east and south of the inner
        /// city down to the south district.
        /// </summary>
        static readonly Rectangle[] Towns = {
            Rectangle.FromLTRB(171, 7, 200, 41), Rectangle.FromLTRB(8, -76, 34, -56),
            Rectangle.FromLTRB(88, -3, 96, 32), Rectangle.FromLTRB(65, 32, 96, 44)
        };

        /// <summary>
        /// True when the station runs north–south (stations 3 and 5).
        /// </summary>
        static bool NorthSouth(int station) { return station == 3 || station == 5; }

        /// <summary>
        /// Goods of a shop house, or null for any house that is not a cash shop.
        /// </summary>
        internal static Item[] Goods(int house)
        {
            foreach (var shop in Shops)
                if (shop.House == house) return shop.Goods;
            return null;
        }

        /// <summary>
        /// City ground of the rail towns and the metro's south district, which counts as village
        /// ground.
        /// </summary>
        internal static bool City(Point cell)
        {
            foreach (Rectangle town in Towns)
                if (town.Contains(cell)) return true;
            return SouthDistrict.Contains(cell);
        }

        /// <summary>
        /// The two-lane trunk road on rows 15 and 16 from the east bank to 新和, outside 锦河's
        /// inner city.
        /// </summary>
        internal static bool MainRoad(Point cell)
        {
            return (cell.Y == 15 || cell.Y == 16) && cell.X >= 45 && cell.X <= 196 && !RiverDistrict.City.Contains(cell);
        }

        /// <summary>
        /// Station ground beside each station on the platform side: the platform, two cells either
        /// way along the track and one or two out, and beyond it the entrance and the step out of
        /// the lobby, one cell either way and three or four out.
        /// </summary>
        internal static bool StationPlaza(Point cell)
        {
            for (int station = 0; station < Stations.Length; station++)
            {
                Point at = Stations[station];
                int along = NorthSouth(station) ? cell.Y - at.Y : cell.X - at.X;
                int side = NorthSouth(station) ? cell.X - at.X : cell.Y - at.Y;
                if (side >= 1 && side <= 4 && Math.Abs(along) <= (side <= 2 ? 2 : 1)) return true;
            }
            return false;
        }

        /// <summary>
        /// Cells kept clear for the railway: every cell the track passes through and the station
        /// ground.
        /// </summary>
        internal static bool TrackClearance(Point cell) { return RailNetwork.OnTrack(cell) || StationPlaza(cell); }
    }

    /// <summary>
    /// The one railway line through all six stations.
    /// </summary>
    internal static class RailNetwork
    {
        /// <summary>
        /// Stations in their order along the line, west end first. The freight from 红岔 (4) is
        /// switched east toward 锦河南 (0) or west and north toward 沈平南 (5).
        /// </summary>
        static readonly int[] Line = { 5, 4, 0, 1, 2, 3 };

        /// <summary>
        /// Turn cells from each station of Line to the next, both stations included.
        /// </summary>
        static readonly Point[][] Legs = {
            new[] { Station(5), new Point(8, -20), new Point(-12, -20), new Point(-12, 38), Station(4) },
            new[] { Station(4), new Point(50, 38), new Point(50, 35), Station(0) },
            new[] { Station(0), Station(1) },
            new[] { Station(1), Station(2) },
            new[] { Station(2), new Point(177, 35), Station(3) }
        };

        /// <summary>
        /// The drawn track: the whole line with a four-cell run past each end station.
        /// </summary>
        internal static readonly RailPath[] Tracks = { new RailPath(Join(0, Legs.Length, new Point(8, -64), new Point(177, 28))) };

        /// <summary>
        /// Path between the stations at Line positions a &lt; b, from a to b; built once.
        /// </summary>
        static readonly RailPath[,] paths = Paths();

        /// <summary>
        /// Cells within 0.6 of the track's centre line, gathered once on first use.
        /// </summary>
        static HashSet<Point> trackCells;

        static Point Station(int station) { return RailDistrict.Stations[station]; }

        /// <summary>
        /// Joins legs first..last-1 into one turn list, optionally led and closed by extra cells.
        /// </summary>
        static Point[] Join(int first, int last, Point? lead = null, Point? tail = null)
        {
            List<Point> turns = new List<Point>();
            if (lead.HasValue) turns.Add(lead.Value);
            for (int leg = first; leg < last; leg++)
                foreach (Point turn in Legs[leg])
                    if (turns.Count == 0 || turns[turns.Count - 1] != turn) turns.Add(turn);
            if (tail.HasValue) turns.Add(tail.Value);
            return turns.ToArray();
        }

        static RailPath[,] Paths()
        {
            RailPath[,] result = new RailPath[Line.Length, Line.Length];
            for (int a = 0; a < Line.Length; a++)
                for (int b = a + 1; b < Line.Length; b++)
                    result[a, b] = new RailPath(Join(a, b));
            return result;
        }

        /// <summary>
        /// The path joining two stations. Its points run from the lower to the higher position on
        /// the line, so reversed is true when they run from to back to from; callers then sample
        /// from the far end.
        /// </summary>
        internal static RailPath Path(int from, int to, out bool reversed)
        {
            int a = Array.IndexOf(Line, from), b = Array.IndexOf(Line, to);
            reversed = a > b;
            return reversed ? paths[b, a] : paths[a, b];
        }

        /// <summary>
        /// The neighbouring station on the way from one station to another.
        /// </summary>
        internal static int NextStop(int from, int to)
        {
            int a = Array.IndexOf(Line, from), b = Array.IndexOf(Line, to);
            return Line[a + Math.Sign(b - a)];
        }

        /// <summary>
        /// Number of legs, and so of stops, between two stations.
        /// </summary>
        internal static int StopCount(int from, int to) { return Math.Abs(Array.IndexOf(Line, to) - Array.IndexOf(Line, from)); }

        /// <summary>
        /// True when the cell's middle lies within 0.6 of a track's centre line.
        /// </summary>
        internal static bool OnTrack(Point cell)
        {
            if (trackCells == null)
            {
                HashSet<Point> cells = new HashSet<Point>();
                foreach (RailPath path in Tracks)
                    for (int i = 1; i < path.Points.Length; i++)
                    {
                        PointF a = path.Points[i - 1], b = path.Points[i];
                        float along;
                        for (int y = (int)Math.Floor(Math.Min(a.Y, b.Y)) - 1; y <= (int)Math.Floor(Math.Max(a.Y, b.Y)) + 1; y++)
                            for (int x = (int)Math.Floor(Math.Min(a.X, b.X)) - 1; x <= (int)Math.Floor(Math.Max(a.X, b.X)) + 1; x++)
                                if (RailPath.SegmentDistanceSquared(World.Middle(new Point(x, y)), a, b, out along) <= .36f) cells.Add(new Point(x, y));
                    }
                trackCells = cells;
            }
            return trackCells.Contains(cell);
        }
    }

    /// <summary>
    /// A polyline of track through the middles of its turn cells, placed by distance along it as
    /// CoachRoute places a coach. ends[i] is the distance from the start to the end of segment i.
    /// </summary>
    internal sealed class RailPath
    {
        internal readonly PointF[] Points;
        internal readonly float Length;
        readonly float[] ends;

        internal RailPath(params Point[] turns)
        {
            Points = new PointF[turns.Length];
            for (int i = 0; i < turns.Length; i++) Points[i] = World.Middle(turns[i]);
            ends = new float[Points.Length - 1];
            for (int i = 0; i < ends.Length; i++)
            {
                Length += (float)Math.Sqrt(SurvivalGame.DistanceSquared(Points[i], Points[i + 1]));
                ends[i] = Length;
            }
        }

        /// <summary>
        /// The point at a distance from the first point, clamped to 0..Length, and the unit
        /// heading of its segment in stored order. A distance exactly on a segment end belongs to
        /// the next segment.
        /// </summary>
        internal PointF Sample(float distance, out PointF heading)
        {
            distance = Math.Max(0, Math.Min(Length, distance));
            int leg = 0;
            while (leg < ends.Length - 1 && ends[leg] <= distance) leg++;
            PointF start = Points[leg], end = Points[leg + 1];
            float previous = leg == 0 ? 0 : ends[leg - 1];
            heading = SurvivalGame.Normalize(new PointF(end.X - start.X, end.Y - start.Y));
            float along = distance - previous;
            return new PointF(start.X + heading.X * along, start.Y + heading.Y * along);
        }

        /// <summary>
        /// Distance along the path, in stored order, of the path point nearest to p.
        /// </summary>
        internal float NearestDistance(PointF p)
        {
            float best = float.MaxValue, result = 0;
            for (int i = 0; i < ends.Length; i++)
            {
                float along, distance = SegmentDistanceSquared(p, Points[i], Points[i + 1], out along);
                if (distance < best) { best = distance; result = (i == 0 ? 0 : ends[i - 1]) + along; }
            }
            return result;
        }

        /// <summary>
        /// Squared distance from p to the segment a–b, and how far along the segment its nearest
        /// point lies.
        /// </summary>
        internal static float SegmentDistanceSquared(PointF p, PointF a, PointF b, out float along)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, length = (float)Math.Sqrt(dx * dx + dy * dy);
            along = length > 0 ? Math.Max(0, Math.Min(length, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length)) : 0;
            PointF nearest = length > 0 ? new PointF(a.X + dx * along / length, a.Y + dy * along / length) : a;
            return SurvivalGame.DistanceSquared(p, nearest);
        }
    }
}
