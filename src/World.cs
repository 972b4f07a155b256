/*
 * World's map. Every cell's terrain is a fixed function of the cell, built in
 * layers: the underground mine, the named rivers with their designated fords and weir, the city
 * districts, the roads VillageMap traces (a road on river water is a bridge), the wetland and the
 * uplands, and integer noise for the wilderness. It is generated one 32×32 area at a time and kept,
 * since it never changes; the state overlays (the rebuilt village bridge, the city flood, the mine
 * passes, the fallen log), the chopped trees and collected resources, and the camp and
 * earthworks of World.Building.cs are applied at query time. Areas load around the player as it travels, the chart
 * answers for any cell, and the route search, coach detours and the tree and resource save
 * sections read the same data. RegionalRoads, the road table behind VillageMap.RoadSurface,
 * closes the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    internal sealed partial class World
    {
        /// <summary>
        /// The world spans cells -1600..1599 on both axes, every save reader's bound, in 100×100
        /// areas of 32 cells aligned to multiples of 32.
        /// </summary>
        private const int Origin = -1600, Cells = 3200, AreaSide = 32, AreaRow = Cells / AreaSide;
        private const byte TerrainBits = 0x0F, TreeBit = 0x10;
        /// <summary>
        /// The most chopped trees one save records.
        /// </summary>
        private const int MaxChopped = 1 << 20;
        private static readonly Size[] Sides = { new Size(1, 0), new Size(-1, 0), new Size(0, 1), new Size(0, -1) };

        /// <summary>
        /// The generated base of each area, one byte per cell: the terrain in the low bits and a
        /// tree flag. Filled on first use and shared by every World, since the base is the same.
        /// </summary>
        private static readonly byte[][] baseAreas = new byte[AreaRow * AreaRow][];
        /// <summary>
        /// Cells kept free of trees (houses, doors, signs, stops, story and site cells with their
        /// neighbours), the ferry's lane (water though a path crosses it), the flooded cells of
        /// each city flood level, the mine's water channel and its two passes. Worked out once, on
        /// the first generated area, because they read the site tables.
        /// </summary>
        private static HashSet<Point> keepClear, ferryLane, mineChannel;
        private static HashSet<Point>[] floodCells, minePasses;

        /// <summary>
        /// Resource nodes beside the paths: stone and vine around North Fork and the lookout for
        /// the tower job, berries near the villages, sisal fibre on Sisal Slope.
        /// </summary>
        internal static readonly IReadOnlyDictionary<Point, Item> ResourceSites = new Dictionary<Point, Item>
        {
            [new Point(20, -9)] = Item.Stone, [new Point(9, -6)] = Item.Stone, [new Point(10, -2)] = Item.Stone,
            [new Point(13, 2)] = Item.Stone, [new Point(24, -11)] = Item.Vine, [new Point(19, -3)] = Item.Vine,
            [new Point(1, -16)] = Item.Vine, [new Point(24, -15)] = Item.Vine, [new Point(22, 5)] = Item.Vine,
            [new Point(10, -16)] = Item.Vine, [new Point(6, 22)] = Item.Berry, [new Point(7, 15)] = Item.Berry,
            [new Point(9, 20)] = Item.Berry, [new Point(2, 20)] = Item.Vine, [new Point(10, 11)] = Item.Vine,
            [new Point(-1, 26)] = Item.Stone, [new Point(-5, 29)] = Item.Stone, [new Point(48, 14)] = Item.Berry,
            [new Point(43, 11)] = Item.Berry, [new Point(29, 12)] = Item.Stone, [new Point(37, 12)] = Item.Stone,
            [new Point(43, -6)] = Item.Vine, [new Point(44, -10)] = Item.Vine, [new Point(39, -15)] = Item.Vine,
            [new Point(43, -2)] = Item.Berry, [new Point(48, -4)] = Item.Berry, [new Point(75, -10)] = Item.SisalFiber,
            [new Point(81, -15)] = Item.SisalFiber, [new Point(83, -10)] = Item.SisalFiber, [new Point(67, -10)] = Item.SisalFiber,
            [new Point(72, -17)] = Item.SisalFiber, [new Point(71, -9)] = Item.SisalFiber, [new Point(64, -11)] = Item.Stone,
            [new Point(66, -19)] = Item.Stone, [new Point(21, 29)] = Item.Berry, [new Point(21, 32)] = Item.Berry,
            [new Point(-29, 16)] = Item.Vine, [new Point(-8, 32)] = Item.Vine, [new Point(-30, -12)] = Item.Stone,
            [new Point(-35, -4)] = Item.Stone, [new Point(-2, 32)] = Item.Berry, [new Point(147, 13)] = Item.Berry,
            [new Point(137, 36)] = Item.Berry, [new Point(131, 29)] = Item.Stone, [new Point(131, 32)] = Item.Stone
        };

        /// <summary>
        /// The Red Clay River, the Jin River and the White Stone River: rows of (y, west bank,
        /// east bank), spans interpolated between rows. Past its last row a river runs on south,
        /// drifting with the meander noise; the Red Clay River does so north of its first row too,
        /// while the other two rise from springs there.
        /// </summary>
        private static readonly int[][] RedClay =
        {
            new[] { -200, 44, 47 }, new[] { -120, 42, 45 }, new[] { -60, 38, 41 }, new[] { -42, 29, 32 }, new[] { -31, 24, 27 },
            new[] { -23, 24, 27 }, new[] { -18, 27, 31 }, new[] { -14, 31, 35 }, new[] { -11, 31, 35 }, new[] { -6, 23, 27 },
            new[] { 11, 23, 27 }, new[] { 12, 24, 28 }, new[] { 16, 24, 28 }, new[] { 22, 25, 29 }, new[] { 26, 30, 34 },
            new[] { 34, 32, 36 }, new[] { 120, 34, 38 }, new[] { 200, 30, 34 }
        };
        private static readonly int[][] Jin =
        {
            new[] { -10, 55, 60 }, new[] { -5, 56, 61 }, new[] { 32, 56, 61 }, new[] { 40, 55, 60 }, new[] { 50, 47, 51 },
            new[] { 120, 47, 51 }, new[] { 200, 52, 56 }
        };
        private static readonly int[][] WhiteStone =
        {
            new[] { 44, 120, 122 }, new[] { 88, 120, 122 }, new[] { 130, 121, 124 }, new[] { 171, 120, 122 },
            new[] { 260, 126, 129 }, new[] { 400, 120, 123 }
        };
        /// <summary>
        /// Other water as (left, top, right, bottom), inclusive: the Jinhe harbour channel from the
        /// Jin River east along rows 33-34 and north along x 89-90 to the port, the White Stone
        /// spring, the channels joining the South District canal to both rivers, and the creek
        /// south-east of Red Clay that runs past the nature post into the Red Clay River.
        /// </summary>
        private static readonly int[][] Basins =
        {
            new[] { 62, 33, 88, 34 }, new[] { 89, 1, 90, 34 }, new[] { 120, 42, 124, 45 }, new[] { 52, 110, 58, 113 },
            new[] { 95, 112, 119, 115 }, new[] { 13, 26, 18, 26 }, new[] { 18, 25, 19, 25 }, new[] { 19, 24, 27, 24 }
        };
        /// <summary>
        /// The rainy-season ford south of the Red Clay bridge and the ford of the survey road, as
        /// rows of the Red Clay River; the weir across the Jin River west of the city, whose
        /// spill section floods at city flood level 1; the dry west diversion ditch that takes
        /// the water at level 2.
        /// </summary>
        private static readonly int[] FordRows = { -24, 21, 22 };
        private const int WeirRow = 13, SpillEnd = 59;
        private static readonly Rectangle Ditch = Rectangle.FromLTRB(53, 3, 55, 13);
        /// <summary>
        /// Uplands (Sisal Slope, the mine mouth and lookout, the guide's highland north-east of the
        /// wetland, the den's north slope) and the marsh around Kapok Wetland. Each zone is an
        /// ellipse (centre x, y, radius x, y) with a noisy rim.
        /// </summary>
        private static readonly int[][] Uplands =
        {
            new[] { 76, -15, 12, 8 }, new[] { 61, -19, 6, 4 }, new[] { 57, -24, 6, 4 }, new[] { 18, -36, 9, 6 }
        };
        private static readonly int[] Wetland = { 47, -13, 14, 8 };
        /// <summary>
        /// The dense core of named places, where the noise makes neither lakes nor hills.
        /// </summary>
        private static readonly Rectangle Core = Rectangle.FromLTRB(-45, -80, 211, 141);

        private readonly bool[] loaded = new bool[AreaRow * AreaRow];
        private readonly List<int> loadedAreas = new List<int>(), pending = new List<int>();
        private readonly HashSet<Point> chopped = new HashSet<Point>(), collected = new HashSet<Point>();
        /// <summary>
        /// True while the last refreshed position lay in the mine: mine cells count as loaded
        /// only then, so the mine neither shows nor lets anything in from the surface.
        /// </summary>
        private bool underground;
        private int cityFlood;

        /// <summary>
        /// The anchor cell of the area that held the last refreshed position.
        /// </summary>
        internal Point Center { get; private set; }
        internal bool LoadPending { get { return pending.Count > 0; } }
        /// <summary>
        /// Goes up on every change to the terrain, trees, resources or anything that blocks a
        /// walker; the chart textures and the route search compare it.
        /// </summary>
        internal int TerrainRevision { get; private set; }
        /// <summary>
        /// Set from the weather (closed in a downpour): a closed ford is deep water. The terrain
        /// stays Ford, so callers key their caches on this flag themselves.
        /// </summary>
        internal bool FordsClosed { get; set; }
        /// <summary>
        /// Mirror of road job 0: until the fallen log is cut, its cell blocks the western path.
        /// </summary>
        internal bool RoadCleared { get; set; }
        internal bool VillageBridgeOpen { get; private set; }
        /// <summary>
        /// Bit 1 opens the copper gallery's pass, bit 2 the iron gallery's.
        /// </summary>
        internal int MineGalleries { get; private set; }

        internal static Point Cell(PointF position) { return new Point((int)Math.Floor(position.X), (int)Math.Floor(position.Y)); }
        internal static PointF Middle(Point cell) { return new PointF(cell.X + .5f, cell.Y + .5f); }

        /// <summary>
        /// A fixed integer mix of the two values, never negative, the same on every run.
        /// </summary>
        internal static int Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)x * 0x27D4EB2Du ^ (uint)y * 0x165667B1u;
                h ^= h >> 15; h *= 0x85EBCA77u; h ^= h >> 13; h *= 0xC2B2AE3Du; h ^= h >> 16;
                return (int)(h & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// The generated terrain of any cell in the world, without any game state; false outside.
        /// </summary>
        internal static bool TrySurveyTerrain(Point cell, out Terrain terrain)
        {
            terrain = Terrain.Grass;
            if (!InWorld(cell)) return false;
            terrain = (Terrain)(BaseByte(cell) & TerrainBits);
            return true;
        }

        // ---------------- areas ----------------

        /// <summary>
        /// Re-anchors the loaded block on the position's area. On a new area it loads that area at
        /// once, drops areas more than 3 away and queues the missing ones within 2, nearest first
        /// and those ahead along the heading before those behind. Within the same area it only
        /// notes whether the position is underground.
        /// </summary>
        internal void Refresh(PointF position, PointF heading)
        {
            Point cell = Cell(position);
            underground = ExpansionSites.Mine.Contains(cell);
            if (!InWorld(cell)) return;
            int ax = (cell.X - Origin) / AreaSide, ay = (cell.Y - Origin) / AreaSide, own = ay * AreaRow + ax;
            Point anchor = new Point(Origin + ax * AreaSide, Origin + ay * AreaSide);
            if (anchor == Center && loaded[own]) return;
            Center = anchor;
            Load(own);
            for (int i = loadedAreas.Count - 1; i >= 0; i--)
                if (Math.Max(Math.Abs(loadedAreas[i] % AreaRow - ax), Math.Abs(loadedAreas[i] / AreaRow - ay)) > 3)
                {
                    loaded[loadedAreas[i]] = false;
                    loadedAreas.RemoveAt(i);
                }
            pending.Clear();
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    if (ax + dx >= 0 && ax + dx < AreaRow && ay + dy >= 0 && ay + dy < AreaRow && !loaded[own + dy * AreaRow + dx])
                        pending.Add(own + dy * AreaRow + dx);
            Func<int, float> score = area =>
            {
                int dx = area % AreaRow - ax, dy = area / AreaRow - ay;
                return dx * dx + dy * dy - 1.5f * (dx * heading.X + dy * heading.Y);
            };
            pending.Sort((a, b) => a == b ? 0 : score(a) != score(b) ? score(a).CompareTo(score(b)) : a.CompareTo(b));
        }

        /// <summary>
        /// Loads the next queued area that is not loaded yet; nothing when the queue is empty.
        /// </summary>
        internal void LoadNextArea()
        {
            while (pending.Count > 0)
            {
                int area = pending[0];
                pending.RemoveAt(0);
                if (!loaded[area]) { Load(area); return; }
            }
        }

        private void Load(int area)
        {
            if (loaded[area]) return;
            BaseArea(area);
            loaded[area] = true;
            loadedAreas.Add(area);
        }

        /// <summary>
        /// A cell of a loaded area; mine cells only while the player is underground.
        /// </summary>
        private bool Loaded(Point cell)
        {
            return InWorld(cell) && loaded[AreaOf(cell)] && (underground || !ExpansionSites.Mine.Contains(cell));
        }

        // ---------------- terrain ----------------

        /// <summary>
        /// The terrain of a loaded cell with every change applied; false (and Grass) for a cell
        /// that is not loaded, which is neither drawn nor walked.
        /// </summary>
        internal bool TryGround(Point cell, out Terrain terrain)
        {
            if (!Loaded(cell)) { terrain = Terrain.Grass; return false; }
            return EarthGround(cell, out terrain);
        }

        /// <summary>
        /// The same terrain for any cell in the world, loaded or not, for the maps and the route
        /// search; false only outside the world.
        /// </summary>
        internal bool ChartTerrain(Point cell, out Terrain terrain)
        {
            return EarthGround(cell, out terrain);
        }

        /// <summary>
        /// The terrain before earth edits: the generated base with the rebuilt village bridge and
        /// the city flood laid over it. False outside the world.
        /// </summary>
        private bool BaseGround(Point cell, out Terrain terrain)
        {
            if (!TrySurveyTerrain(cell, out terrain)) return false;
            if (VillageBridgeOpen && ExpansionSites.Bridge(cell)) terrain = Terrain.Bridge;
            else if (cityFlood != 0 && floodCells[cityFlood - 1].Contains(cell)) terrain = Terrain.Water;
            return true;
        }

        /// <summary>
        /// Water, and a ford while the fords are closed, is deep: swum by the player, impassable
        /// to beasts. Marsh is not deep.
        /// </summary>
        internal bool DeepWater(Terrain terrain)
        {
            return terrain == Terrain.Water || terrain == Terrain.Ford && FordsClosed;
        }

        internal bool SwimmingWater(PointF position)
        {
            Terrain terrain;
            return TryGround(Cell(position), out terrain) && DeepWater(terrain);
        }

        /// <summary>
        /// Rebuilds the old North Fork ferry bridge: its deck (ExpansionSites.Bridge) becomes
        /// bridge. Called on payment and again on every load of a rebuilt bridge.
        /// </summary>
        internal void RebuildVillageBridge()
        {
            if (VillageBridgeOpen) return;
            VillageBridgeOpen = true;
            TerrainRevision++;
        }

        /// <summary>
        /// 0 no flood; 1 the weir's spill section west of Jinhe is under water (the city story's
        /// start); 2 the west gate has sent the water into the diversion ditch instead.
        /// </summary>
        internal void SetCityFlood(int level)
        {
            if (level == cityFlood) return;
            Prepare();
            cityFlood = level;
            TerrainRevision++;
        }

        /// <summary>
        /// True on the pass cells between a gallery gate and its gallery while that gallery is
        /// still shut; they are solid and drawn as wall.
        /// </summary>
        internal bool MinePassClosed(Point cell)
        {
            if (!ExpansionSites.Mine.Contains(cell)) return false;
            Prepare();
            return (MineGalleries & 1) == 0 && minePasses[0].Contains(cell) || (MineGalleries & 2) == 0 && minePasses[1].Contains(cell);
        }

        /// <summary>
        /// Opens the galleries of the mask (1 copper, 2 iron); 0 changes nothing.
        /// </summary>
        internal void OpenGallery(int galleries)
        {
            if ((MineGalleries | galleries) == MineGalleries) return;
            MineGalleries |= galleries;
            TerrainRevision++;
        }

        // ---------------- trees and resources ----------------

        /// <summary>
        /// Whether the chart shows a tree: grass whose generated cell grows one that has not been
        /// chopped. Any cell, loaded or not.
        /// </summary>
        internal bool SurveyTree(Point cell, Terrain terrain)
        {
            return terrain == Terrain.Grass && InWorld(cell) && (BaseByte(cell) & TreeBit) != 0 && !chopped.Contains(cell);
        }

        internal bool HasTree(Point cell)
        {
            Terrain terrain;
            return TryGround(cell, out terrain) && SurveyTree(cell, terrain);
        }

        /// <summary>
        /// Cuts a tree down for good.
        /// </summary>
        internal void Chop(Point cell)
        {
            if (chopped.Add(cell)) TerrainRevision++;
        }

        /// <summary>
        /// The resource of a site that has not been collected, loaded or not. A standing ore vein
        /// answers with its ore, so it is drawn and clicked like any other resource.
        /// </summary>
        internal bool TryResource(Point cell, out Item resource)
        {
            if (ResourceSites.TryGetValue(cell, out resource) && !collected.Contains(cell)) return true;
            if (TryVein(cell, out int vein)) { resource = Veins[vein].Item2; return true; }
            resource = Item.Empty;
            return false;
        }

        /// <summary>
        /// Takes a resource site away for good.
        /// </summary>
        internal void CollectResource(Point cell)
        {
            if (ResourceSites.ContainsKey(cell) && collected.Add(cell)) TerrainRevision++;
        }

        // ---------------- walking and routes ----------------

        /// <summary>
        /// The collision test of movers and rays: a cell that is not loaded, a tree, a resource,
        /// a camp obstacle, mine rock or a closed pass, the fallen log, and deep water unless the
        /// mover can swim.
        /// </summary>
        internal bool SolidTile(Point cell, bool canSwim)
        {
            Terrain terrain;
            if (!TryGround(cell, out terrain)) return true;
            return Blocked(cell, terrain) || !canSwim && DeepWater(terrain);
        }

        /// <summary>
        /// Placement's occupancy test, which must refuse deep water as well.
        /// </summary>
        internal bool Solid(Point cell)
        {
            return SolidTile(cell, false);
        }

        /// <summary>
        /// The cost of entering a cell for TrailSearch, from the chart: 0 where it cannot be
        /// entered (outside the world, an obstacle, a house); water is swum, cheaply when the
        /// player prefers swimming and dearly when bridges are preferred.
        /// </summary>
        internal int WalkingCost(Point cell, bool preferSwim)
        {
            Terrain terrain;
            HouseSite house;
            if (!ChartTerrain(cell, out terrain) || Blocked(cell, terrain) || VillageMap.TryHouse(cell, out house) || VillageMap.HouseAt(Middle(cell), .22f) != null) return 0;
            if (DeepWater(terrain)) return preferSwim ? 16 : 60;
            if (terrain == Terrain.Footpath || terrain == Terrain.Trail || terrain == Terrain.Paving || terrain == Terrain.Bridge) return 10;
            return terrain == Terrain.Ford ? 15 : terrain == Terrain.Marsh ? 16 : 13;
        }

        /// <summary>
        /// A step between two neighbouring cells is open unless a house footprint reaches over
        /// their shared edge; the same both ways.
        /// </summary>
        internal bool WalkEdge(Point from, Point to)
        {
            return VillageMap.HouseAt(new PointF((from.X + to.X) / 2f + .5f, (from.Y + to.Y) / 2f + .5f), .22f) == null;
        }

        /// <summary>
        /// Whether a walker could stand at the point by the chart: an enterable cell (swimmable
        /// water counts) and no house within 0.22.
        /// </summary>
        internal bool ChartStand(PointF point)
        {
            return WalkingCost(Cell(point), false) != 0 && VillageMap.HouseAt(point, .22f) == null;
        }

        /// <summary>
        /// What stands on a cell with ground, whatever the water: a tree, a resource, a camp
        /// obstacle, mine rock or a closed pass, the fallen log.
        /// </summary>
        private bool Blocked(Point cell, Terrain terrain)
        {
            return SurveyTree(cell, terrain) || ResourceSites.ContainsKey(cell) && !collected.Contains(cell) || CampBlocks(cell) ||
                ExpansionSites.Mine.Contains(cell) && (ExpansionSites.MineWall(cell) || MinePassClosed(cell)) ||
                !RoadCleared && cell == RiverDistrict.FallenLog;
        }

        // ---------------- coaches ----------------

        internal Point CoachPlatform(CoachStop stop)
        {
            return CoachRoutes.Stop(stop);
        }

        /// <summary>
        /// Checks every cell of the route's legs for what players and the story put there
        /// (buildings, earth works, the city flood, a closed village bridge). Unblocked, the
        /// route itself comes back; otherwise each blocked stretch is bypassed by the shortest
        /// coach-passable way within 12 cells of it, or null comes back when there is none.
        /// </summary>
        internal CoachRoute PrepareCoachRoute(CoachRoute route)
        {
            if (route == null) return null;
            List<Point> cells = new List<Point> { route.Turns[0] };
            for (int i = 1; i < route.Turns.Length; i++)
                for (Point at = cells[cells.Count - 1], to = route.Turns[i]; at != to; cells.Add(at))
                    at = at.X != to.X ? new Point(at.X + Math.Sign(to.X - at.X), at.Y) : new Point(at.X, at.Y + Math.Sign(to.Y - at.Y));
            if (!cells.Exists(CoachBlocked)) return route;
            List<Point> path = new List<Point>();
            for (int i = 0; i < cells.Count;)
            {
                if (!CoachBlocked(cells[i])) { path.Add(cells[i++]); continue; }
                int end = i;
                while (end < cells.Count && CoachBlocked(cells[end])) end++;
                if (path.Count == 0 || end == cells.Count) return null;
                List<Point> detour = CoachDetour(path[path.Count - 1], cells[end], cells.GetRange(i, end - i));
                if (detour == null) return null;
                path.AddRange(detour.GetRange(1, detour.Count - 2));
                i = end;
            }
            // Only the corners are kept: the cells where the step direction changes.
            List<Point> turns = new List<Point> { path[0] };
            for (int i = 1; i < path.Count - 1; i++)
                if (path[i].X - path[i - 1].X != path[i + 1].X - path[i].X || path[i].Y - path[i - 1].Y != path[i + 1].Y - path[i].Y) turns.Add(path[i]);
            turns.Add(path[path.Count - 1]);
            return new CoachRoute(route, turns);
        }

        /// <summary>
        /// Obstructions that players and the story add on a coach lane; the natural terrain the
        /// lanes were laid over never blocks them.
        /// </summary>
        private bool CoachBlocked(Point cell)
        {
            return CampBlocks(cell) || (EarthAt(cell) & EarthTile.Trench) != 0 || cityFlood != 0 && floodCells[cityFlood - 1].Contains(cell) ||
                !VillageBridgeOpen && ExpansionSites.Bridge(cell);
        }

        /// <summary>
        /// Breadth-first search from one free lane cell to the next over cells a coach can use,
        /// within the box around the blocked stretch grown by 12; the path includes both ends.
        /// </summary>
        private List<Point> CoachDetour(Point from, Point to, List<Point> blocked)
        {
            Rectangle box = Rectangle.FromLTRB(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Max(from.X, to.X) + 1, Math.Max(from.Y, to.Y) + 1);
            foreach (Point cell in blocked) box = Rectangle.Union(box, new Rectangle(cell, new Size(1, 1)));
            box.Inflate(12, 12);
            Dictionary<Point, Point> parent = new Dictionary<Point, Point> { [from] = from };
            Queue<Point> queue = new Queue<Point>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                Point cell = queue.Dequeue();
                if (cell == to)
                {
                    List<Point> path = new List<Point> { to };
                    while (cell != from) path.Add(cell = parent[cell]);
                    path.Reverse();
                    return path;
                }
                foreach (Size side in Sides)
                {
                    Point next = cell + side;
                    if (box.Contains(next) && !parent.ContainsKey(next) && CoachPassable(next)) { parent.Add(next, cell); queue.Enqueue(next); }
                }
            }
            return null;
        }

        /// <summary>
        /// Land or bridge with nothing on it and no house over it.
        /// </summary>
        private bool CoachPassable(Point cell)
        {
            Terrain terrain;
            HouseSite house;
            return ChartTerrain(cell, out terrain) && !DeepWater(terrain) && !Blocked(cell, terrain) && !CoachBlocked(cell) &&
                !VillageMap.TryHouse(cell, out house) && VillageMap.HouseAt(Middle(cell), .3f) == null;
        }

        // ---------------- saves ----------------

        /// <summary>
        /// The collected resource sites: a count, then each cell.
        /// </summary>
        internal void WriteResourceChanges(BinaryWriter writer)
        {
            WriteCells(writer, collected);
        }

        /// <summary>
        /// A repeated cell is corrupt; a cell that is no longer a site is skipped.
        /// </summary>
        internal void ReadResourceChanges(BinaryReader reader)
        {
            foreach (Point cell in ReadCells(reader, ResourceSites.Count))
                if (ResourceSites.ContainsKey(cell)) collected.Add(cell);
            TerrainRevision++;
        }

        /// <summary>
        /// The chopped trees (a count, then each cell), then the building table.
        /// </summary>
        internal void WriteTerrainChanges(BinaryWriter writer)
        {
            WriteCells(writer, chopped);
            WriteBuildings(writer);
        }

        /// <summary>
        /// Reads what WriteTerrainChanges wrote, skipping cells that no longer grow a tree, then
        /// loads every area around the saved position so the game can test where it stands.
        /// </summary>
        internal void ReadTerrainChanges(BinaryReader reader, PointF player)
        {
            foreach (Point cell in ReadCells(reader, MaxChopped))
                if ((BaseByte(cell) & TreeBit) != 0) chopped.Add(cell);
            ReadBuildings(reader);
            TerrainRevision++;
            Refresh(player, PointF.Empty);
            while (LoadPending) LoadNextArea();
        }

        private static void WriteCells(BinaryWriter writer, HashSet<Point> cells)
        {
            writer.Write(cells.Count);
            foreach (Point cell in cells) { writer.Write(cell.X); writer.Write(cell.Y); }
        }

        private static HashSet<Point> ReadCells(BinaryReader reader, int limit)
        {
            HashSet<Point> cells = new HashSet<Point>();
            int count = SaveStore.ReadInt(reader, 0, limit);
            for (int i = 0; i < count; i++)
                if (!cells.Add(new Point(SaveStore.ReadInt(reader, Origin, Origin + Cells - 1), SaveStore.ReadInt(reader, Origin, Origin + Cells - 1))))
                    throw new InvalidDataException();
            return cells;
        }

        // ---------------- the generator ----------------

        private static bool InWorld(Point cell)
        {
            return cell.X >= Origin && cell.X < Origin + Cells && cell.Y >= Origin && cell.Y < Origin + Cells;
        }

        private static int AreaOf(Point cell)
        {
            return (cell.Y - Origin) / AreaSide * AreaRow + (cell.X - Origin) / AreaSide;
        }

        private static byte BaseByte(Point cell)
        {
            return BaseArea(AreaOf(cell))[(cell.Y - Origin) % AreaSide * AreaSide + (cell.X - Origin) % AreaSide];
        }

        private static byte[] BaseArea(int area)
        {
            if (baseAreas[area] != null) return baseAreas[area];
            Prepare();
            byte[] cells = new byte[AreaSide * AreaSide];
            for (int y = 0; y < AreaSide; y++)
                for (int x = 0; x < AreaSide; x++)
                    cells[y * AreaSide + x] = Generate(new Point(Origin + area % AreaRow * AreaSide + x, Origin + area / AreaRow * AreaSide + y), x, y);
            return baseAreas[area] = cells;
        }

        /// <summary>
        /// One cell of the base, from the top layer down: the mine (rock floor, its flooded south
        /// lane); the broken deck of the village bridge and the ferry's lane over water; the South
        /// District (canal, streets, a bridge where they meet, lots); the land of the city
        /// districts (paved streets and rail ground, lots); roads (a footpath or rail bed on water
        /// is a bridge, a verge on water stays water); then the natural ground. Trees grow in the
        /// forest off the kept-clear cells and village squares, thickly round the fallen log.
        /// </summary>
        private static byte Generate(Point cell, int localX, int localY)
        {
            if (ExpansionSites.Mine.Contains(cell)) return (byte)(mineChannel.Contains(cell) ? Terrain.Water : Terrain.Trail);
            bool forest;
            Terrain natural = Natural(cell.X, cell.Y, out forest), terrain = natural;
            bool water = natural == Terrain.Water;
            if (water && (ExpansionSites.Bridge(cell) || ferryLane.Contains(cell))) return (byte)Terrain.Water;
            byte road = VillageMap.RoadSurface(cell, localX, localY);
            if (SouthDistrict.Contains(cell))
            {
                bool street = SouthDistrict.Road(cell) || road == 1 || road == 3;
                return (byte)(SouthDistrict.Canal(cell) ? street ? Terrain.Bridge : Terrain.Water : street ? Terrain.Paving : Terrain.Grass);
            }
            if (!water && (RiverDistrict.City.Contains(cell) || RailDistrict.City(cell)))
                return (byte)(road == 1 || RailDistrict.TrackClearance(cell) ? Terrain.Paving : Terrain.Grass);
            if (natural == Terrain.Ford || natural == Terrain.Bridge) terrain = natural;
            else if (road == 1 || road == 3) terrain = water ? Terrain.Bridge : road == 1 ? Terrain.Footpath : Terrain.Paving;
            else if (road == 2 && !water) terrain = Terrain.Trail;
            bool tree = forest && terrain == Terrain.Grass && !keepClear.Contains(cell) && !VillageMap.IsVillageGround(cell) &&
                (Near(cell, RiverDistrict.FallenLog, 3) || Hash(cell.X * 7 + 3, cell.Y * 13 - 5) % 100 < 34);
            return (byte)((byte)terrain | (tree ? TreeBit : 0));
        }

        /// <summary>
        /// The ground before people: river water (with its fords and the weir), the basins, the
        /// dry ditch, cleared banks beside named water, the wetland and uplands, lakes, marsh and
        /// hills beyond the core, and forest or meadow (both grass, forest growing trees) from the
        /// noise. The rim of Red Clay's square and the fallen log's surroundings are always forest.
        /// </summary>
        private static Terrain Natural(int x, int y, out bool forest)
        {
            forest = false;
            if (InRiver(RedClay, x, y)) return Array.IndexOf(FordRows, y) >= 0 ? Terrain.Ford : Terrain.Water;
            if (InRiver(Jin, x, y)) return y == WeirRow ? Terrain.Bridge : Terrain.Water;
            if (NamedWater(x, y)) return Terrain.Water;
            if (Ditch.Contains(x, y) || NamedWater(x + 1, y) || NamedWater(x - 1, y) || NamedWater(x, y + 1) || NamedWater(x, y - 1)) return Terrain.Grass;
            foreach (int[] zone in Uplands) if (InZone(zone, x, y, 1)) return Terrain.Upland;
            if (InZone(Wetland, x, y, 2)) return Terrain.Marsh;
            if (!Core.Contains(x, y))
            {
                int lake = Noise(x, y, 36, 3);
                if (lake < 110) return Terrain.Water;
                if (lake < 170) return Terrain.Marsh;
                if (Noise(x, y, 52, 4) > 830) return Terrain.Upland;
            }
            int fromChief = Math.Max(Math.Abs(x - VillageMap.Chief.X), Math.Abs(y - VillageMap.Chief.Y));
            forest = fromChief >= 6 && fromChief <= 12 || Near(new Point(x, y), RiverDistrict.FallenLog, 3) || Noise(x, y, 20, 5) > 380;
            return Terrain.Grass;
        }

        private static bool NamedWater(int x, int y)
        {
            if (InRiver(RedClay, x, y) || InRiver(Jin, x, y) || InRiver(WhiteStone, x, y)) return true;
            foreach (int[] basin in Basins) if (x >= basin[0] && y >= basin[1] && x <= basin[2] && y <= basin[3]) return true;
            return false;
        }

        /// <summary>
        /// Whether the cell lies between the river's banks on its row.
        /// </summary>
        private static bool InRiver(int[][] river, int x, int y)
        {
            int[] first = river[0], last = river[river.Length - 1];
            int west, east;
            if (y < first[0] || y > last[0])
            {
                int[] end = y < first[0] ? first : last;
                if (y < first[0] && river != RedClay) return false;
                int drift = Meander(y) - Meander(end[0]);
                west = end[1] + drift; east = end[2] + drift;
            }
            else
            {
                int i = 0;
                while (river[i + 1][0] < y) i++;
                int[] a = river[i], b = river[i + 1];
                int rows = b[0] - a[0], done = y - a[0];
                west = a[1] + FloorDiv(2 * (b[1] - a[1]) * done + rows, 2 * rows);
                east = a[2] + FloorDiv(2 * (b[2] - a[2]) * done + rows, 2 * rows);
            }
            return x >= west && x <= east;
        }

        /// <summary>
        /// A slow sideways drift of -6..6 cells along y, for rivers beyond their named course.
        /// </summary>
        private static int Meander(int y)
        {
            return Noise(0, y, 40, 6) * 13 / 1024 - 6;
        }

        /// <summary>
        /// Whether the cell lies in the zone's ellipse, whose rim the noise moves by up to a
        /// quarter of the radius.
        /// </summary>
        private static bool InZone(int[] zone, int x, int y, int seed)
        {
            long dx = x - zone[0], dy = y - zone[1], rx = zone[2], ry = zone[3];
            return (dx * dx * ry * ry + dy * dy * rx * rx) * 2048 <= rx * rx * ry * ry * (2048 + Noise(x, y, 6, seed) - 512);
        }

        /// <summary>
        /// Value noise 0..1023: hashed lattice values every scale cells, blended with a smooth
        /// (cubic) weight so the shapes come out round.
        /// </summary>
        private static int Noise(int x, int y, int scale, int seed)
        {
            int gx = FloorDiv(x, scale), gy = FloorDiv(y, scale);
            int fx = Smooth(x - gx * scale, scale), fy = Smooth(y - gy * scale, scale);
            int top = Lattice(gx, gy, seed) * (scale - fx) + Lattice(gx + 1, gy, seed) * fx;
            int bottom = Lattice(gx, gy + 1, seed) * (scale - fx) + Lattice(gx + 1, gy + 1, seed) * fx;
            return (top * (scale - fy) + bottom * fy) / (scale * scale);
        }

        private static int Smooth(int step, int scale) { return step * step * (3 * scale - 2 * step) / (scale * scale); }

        private static int Lattice(int x, int y, int seed) { return Hash(x * 31 + seed * 977, y * 17 - seed * 613) & 1023; }
        private static int FloorDiv(int a, int b) { return a >= 0 ? a / b : -((-a + b - 1) / b); }
        private static bool Near(Point cell, Point site, int reach) { return Math.Abs(cell.X - site.X) <= reach && Math.Abs(cell.Y - site.Y) <= reach; }

        /// <summary>
        /// Works out, once, what the generator and the overlays need from the site tables.
        /// </summary>
        private static void Prepare()
        {
            if (keepClear != null) return;
            HashSet<Point> clear = new HashSet<Point>();
            Action<Point> around = site => { for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) clear.Add(new Point(site.X + dx, site.Y + dy)); };
            // A house's footprint reaches a cell behind its anchor, and its door lies below it.
            foreach (HouseSite house in VillageMap.Houses)
            {
                for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 1; dx++) clear.Add(new Point(house.Cell.X + dx, house.Cell.Y + dy));
                foreach (bool state in new[] { false, true })
                {
                    VillagerPose work = VillageLife.Get(house, 12f, state, state);
                    if (work.Visible) around(Cell(work.Position));
                }
            }
            foreach (Point sign in VillageMap.Signs.Keys) around(sign);
            foreach (VillageSite village in VillageMap.Villages) around(village.Center);
            for (int stop = 0; stop < CoachRoutes.MaxStops; stop++) around(CoachRoutes.Stop((CoachStop)stop));
            foreach (Point site in StoryTrail.Sites) around(site);
            foreach (Point site in CityStory.Sites) around(site);
            foreach (Point site in VillageMap.RelicCaches) around(site);
            foreach (Point site in SouthDistrict.Stops) around(site);
            around(VillageMap.Tower); around(SouthDistrict.WorkOffice); around(SurvivalGame.RestRally);
            // The new game's start, (18.5, 18.5) by Red Clay, and the cells just in front of it on
            // screen stay open, so no tree hides the player at the start.
            around(new Point(18, 18));
            for (int dy = 1; dy <= 2; dy++) for (int dx = 1; dx <= 2; dx++) if (dx + dy >= 3) clear.Add(new Point(18 + dx, 18 + dy));
            foreach (ValueTuple<string, Point, Item, int, int> order in SurvivalGame.WorkOrders) { around(order.Item2); around(new Point(order.Item2.X, order.Item2.Y + 1)); }
            foreach (Point site in ResourceSites.Keys) clear.Add(site);
            // Frontier boards keep two cells free around them: a camp's fixtures stand two rows below.
            foreach (ValueTuple<FrontierSite, Point, string, string> site in FrontierLocations.All)
                for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++) clear.Add(new Point(site.Item2.X + dx, site.Item2.Y + dy));
            Rectangle field = FrontierLocations.Field;
            for (int y = field.Top - 1; y <= field.Bottom; y++) for (int x = field.Left - 1; x <= field.Right; x++) clear.Add(new Point(x, y));
            foreach (Point[] group in new[] { FrontierLocations.Plots, FrontierLocations.Mail, FrontierLocations.Rescue, FrontierLocations.Habitats, RiverDistrict.Boards, RiverDistrict.GuideTrail, RiverDistrict.FishingSpots, ExpansionSites.Tracks })
                foreach (Point site in group) around(site);
            foreach (ValueTuple<ActivityKind, Point, string> site in ActivitySites.All) { around(site.Item2); around(new Point(site.Item2.X, site.Item2.Y + 1)); }
            foreach (Point site in new[] { ActivitySites.RaftLaunch, ActivitySites.RaftLand, RiverDistrict.Cloth, RiverDistrict.LostGuide, RiverDistrict.EscortStart, RiverDistrict.EscortEnd, RiverDistrict.Rest, ExpansionSites.MineGate, ExpansionSites.CityGrate, ExpansionSites.BridgeBoard, ExpansionSites.Sighting, ExpansionSites.Den })
                around(site);
            // The den's guard appears up and to the left of the den.
            PointF den = Middle(ExpansionSites.Den);
            around(Cell(new PointF(den.X - .8f, den.Y - 1.3f)));
            for (int station = 0; station < RailDistrict.Stations.Length; station++)
            {
                Point entrance = SurvivalGame.EntranceCell(station);
                around(RailDistrict.Stations[station]); around(entrance);
                around(station == 3 || station == 5 ? new Point(entrance.X + 1, entrance.Y) : new Point(entrance.X, entrance.Y + 1));
            }
            clear.Add(RiverDistrict.FallenLog);
            Point west = FrontierLocations.Get(FrontierSite.FerryWest).Item2, east = FrontierLocations.Get(FrontierSite.FerryEast).Item2;
            ferryLane = new HashSet<Point>();
            for (int x = west.X + 1; x < east.X; x++) ferryLane.Add(new Point(x, west.Y));
            // City flood: level 1 drowns the weir's spill section west of the walkway to the
            // spillway; level 2 runs the water down the west ditch instead.
            HashSet<Point> spill = new HashSet<Point>(), ditch = new HashSet<Point>();
            for (int x = SpillEnd; InRiver(Jin, x, WeirRow); x--) spill.Add(new Point(x, WeirRow));
            for (int y = Ditch.Top; y < Ditch.Bottom; y++) for (int x = Ditch.Left; x < Ditch.Right; x++) ditch.Add(new Point(x, y));
            clear.UnionWith(ditch);
            floodCells = new[] { spill, ditch };
            minePasses = new[] { MinePass(ExpansionSites.CopperGate, 1), MinePass(ExpansionSites.IronGate, 2) };
            mineChannel = MineChannel();
            keepClear = clear;
        }

        /// <summary>
        /// The pass of a gallery: the floor cells on the shortest way from its gate into it.
        /// </summary>
        private static HashSet<Point> MinePass(Point gate, int gallery)
        {
            HashSet<Point> pass = new HashSet<Point>();
            Dictionary<Point, Point> parent = new Dictionary<Point, Point> { [gate] = gate };
            Queue<Point> queue = new Queue<Point>();
            queue.Enqueue(gate);
            while (queue.Count > 0)
            {
                Point cell = queue.Dequeue();
                if (ExpansionSites.GalleryAt(cell) == gallery)
                {
                    for (Point step = parent[cell]; step != gate; step = parent[step]) pass.Add(step);
                    if (pass.Count == 0) pass.Add(cell);
                    break;
                }
                foreach (Size side in Sides)
                {
                    Point next = cell + side;
                    if (MineFloor(next) && !parent.ContainsKey(next)) { parent.Add(next, cell); queue.Enqueue(next); }
                }
            }
            return pass;
        }

        /// <summary>
        /// The flooded south lane that must be swum from the valve to the winch: the floor cells
        /// outside the galleries and their passes in the rows between the valve's lane and the
        /// winch's corridor.
        /// </summary>
        private static HashSet<Point> MineChannel()
        {
            HashSet<Point> channel = new HashSet<Point>();
            Point valve = ExpansionSites.Valve, winch = ExpansionSites.Winch;
            int toward = Math.Sign(winch.Y - valve.Y), from = valve.Y, to = winch.Y;
            while (MineFloor(new Point(valve.X, from + toward))) from += toward;
            while (MineFloor(new Point(winch.X, to - toward))) to -= toward;
            Rectangle mine = ExpansionSites.Mine;
            Point[] keep = { ExpansionSites.Gallery, valve, winch, ExpansionSites.TunnelExit, ExpansionSites.CopperGate, ExpansionSites.IronGate };
            for (int y = Math.Min(from, to) + 1; y < Math.Max(from, to); y++)
                for (int x = mine.Left; x < mine.Right; x++)
                {
                    Point cell = new Point(x, y);
                    if (MineFloor(cell) && ExpansionSites.GalleryAt(cell) == 0 && !minePasses[0].Contains(cell) && !minePasses[1].Contains(cell) && Array.IndexOf(keep, cell) < 0)
                        channel.Add(cell);
                }
            return channel;
        }

        private static bool MineFloor(Point cell)
        {
            return ExpansionSites.Mine.Contains(cell) && !ExpansionSites.MineWall(cell);
        }
    }

    /// <summary>
    /// The regional road table that VillageMap.RoadSurface falls back on for cells off the traced
    /// paths and village ground: 3 (paved) for rail beds and station plazas, 2 (the red clay
    /// verge, Terrain.Trail) for the cells beside every coach lane, 0 elsewhere. It depends on the
    /// cell alone; localX and localY only say where the cell lies in its area.
    /// </summary>
    internal static class RegionalRoads
    {
        /// <summary>
        /// Built on the first call from the legs of CoachRoutes.All.
        /// </summary>
        private static HashSet<Point> verges;

        internal static byte Surface(Point cell, int localX, int localY)
        {
            if (RailDistrict.TrackClearance(cell)) return 3;
            if (verges == null)
            {
                HashSet<Point> sides = new HashSet<Point>();
                foreach (CoachRoute route in CoachRoutes.All())
                    for (int i = 1; i < route.Turns.Length; i++)
                    {
                        Point a = route.Turns[i - 1], b = route.Turns[i];
                        bool across = a.Y == b.Y;
                        for (int x = Math.Min(a.X, b.X); x <= Math.Max(a.X, b.X); x++)
                            for (int y = Math.Min(a.Y, b.Y); y <= Math.Max(a.Y, b.Y); y++)
                            {
                                sides.Add(across ? new Point(x, y - 1) : new Point(x - 1, y));
                                sides.Add(across ? new Point(x, y + 1) : new Point(x + 1, y));
                            }
                    }
                verges = sides;
            }
            return verges.Contains(cell) ? (byte)2 : (byte)0;
        }
    }
}
