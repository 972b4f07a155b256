/*
 * Holds the region's fixed map data and answers cell queries about it. Static arrays list village
 * centres, houses and signposts. The static constructor then builds three private lookups once:
 * houses by anchor cell, a per-cell list of houses whose footprint reaches that cell, and the set
 * of footpath cells traced from turn-point polylines. HouseAt reads the collision lists,
 * RoadSurface reads the footpath set before falling back to village ground and regional roads, and
 * Location names a cell from district, village distance and terrain. housesByCell must be filled
 * before any Trace call, because tracing uses it to steer corners off houses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelreVio.Standalone
{
    // 村落、房屋、路牌与小路网格；小路按折点逐格描出。
    static class VillageMap
    {
        /// <summary>
        /// Chief is village 0's centre and the start of several traces; EastCamp is village 1's
        /// centre.
        /// </summary>
        internal static readonly Point Chief = new Point(14, 14);
        internal static readonly Point EastCamp = new Point(41, 15);
        internal static readonly Point Tower = new Point(13, -7);
        /// <summary>
        /// Shortcut runs from Tower to EastCamp and is traced as one path in the constructor.
        /// </summary>
        internal static readonly Point[] Shortcut =
        {
            Tower, new Point(10, -7), new Point(10, -5), new Point(12, 0), new Point(16, 2), new Point(20, 9),
            new Point(23, 11), new Point(29, 11), new Point(35, 13), EastCamp
        };
        /// <summary>
        /// Both cache cells are the last turns of the western trail traced in the constructor, so
        /// footpath reaches them.
        /// </summary>
        internal static readonly Point[] RelicCaches = { new Point(-7, 27), new Point(0, 30) };
        /// <summary>
        /// Each Center drives IsVillageGround, a square reaching 5 cells out, and Location, a
        /// squared distance under 32. Earlier entries win where those ranges overlap.
        /// </summary>
        internal static readonly VillageSite[] Villages =
        {
            new VillageSite(0, Chief, "红土村"),
            new VillageSite(1, EastCamp, "河东驿村"),
            new VillageSite(2, new Point(15, -12), "北岔村"),
            new VillageSite(3, new Point(45, -14), "木棉湿地"),
            new VillageSite(4, new Point(74, -12), "剑麻坡"),
            new VillageSite(5, new Point(75, 15), "锦河城"),
            new VillageSite(6, new Point(181, 17), "新和城"),
            new VillageSite(7, new Point(23, 31), "红岔村"),
            new VillageSite(8, new Point(22, -66), "沈平城"),
        };
        /// <summary>
        /// Ids run 0 to 90 in order, so an id equals its array index, which VillageMarket relies
        /// on. Anchor cells must be distinct, because the constructor inserts them with
        /// Dictionary.Add, which throws on a duplicate key.
        /// </summary>
        internal static readonly HouseSite[] Houses =
        {
            Home(0, 11, 13, HouseRole.Chief, "村长居所"),
            Home(1, 16, 11, HouseRole.Carpenter, "工匠屋"),
            Home(2, 10, 17, HouseRole.Supply, "物资仓库"),
            Home(3, 19, 15, HouseRole.Medic, "草药棚"),
            Home(4, 14, 19, HouseRole.Guide, "向导屋"),
            Home(5, 39, 12, HouseRole.Guide, "河东向导屋"),
            Home(6, 44, 15, HouseRole.Supply, "河东驿站仓库"),
            Home(7, 40, 19, HouseRole.Medic, "河东草药棚"),
            Home(8, 12, -15, HouseRole.Supply, "北岔仓库"),
            Home(9, 17, -11, HouseRole.Carpenter, "北岔工匠屋"),
            Home(10, 14, -9, HouseRole.Guide, "北岔向导屋"),
            Home(11, 42, 12, HouseRole.Inn, "河东旅店"),
            Home(12, 9, 12, HouseRole.Kitchen, "红土公用灶房"),
            Home(13, 17, -15, HouseRole.Archive, "北岔记录室"),
            Home(14, -4, 23, HouseRole.Ruin, "西林废弃考察站"),
            Home(15, 48, -10, HouseRole.RestStop, "木棉旧驿站"),
            Home(16, 51, 14, HouseRole.Carpenter, "河东木作棚"),
            Home(17, 68, 7, HouseRole.Textile, "锦河织布厂"),
            Home(18, 84, 10, HouseRole.Cannery, "河鲜罐头厂"),
            Home(19, 65, 1, HouseRole.Depot, "西门货运站"),
            Home(20, 77, 3, HouseRole.Depot, "锦河原料仓库"),
            Home(21, 84, 1, HouseRole.Archive, "工务档案馆"),
            Home(22, 83, 14, HouseRole.Inn, "锦河旅舍"),
            Home(23, 66, 21, HouseRole.RowHouse, "工人街一号宿舍"),
            Home(24, 73, 23, HouseRole.RowHouse, "工人街二号宿舍"),
            Home(25, 83, 23, HouseRole.Kitchen, "工人街食堂"),
            Home(26, 79, 18, HouseRole.Medic, "锦河诊所"),
            Home(27, 86, 19, HouseRole.RowHouse, "河岸公寓"),
            Home(28, 70, 13, HouseRole.Carpenter, "缝机修理铺"),
            Home(29, 87, 6, HouseRole.Depot, "河港装卸仓"),
            Home(30, 65, 12, HouseRole.Depot, "西门检货房"),
            Home(31, 76, 9, HouseRole.Textile, "剑麻纺线作坊"),
            Home(32, 79, 12, HouseRole.Carpenter, "机械维修车间"),
            Home(33, 80, 29, HouseRole.RowHouse, "工人街三号宿舍"),
            Home(34, 87, 27, HouseRole.Supply, "工人街杂货铺"),
            Home(35, 68, 29, HouseRole.RowHouse, "工人街四号宿舍"),
            Home(36, 93, 11, HouseRole.Carpenter, "锦河五金铺"),
            Home(37, 93, 21, HouseRole.Kitchen, "东门食杂铺"),
            Home(38, 82, 38, HouseRole.Supply, "南站布行"),
            Home(39, 70, 38, HouseRole.RowHouse, "南站职工公寓"),
            Home(40, 105, 32, HouseRole.Guide, "铁路巡检小屋"),
            Home(41, 121, 38, HouseRole.RowHouse, "白石道班宿舍"),
            Home(42, 134, 38, HouseRole.Depot, "白石货栈"),
            Home(43, 151, 32, HouseRole.Chief, "长坡道口小屋"),
            Home(44, 175, 21, HouseRole.Supply, "新和百货铺"),
            Home(45, 185, 20, HouseRole.Archive, "新和枪械铺"),
            Home(46, 194, 28, HouseRole.Depot, "新和矿货行"),
            Home(47, 181, 11, HouseRole.Medic, "北坊药食铺"),
            Home(48, 188, 37, HouseRole.Carpenter, "西站渡具铺"),
            Home(49, 174, 30, HouseRole.Inn, "新和车站旅店"),
            Home(50, 193, 20, HouseRole.Kitchen, "新和工人食堂"),
            Home(51, 195, 11, HouseRole.RowHouse, "北坊公寓"),
            Home(52, 183, 30, HouseRole.Cannery, "新和食品车间"),
            Home(53, 197, 37, HouseRole.Depot, "新和东仓"),
            Home(54, 155, 37, HouseRole.Carpenter, "长坡维修棚"),
            Home(55, 16, 31, HouseRole.Chief, "红岔村值守屋"),
            Home(56, 28, 29, HouseRole.RowHouse, "红岔村道班宿舍"),
            Home(57, 15, -62, HouseRole.Depot, "沈平南站货栈"),
            Home(58, 18, -69, HouseRole.Supply, "沈平街口杂货铺"),
            Home(59, 29, -67, HouseRole.Carpenter, "沈平工料行"),
            Home(60, 23, -73, HouseRole.Archive, "沈平驿务厅"),
            Home(61, 31, -60, HouseRole.Inn, "沈平南市旅馆"),
            Home(62, 12, -72, HouseRole.RowHouse, "沈平北市公寓"),
            Home(63, 27, -72, HouseRole.Kitchen, "沈平工人食堂"),
            Home(64, 126, 39, HouseRole.RowHouse, "铁路小屋"),
            Home(65, 73, 49, HouseRole.Supply, "锦河人力市场"),
            Home(66, 69, 44, HouseRole.RowHouse, "南站街公寓"),
            Home(67, 84, 49, HouseRole.Depot, "南线维修所"),
            Home(68, 73, 59, HouseRole.Kitchen, "南坊饭铺"),
            Home(69, 84, 59, HouseRole.Supply, "南坊货棚"),
            Home(70, 93, 61, HouseRole.RowHouse, "南坊一号公寓"),
            Home(71, 68, 69, HouseRole.Carpenter, "南坊木作铺"),
            Home(72, 78, 68, HouseRole.Medic, "南坊诊室"),
            Home(73, 87, 72, HouseRole.Supply, "南市场杂货铺"),
            Home(74, 92, 77, HouseRole.RowHouse, "南坊二号公寓"),
            Home(75, 69, 82, HouseRole.Kitchen, "南河公用厨房"),
            Home(76, 81, 88, HouseRole.Archive, "南河街阅览室"),
            Home(77, 90, 90, HouseRole.RowHouse, "南河工人公寓"),
            Home(78, 73, 97, HouseRole.Inn, "南河旅舍"),
            Home(79, 57, 62, HouseRole.RowHouse, "西坊住宅"),
            Home(80, 57, 76, HouseRole.Supply, "西坊工料铺"),
            Home(81, 63, 86, HouseRole.Carpenter, "西坊修造所"),
            Home(82, 74, 107, HouseRole.RowHouse, "南渠桥头住宅"),
            Home(83, 91, 106, HouseRole.Depot, "南渠货栈"),
            Home(84, 76, 121, HouseRole.Kitchen, "南埠鱼汤铺"),
            Home(85, 81, 128, HouseRole.RowHouse, "南埠工人公寓"),
            Home(86, 66, 124, HouseRole.Inn, "南埠旅舍"),
            Home(87, 94, 52, HouseRole.Supply, "换乘街布行"),
            Home(88, 79, 78, HouseRole.Kitchen, "南坊夜宵铺"),
            Home(89, 64, 96, HouseRole.Medic, "南河药材行"),
            Home(90, 88, 124, HouseRole.Carpenter, "南埠渡具店"),
        };
        /// <summary>
        /// Signposts keyed by exact cell. The index-style initializer means a repeated point would
        /// overwrite the earlier text rather than throw.
        /// </summary>
        internal static readonly Dictionary<Point, string> Signs = new Dictionary<Point, string>
        {
            [new Point(17, 15)] = "循东边小路过桥 · 河东驿村",
            [new Point(15, 7)] = "沿北边小路 · 北岔村",
            [new Point(29, 15)] = "沿小路向东 · 河东驿村",
            [new Point(41, 15)] = "河东驿村 · 河东营地",
            [new Point(15, -12)] = "北岔村 · 东路去木棉湿地",
            [new Point(30, -12)] = "木棉栈桥 · 通往木棉湿地",
            [new Point(49, -13)] = "木棉湿地 · 东行去剑麻坡，南侧是旧驿站",
            [new Point(74, -12)] = "剑麻坡 · 原料运往锦河城织布厂",
            [new Point(58, 15)] = "锦河长桥 · 往东进入锦河城",
            [new Point(66, 15)] = "锦河城西门 · 织造街与市政广场",
            [new Point(77, 15)] = "锦河市政广场 · 北仓栈街 · 南工人街",
            [new Point(73, 11)] = "织造街 · 锦河织布厂",
            [new Point(85, 11)] = "河港街 · 河鲜罐头厂",
            [new Point(76, 24)] = "工人街 · 宿舍、食堂与合作商店",
        };

        /// <summary>
        /// Key is a house's anchor cell only, not its whole footprint.
        /// </summary>
        static readonly Dictionary<Point, HouseSite> housesByCell = new Dictionary<Point, HouseSite>();
        /// <summary>
        /// For each cell a footprint reaches, the houses HouseAt must test, in Houses order.
        /// </summary>
        static readonly Dictionary<Point, List<HouseSite>> houseCollision = new Dictionary<Point, List<HouseSite>>();
        /// <summary>
        /// Cells of every traced path. As a set it ignores overlap, and only the static constructor
        /// fills it.
        /// </summary>
        static readonly HashSet<Point> footpaths = new HashSet<Point>();

        static VillageMap()
        {
            foreach (HouseSite house in Houses)
            {
                housesByCell.Add(house.Cell, house);
                // Only cells from 4 before to 2 after the anchor on each axis are tested, a 7×7
                // window per house. Footprint cells outside that window get no collision entry.
                for (int y = house.Cell.Y - 4; y <= house.Cell.Y + 2; y++)
                    for (int x = house.Cell.X - 4; x <= house.Cell.X + 2; x++)
                    {
                        Point cell = new Point(x, y);
                        // A cell is listed when the footprint touches its middle within a 1.01
                        // margin, so cells near the edge are kept. HouseAt then repeats the test
                        // with the caller's own position and radius.
                        if (!house.Footprint.Touches(World.Middle(cell), 1.01f)) continue;
                        List<HouseSite> list;
                        // A list is created on first use, so a cell reached by neighbouring houses
                        // holds all of them.
                        if (!houseCollision.TryGetValue(cell, out list)) houseCollision.Add(cell, list = new List<HouseSite>());
                        list.Add(house);
                    }
            }

            // Each Trace call joins consecutive turns. Calls that share a point, such as Chief or
            // (18, 18), form one network because they all add to the same set.
            Trace(P(22, 22), P(18, 18), Chief);
            Trace(Chief, P(17, 15), P(17, 16), P(21, 16), P(23, 15), P(30, 15), P(36, 14), EastCamp, P(45, 15));
            Trace(Chief, P(14, 9), P(15, 7), P(17, 4), P(16, 0), P(15, -5), P(15, -12), P(13, -17));
            Trace(Chief, P(12, 14), P(10, 15), P(7, 17), P(4, 21), P(-2, 23));
            Trace(P(18, 18), P(15, 18), P(12, 17), P(8, 17));
            Trace(P(12, 14), P(11, 14), P(11, 11), P(15, 10), P(17, 11));
            Trace(P(17, 15), P(18, 14), P(20, 11), P(17, 7));
            Trace(P(36, 14), P(39, 13), P(42, 12), P(45, 13));
            Trace(EastCamp, P(41, 17), P(40, 18), P(37, 20));
            Trace(P(15, -12), P(13, -14), P(10, -15));
            Trace(P(15, -12), P(17, -12), P(20, -10));
            Trace(P(11, 14), P(9, 14), P(9, 13));
            Trace(P(42, 12), P(43, 13), P(43, 15));
            Trace(P(15, -12), P(16, -13), P(17, -14));
            Trace(P(15, -8), P(13, -8), Tower);
            Trace(Shortcut);
            Trace(P(-2, 23), P(-4, 24), P(-7, 27), P(-2, 29), P(0, 30));
            // The long trail runs east from village 2's centre (15, -12) past the signed points
            // (49, -13) and (74, -12) to (83, -12).
            Trace(P(15, -12), P(22, -12), P(33, -12), P(40, -12), P(43, -13), P(49, -13), P(55, -13), P(61, -13), P(66, -12), P(74, -12), P(83, -12));
            Trace(P(49, -13), P(45, -13), P(45, -9), P(48, -9), P(47, -7), P(46, 1), P(45, 12));
            Trace(P(43, -13), P(47, -15), P(49, -16), P(51, -15));
            // Two parallel traces at rows 15 and 16 make the road from x 45 to 87 two cells wide.
            Trace(P(45, 15), P(54, 15), P(60, 15), P(65, 15), P(87, 15));
            Trace(P(45, 16), P(54, 16), P(60, 16), P(65, 16), P(87, 16));
            // Straight segments lay the city street grid. Most later short traces join the cell
            // just below a house anchor to a street, for example house 19 at (65, 1) through (65,
            // 2) to (66, 2).
            Trace(P(74, -12), P(74, -8), P(73, -3), P(73, 15));
            Trace(P(66, 2), P(66, 16));
            Trace(P(85, 2), P(85, 30));
            Trace(P(66, 5), P(85, 5));
            Trace(P(66, 11), P(86, 11));
            Trace(P(70, 14), P(70, 30));
            Trace(P(76, 16), P(76, 30));
            Trace(P(83, 16), P(83, 21), P(85, 21));
            Trace(P(66, 22), P(70, 22));
            Trace(P(68, 24), P(85, 24));
            Trace(P(68, 30), P(85, 30));
            Trace(P(65, 2), P(66, 2));
            Trace(P(77, 4), P(77, 5));
            Trace(P(84, 2), P(85, 2));
            Trace(P(66, 8), P(68, 8));
            Trace(P(76, 10), P(76, 11));
            Trace(P(79, 13), P(79, 15));
            Trace(P(76, 19), P(79, 19));
            Trace(P(85, 7), P(87, 7));
            Trace(P(83, 20), P(86, 20));
            Trace(P(65, 13), P(66, 13));
            Trace(P(85, 28), P(87, 28));

            // 外城房屋门前铺一块 2×2 的小路。
            foreach (HouseSite house in Houses)
                if (house.Id >= 36)
                    for (int dy = 0; dy <= 1; dy++)
                        for (int dx = 0; dx <= 1; dx++)
                            footpaths.Add(P(house.Cell.X + dx, house.Cell.Y + dy));

            // From here the traces use points held by other static classes, so reading them runs
            // those classes' type initialisers during this constructor.
            Trace(CoachRoutes.VillageCrossing.Turns);
            Trace(P(76, 18), P(76, 47), SouthDistrict.WorkOffice);
            Trace(P(91, 38), P(91, 46), P(82, 46), P(82, 96));
            Trace(P(70, 96), P(82, 96), P(94, 96));
            Trace(P(119, 35), ActivitySites.RaftLaunch);
            Trace(P(123, 83), ActivitySites.RaftLand, P(123, 88));
            // The path ends at the point of the second ActivitySites.All entry, so reordering that
            // array moves where it ends.
            Trace(P(126, 40), P(129, 40), ActivitySites.All[1].Cell);
            // Each activity site gets a two-cell stub made of its point and the cell below it.
            foreach (var site in ActivitySites.All)
                Trace(site.Cell, new Point(site.Cell.X, site.Cell.Y + 1));
            // Each work order gets the same two-cell stub at its point.
            foreach (ValueTuple<string, Point, Item, int, int> order in SurvivalGame.WorkOrders)
                Trace(order.Item2, new Point(order.Item2.X, order.Item2.Y + 1));
            Trace(P(91, 35), P(177, 35));
            Trace(P(88, 16), P(196, 16));
            Trace(P(105, 33), P(105, 35), P(105, 16));
            Trace(P(121, 39), P(122, 35), P(132, 35), P(134, 39));
            Trace(P(151, 33), P(151, 35), P(155, 35), P(155, 38));
            Trace(P(132, 16), P(132, 35));
            Trace(P(177, 35), P(177, 26), P(181, 26));
            // Calls that share end points, such as Camp and Refuge, join the story points into
            // connected trail sections.
            Trace(P(11, 17), StoryTrail.Wreck, StoryTrail.FirstPrint, StoryTrail.Camp);
            Trace(StoryTrail.Camp, P(-30, 16), StoryTrail.Ridge, P(-15, -17), StoryTrail.Shelter, P(4, -18), P(13, -18), StoryTrail.Refuge);
            Trace(StoryTrail.Refuge, P(15, -22), StoryTrail.RiverWest);
            Trace(P(23, -29), P(28, -29), StoryTrail.RiverEast, P(35, -23), StoryTrail.Relay);
            Trace(StoryTrail.Relay, P(45, -26), StoryTrail.Rear, StoryTrail.Cache, StoryTrail.Lookout, P(68, -17), StoryTrail.Staging);
            Trace(CityStory.WestGate, P(54, 15), P(65, 15));
            Trace(CityStory.Spillway, CityStory.EastGate, P(63, 14), CityStory.Refuge);
            Trace(CityStory.NightDock, P(89, 5));
            Trace(CityStory.Picketers, P(82, 13));
            Trace(P(58, -13), P(60, -15), ExpansionSites.MineGate);
            Trace(P(85, 9), ExpansionSites.CityGrate);
            Trace(ExpansionSites.Sighting, ExpansionSites.Tracks[0], ExpansionSites.Tracks[1]);
            // Coach route turns are traced last. Any overlap with earlier paths adds nothing,
            // since footpaths is a set.
            foreach (CoachRoute route in CoachRoutes.All()) Trace(route.Turns);
        }

        /// <summary>
        /// Matches only a house's exact anchor cell, unlike HouseAt, which tests footprints.
        /// </summary>
        internal static bool TryHouse(Point cell, out HouseSite site)
        {
            return housesByCell.TryGetValue(cell, out site);
        }

        /// <summary>
        /// Returns the first house, in Houses order, in the position's cell list whose footprint
        /// touches the position within radius. It returns null when the cell has no list or no
        /// footprint touches. Only the list for the position's own cell is consulted.
        /// </summary>
        internal static HouseSite HouseAt(PointF position, float radius = 0f)
        {
            List<HouseSite> list;
            if (houseCollision.TryGetValue(World.Cell(position), out list))
                foreach (HouseSite house in list)
                    if (house.Footprint.Touches(position, radius)) return house;
            return null;
        }

        /// <summary>
        /// Footpaths are checked first, so a path inside a village returns 1. Other village or city
        /// ground returns 0. Only the remaining cells use localX and localY through RegionalRoads.
        /// </summary>
        internal static byte RoadSurface(Point cell, int localX, int localY)
        {
            if (footpaths.Contains(cell)) return 1;
            if (IsVillageGround(cell)) return 0;
            return RegionalRoads.Surface(cell, localX, localY);
        }

        /// <summary>
        /// City districts count first. Otherwise a cell counts if it lies in the 11×11 square
        /// around any village centre; for Chief (14, 14) that is cells 9 to 19 on both axes.
        /// </summary>
        internal static bool IsVillageGround(Point cell)
        {
            if (RiverDistrict.City.Contains(cell) || RailDistrict.City(cell)) return true;
            foreach (VillageSite village in Villages)
                if (Math.Abs(village.Center.X - cell.X) <= 5 && Math.Abs(village.Center.Y - cell.Y) <= 5) return true;
            return false;
        }

        /// <summary>
        /// District names win first, then any village within squared distance under 32. For Chief
        /// (14, 14), cell (18, 17) gives 16 + 9 = 25 and takes the village name, while (19, 18)
        /// gives 41 and falls through.
        /// </summary>
        internal static string Location(Point cell, Terrain ground)
        {
            string place = RiverDistrict.PlaceName(cell, ground);
            if (place != null) return place;
            foreach (VillageSite village in Villages)
            {
                int dx = village.Center.X - cell.X, dy = village.Center.Y - cell.Y;
                if (dx * dx + dy * dy < 32) return village.Name;
            }
            // Bridge, ford and trail terrain have fixed names, and any other terrain except
            // Footpath gets one catch-all name. Only footpath cells reach the region tests below.
            if (ground == Terrain.Bridge) return "河上木桥";
            if (ground == Terrain.Ford) return "雨季浅滩";
            if (ground == Terrain.Trail) return "红土大道";
            if (ground != Terrain.Footpath) return "丛林";
            // The rectangles are tested in order and the first match wins: (10, 5) meets this test
            // and (20, 12) the next. A footpath west of x 12 that no earlier test caught gets the
            // last name.
            if (cell.Y < 9 && cell.X >= 8 && cell.X < 24) return "北岔小路";
            if (cell.X >= 17 && cell.Y >= 10 && cell.Y <= 22) return "河东驿道";
            if (cell.X >= 12) return "林间小路";
            return "西林小路";
        }

        /// <summary>
        /// The id is passed through as given and is not checked against the house's array position.
        /// </summary>
        static HouseSite Home(int id, int x, int y, HouseRole role, string name) { return new HouseSite(id, P(x, y), role, name); }
        static Point P(int x, int y) { return new Point(x, y); }

        // 折点之间逐格插值；斜走时补一个拐角格，拐角落在房屋上就换另一侧。
        static void Trace(params Point[] turns)
        {
            // A call with fewer than two turns adds nothing.
            for (int i = 1; i < turns.Length; i++)
            {
                Point from = turns[i - 1], to = turns[i];
                int dx = to.X - from.X, dy = to.Y - from.Y;
                // Steps is the larger axis distance, so each step moves at most one cell per axis.
                // From (0, 0) to (3, 1) that gives 3 steps, with t at 1/3, 2/3 and 1.
                int steps = Math.Max(Math.Abs(dx), Math.Abs(dy));
                Point previous = from;
                // The loop adds cells from step 1 on, so the start of each segment is added here.
                // When two turns are equal, steps is 0 and only this cell is added.
                footpaths.Add(from);
                for (int step = 1; step <= steps; step++)
                {
                    double t = (double)step / steps;
                    // Math.Round rounds halves to even by default, so 0.5 becomes 0 and 1.5
                    // becomes 2. In the example above this yields (1, 0), (2, 1) and (3, 1).
                    Point next = P(from.X + (int)Math.Round(dx * t), from.Y + (int)Math.Round(dy * t));
                    // A diagonal move, such as (1, 0) to (2, 1), would leave two cells touching
                    // only at a corner, so one corner cell is added to keep the path
                    // edge-connected.
                    if (previous.X != next.X && previous.Y != next.Y)
                    {
                        Point corner = P(next.X, previous.Y);
                        // The first choice is the next column at the previous row, (2, 0) in the
                        // example. If that cell is a house anchor, the previous column at the next
                        // row, (1, 1), is used instead. Only anchor cells count here, not whole
                        // footprints.
                        footpaths.Add(housesByCell.ContainsKey(corner) ? P(previous.X, next.Y) : corner);
                    }
                    footpaths.Add(next);
                    previous = next;
                }
            }
        }
    }
}
