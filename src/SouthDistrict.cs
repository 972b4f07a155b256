/*
 * Describes a fixed district of the tile map as pure coordinate rules and computes movement on the
 * map. SouthDistrict answers, for any cell, whether it lies inside the district, on the canal or
 * on a road, and which place label applies. TrailSearch runs an A* search from both ends at once,
 * in time-sliced calls to Advance until Done, and caches per-cell walking costs taken from World.
 * VillageLife derives each villager's pose from the hour: hidden at night, at a work spot during
 * the day, and walking between door and work spot during two-hour commutes, sometimes along a
 * fixed street route.
 */
using System;
using System.Drawing;

namespace SelreVio.Standalone
{
    static class SouthDistrict
    {
        /// <summary>
        /// Area spans X 53..101 and Y 44..133; Contains then narrows it to three row bands of
        /// different widths.
        /// </summary>
        internal static readonly Rectangle Area = new Rectangle(53, 44, 49, 90);
        internal static readonly Point WorkOffice = new Point(76, 47);
        internal static readonly Point OldWorkOffice = new Point(92, 19);
        /// <summary>
        /// Six stop cells; Names also holds six entries.
        /// </summary>
        internal static readonly Point[] Stops = new Point[]
        {
            new Point(76,18), new Point(91,46), new Point(82,72), new Point(70,96), new Point(84,109), new Point(72,127)
        };
        internal static readonly string[] Names = new string[] { "锦河广场站", "南站换乘站", "南坊市场站", "南河公园站", "南渠桥站", "南埠站" };

        /// <summary>
        /// Rows with Y below 58 keep X 65..95, rows 58..102 keep X 54..98, and rows from 103 keep X
        /// 59..94. Example: (60,50) lies inside Area but fails, because rows below Y 58 start at X
        /// 65.
        /// </summary>
        internal static bool Contains(Point p) { return Area.Contains(p) && (p.Y < 58 ? p.X >= 65 && p.X <= 95 : (p.Y < 103 ? p.X >= 54 && p.X <= 98 : p.X >= 59 && p.X <= 94)); }
        /// <summary>
        /// The canal is a band four rows deep that drops one row every 12 columns by integer
        /// division. At X 59 it covers Y 110..113, and at X 71 it covers Y 111..114. Contains keeps
        /// X at 59 or more for those rows, so the offset is never negative.
        /// </summary>
        internal static bool Canal(Point p) { return Contains(p) && p.Y >= 110 + (p.X - 59) / 12 && p.Y <= 113 + (p.X - 59) / 12; }
        internal static bool Road(Point p)
        {
            // The rules are tested in order. Four columns run the full height, further columns and
            // four cross rows apply only where Y is below 103, and then each band adds its own
            // streets. Example: (60,70) is a road through the X 60 column of the middle band,
            // while (60,110) is not.
            if (!Contains(p)) return false;
            if (p.X == 69 || p.X == 70 || p.X == 84 || p.X == 85) return true;
            if (p.Y < 103 && (p.X == 75 || p.X == 76 || p.X == 77 || p.X == 82 || p.X == 90 || p.X == 91)) return true;
            if (p.Y < 103 && (p.Y == 56 || p.Y == 72 || p.Y == 83 || p.Y == 96)) return true;
            if (p.Y < 58) return p.Y == 46 || p.Y == 47;
            if (p.Y < 103) return p.X == 60 || (p.Y == 65 && p.X < 76) || (p.Y == 89 && p.X < 69);
            if (p.Y == 105 || p.Y == 119 || p.Y == 126 || p.Y == 127) return true;
            // Columns 72 and 78 count as road only from Y 120 to the bottom of Area.
            if (p.Y >= 120 && (p.X == 72 || p.X == 78)) return true;
            return false;
        }
        internal static string Place(Point p)
        {
            // Labels are chosen by row first, so any cell with Y 103 or more gets one of the first
            // two labels whatever its X. The X below 65 label applies only above that row, and the
            // remaining cells split at Y 62 and Y 87.
            if (p.Y >= 119) return "锦河城 · 南埠新区";
            if (p.Y >= 103) return "锦河城 · 南渠街";
            if (p.X < 65) return "锦河城 · 西坊";
            return p.Y < 62 ? "锦河城 · 南站新区" : (p.Y < 87 ? "锦河城 · 南坊市场" : "锦河城 · 南河公园");
        }
    }

    readonly struct TradePlace
    {
        internal readonly Point Cell; internal readonly string Name, Status; internal readonly TradePlaceKind Kind; internal readonly bool Open;
        internal TradePlace(Point cell, string name, string status, TradePlaceKind kind, bool open)
        { Cell = cell; Name = name; Status = status; Kind = kind; Open = open; }
    }

    sealed class TrailMark
    {
        /// <summary>
        /// Age is the only mutable field; position, direction and the branch flag are fixed at
        /// creation.
        /// </summary>
        internal readonly PointF Position, Direction; internal readonly bool Branch; internal float Age;
        internal TrailMark(PointF position, PointF direction, bool branch, float age = 0f)
        { Position = position; Direction = direction; Branch = branch; Age = age; }
    }

    // Bounded bidirectional A*.
    sealed class TrailSearch
    {
        static readonly Point[] steps = new Point[] { new Point(1, 0), new Point(0, 1), new Point(-1, 0), new Point(0, -1) };
        readonly World world; readonly Front forward, backward;
        /// <summary>
        /// Walking costs are fetched from World once per cell and shared by both fronts; a cached
        /// cost of 0 marks the cell impassable.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Point, int> costs =
            new System.Collections.Generic.Dictionary<Point, int>();
        /// <summary>
        /// Weight on the Manhattan estimate: 24 when the endpoints are more than 200 cells apart by
        /// Manhattan distance, 11 otherwise. A larger weight pushes the search harder toward the
        /// target.
        /// </summary>
        readonly int heuristic;
        /// <summary>
        /// reverse flips every iteration, so the two fronts expand alternately.
        /// </summary>
        bool reverse; readonly bool preferSwim;
        internal bool Done { get; private set; }
        internal System.Collections.Generic.List<Point> Result { get; private set; }
        internal TrailSearch(World map, Point start, Point end, bool preferSwim)
        {
            this.preferSwim = preferSwim;
            world = map;
            forward = new Front(start, end); backward = new Front(end, start);
            heuristic = Math.Abs(start.X - end.X) + Math.Abs(start.Y - end.Y) > 200 ? 24 : 11;
        }

        internal void Advance()
        {
            // Each call spends at most about 1/350 of a second and 600 expansions, and the clock
            // is read only every 16 iterations. Callers keep calling until Done; Result stays null
            // if either front exhausts its open set.
            long limit = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency / 350;
            for (int i = 0; i < 600 && !Done; i++)
            {
                if ((i & 15) == 0 && i > 0 && System.Diagnostics.Stopwatch.GetTimestamp() >= limit) break;
                Front current = reverse ? backward : forward, other = reverse ? forward : backward;
                reverse = !reverse;
                if (current.Open.Count == 0) { Done = true; break; }
                Entry entry = current.Open.Min;
                current.Open.Remove(entry);
                // Improving a cell's cost adds a new entry without removing the old one. An entry
                // whose cost no longer matches the recorded best is stale and is skipped.
                if (current.Cost[entry.Cell] != entry.Cost) continue;
                // The fronts meet when the popped cell already has a parent in the other front.
                // The route follows forward parents from the meeting cell back to the start, which
                // is its own parent, and reverses that list. It then appends backward parents out
                // to the end, giving start..end inclusive with the meeting cell appearing once.
                if (other.Parent.ContainsKey(entry.Cell))
                {
                    System.Collections.Generic.List<Point> route = new System.Collections.Generic.List<Point>();
                    Point cell = entry.Cell; while (true) { route.Add(cell); if (forward.Parent[cell] == cell) break; cell = forward.Parent[cell]; }
                    route.Reverse(); Point join = entry.Cell;
                    while (backward.Parent[join] != join) { join = backward.Parent[join]; route.Add(join); }
                    Result = route; Done = true; break;
                }
                foreach (Point step in steps)
                {
                    Point next = new Point(entry.Cell.X + step.X, entry.Cell.Y + step.Y);
                    int moveCost;
                    if (!costs.TryGetValue(next, out moveCost)) costs.Add(next, moveCost = world.WalkingCost(next, preferSwim));
                    // Cost is cached per cell, but WalkEdge is still asked for each step, so a
                    // passable cell can still be blocked when entered from one side.
                    if (moveCost == 0 || !world.WalkEdge(entry.Cell, next))
                        continue;
                    int cost = entry.Cost + moveCost;
                    int oldCost;
                    if (current.Cost.TryGetValue(next, out oldCost) && oldCost <= cost) continue;
                    current.Cost[next] = cost; current.Parent[next] = entry.Cell;
                    // Each front aims at its own target: the end for the forward front, the start
                    // for the backward one.
                    int estimate = heuristic * (Math.Abs(next.X - current.Target.X) + Math.Abs(next.Y - current.Target.Y));
                    current.Open.Add(new Entry(next, cost, estimate));
                }
            }
        }

        readonly struct Entry : IComparable<Entry>
        {
            internal readonly Point Cell; internal readonly int Cost, Score;
            internal Entry(Point cell, int cost, int estimate)
            { Cell = cell; Cost = cost; Score = cost + estimate; }
            /// <summary>
            /// Ties on score favour the higher cost, then X, then Y. Ordering by cell as well keeps
            /// the SortedSet from treating entries for distinct cells as duplicates.
            /// </summary>
            public int CompareTo(Entry b) { int c = Score.CompareTo(b.Score); if (c != 0) return c; c = b.Cost.CompareTo(Cost); if (c != 0) return c; c = Cell.X.CompareTo(b.Cell.X); return c == 0 ? Cell.Y.CompareTo(b.Cell.Y) : c; }
        }
        sealed class Front
        {
            internal readonly Point Target;
            internal readonly System.Collections.Generic.SortedSet<Entry> Open = new System.Collections.Generic.SortedSet<Entry>();
            internal readonly System.Collections.Generic.Dictionary<Point, int> Cost = new System.Collections.Generic.Dictionary<Point, int>();
            internal readonly System.Collections.Generic.Dictionary<Point, Point> Parent = new System.Collections.Generic.Dictionary<Point, Point>();
            /// <summary>
            /// A front starts with its origin at cost 0 and as its own parent; route building uses
            /// that self-parent to find the end of the chain.
            /// </summary>
            internal Front(Point from, Point target)
            { Target = target; Cost[from] = 0; Parent[from] = from;
              Open.Add(new Entry(from, 0, 0)); }
        }
    }

    readonly struct VillagerPose { internal readonly PointF Position; internal readonly Facing Facing; internal readonly bool Visible, Walking, Working;
        internal VillagerPose(PointF position, Facing facing, bool visible, bool walking, bool working)
        { Position = position; Facing = facing; Visible = visible; Walking = walking; Working = working; } }
    sealed class HouseSite
    { internal readonly int Id; internal readonly Point Cell; internal readonly HouseRole Role; internal readonly string Name; internal readonly HouseFootprint Footprint;
      internal HouseSite(int id, Point cell, HouseRole role, string name)
      { Id = id; Cell = cell; Role = role; Name = name; Footprint = new HouseFootprint(cell, role); } }
    sealed class VillageSite { internal readonly int Id; internal readonly Point Center; internal readonly string Name;
        internal VillageSite(int id, Point center, string name) { Id = id; Center = center; Name = name; } }

    static class VillageLife
    {
        internal static PointF Door(HouseSite house)
        {
            // House 12 gets its own door offset. House 13 and houses on the last column of
            // RiverDistrict.City use the 0.73 offset, and all others use 0.96.
            if (house.Id == 12) return new PointF(house.Cell.X + 0.45f, house.Cell.Y + 2.10f);
            float side = house.Id == 13 || OnEastBank(house) ? 0.73f : 0.96f; return new PointF(house.Cell.X + side, house.Cell.Y + 1.16f);
        }
        /// <summary>
        /// Right is exclusive, so Right - 1 is the last column inside City.
        /// </summary>
        static bool OnEastBank(HouseSite house) { return house.Cell.X == RiverDistrict.City.Right - 1 && RiverDistrict.City.Contains(house.Cell); }
        /// <summary>
        /// Houses with role Ruin or RestStop never show a villager.
        /// </summary>
        internal static bool HasResident(HouseSite house) { return house.Role != HouseRole.Ruin && house.Role != HouseRole.RestStop; }

        internal static VillagerPose Get(HouseSite house, float hour, bool bridge = false, bool denReported = false)
        {
            PointF door = Door(house);
            if (!HasResident(house)) return new VillagerPose(door, Facing.South, false, false, false);
            // Outside the hours 6 to 19 the villager is hidden at the door.
            if (hour < 6 || hour >= 19) return new VillagerPose(door, Facing.South, false, false, false);
            Point[] route; Point[] stations = Stations; WorkerRoutes.TryGetValue(house.Id, out route);
            // With bridge set, house 9 switches to BridgeShift, whose last cell becomes its work
            // spot.
            if (bridge && house.Id == 9) route = BridgeShift;
            float side = OnEastBank(house) ? -.56f : .56f;
            // The work spot is chosen in this order: the end of a street route, the fixed cell for
            // house 10 once denReported is set, the Stations entry indexed by house Id, or else a
            // spot 0.56 beside and 0.4 below the door, mirrored for east-bank houses.
            PointF work = route != null ? World.Middle(route[route.Length - 1]) : house.Id == 10 && denReported ? World.Middle(new Point(16, -6)) : house.Id < stations.Length ? World.Middle(stations[house.Id]) : new PointF(door.X + side, door.Y + .4f);
            if (hour >= 8 && hour < 17) return new VillagerPose(work, Facing.South, true, false, true);
            // t runs from 0 to 1 between hours 6 and 8, and from 1 down to 0 between 17 and 19, so
            // the evening walk retraces the morning one backwards. Example: hour 7 and hour 18
            // both give t 0.5.
            bool morning = hour < 8; float t = morning ? (hour - 6) / 2 : (19 - hour) / 2;
            PointF vector = new PointF(work.X - door.X, work.Y - door.Y);
            // Without a route the villager moves in a straight line from door to work spot; with a
            // route, FollowStreet also replaces vector with the direction of the current segment.
            PointF p = route == null ? new PointF(door.X + vector.X * t, door.Y + vector.Y * t) : FollowStreet(door, route, t, out vector);
            float dx = vector.X * (morning ? 1 : -1), dy = vector.Y * (morning ? 1 : -1);
            // The vector is flipped for the evening walk, and the facing is then picked along
            // diagonals: (1,-1) gives East, (-1,1) North, (1,1) South and (-1,-1) West. Pure axis
            // moves tie and fall to South or West.
            Facing face = Math.Abs(dx - dy) > Math.Abs(dx + dy) ? (dx > dy ? Facing.East : Facing.North) : (dx + dy < 0 ? Facing.West : Facing.South);
            return new VillagerPose(p, face, true, true, false);
        }
        /// <summary>
        /// Indexed by house Id; a house with Id 14 or more and no route falls back to the spot
        /// beside its door.
        /// </summary>
        static readonly Point[] Stations = new Point[] { VillageMap.Chief, new Point(17,11), new Point(11,16), new Point(20,16), new Point(15,18), new Point(40,13), new Point(43,17), new Point(41,18), new Point(13,-14), new Point(17,-9), new Point(15,-9), new Point(42,13), new Point(9,14), new Point(17,-14) };
        static readonly Point[] BridgeShift = new Point[] { new Point(17,-9), new Point(15,-9), new Point(15,-4), new Point(23,-4), new Point(27,-4) };
        /// <summary>
        /// Only five houses have street routes, and the last cell of each route is that villager's
        /// work spot.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, Point[]> WorkerRoutes = new System.Collections.Generic.Dictionary<int, Point[]>
        { [23] = new Point[] { new Point(70,22), new Point(70,15), new Point(71,15) }, [24] = new Point[] { new Point(76,24), new Point(76,16), new Point(71,16), new Point(71,15) }, [27] = new Point[] { new Point(83,20), new Point(83,16), new Point(79,16), new Point(79,15) }, [33] = new Point[] { new Point(85,30), new Point(85,21), new Point(83,21), new Point(83,16), new Point(79,16), new Point(79,15) }, [35] = new Point[] { new Point(70,30), new Point(70,15), new Point(71,15) } };
        /// <summary>
        /// Works in two passes. The first sums the path length from the porch through each route
        /// cell's World.Middle point, and the second walks t times that length along the segments
        /// and interpolates. Example: porch (0,0) with points (3,0) and (3,4) gives a total of 7; t
        /// 0.5 leaves 3.5, which is 0.5 past the first segment, so u is 0.125 and the result is
        /// (3,0.5).
        /// </summary>
        static PointF FollowStreet(PointF porch, Point[] route, float t, out PointF direction)
        {
            PointF from = porch; float total = 0;
            foreach (Point point in route) { PointF to = World.Middle(point); total += (float)Math.Sqrt(SurvivalGame.DistanceSquared(from, to)); from = to; }
            float left = t * total; from = porch; direction = PointF.Empty;
            // A zero-length segment never satisfies left < length, so it is skipped without
            // dividing by zero. If the loop runs out, the last point is returned with the last
            // segment's direction.
            foreach (Point point in route) { PointF to = World.Middle(point); float length = (float)Math.Sqrt(SurvivalGame.DistanceSquared(from, to)); direction = new PointF(to.X - from.X, to.Y - from.Y); if (left < length) { float u = left / length; return new PointF(from.X + direction.X * u, from.Y + direction.Y * u); } left -= length; from = to; }
            return from;
        }
    }
}
