/*
 * Fixed tables of the south metro line, all in the local room plane of one station: an 18 × 10
 * floor (X 0.45–17.55, Y 0.65–9.58) that every station shares. MetroLayout places the B1 hall
 * (entrance stairs, ticket window, fare gates, stairs down) and the B2 platform, and answers which
 * way trains run from a stop. MetroCitySites holds the info desk, the old-line door and the fixtures
 * of the flooded old line, plus the night jobs. MetroCommerce holds the kiosks, the two venue rooms
 * with their tables and hosts, and the casino stakes, songs and rumours. Every point the walker is
 * put on lies on floor that SurvivalGame.MetroWalkable accepts in its area, and points tested in
 * the same area lie at least two reaches apart, so one press never matches two of them.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    /// <summary>
    /// The B1 hall and B2 platform of every station. Direction -1 is the north line toward the
    /// first stop, +1 the south line toward the last.
    /// </summary>
    internal static class MetroLayout
    {
        /// <summary>
        /// Reach of an action point: the walker acts on a point within this distance.
        /// </summary>
        const float Reach = 1f;
        /// <summary>
        /// Entrance: the surface stairs at the bottom of the unpaid hall. Counter: below the free
        /// ticket window on the left. The gates stand on the fare line Y 5.35, entry on the left and
        /// exit on the right.
        /// </summary>
        internal static readonly PointF Entrance = new PointF(9f, 9f), Counter = new PointF(3.8f, 7.9f),
            EntryGate = new PointF(7.6f, 5.35f), ExitGate = new PointF(10.4f, 5.35f);

        /// <summary>
        /// Stairs at the top of the paid hall, the north line's on the left and the south line's on
        /// the right.
        /// </summary>
        internal static PointF HallStairs(int direction) { return new PointF(direction < 0 ? 2.45f : 15.55f, 2f); }
        /// <summary>
        /// Foot of those stairs on the platform, beside the end barriers: north half for -1, south
        /// half for +1.
        /// </summary>
        internal static PointF PlatformStairs(int direction) { return direction < 0 ? new PointF(2.45f, 3.95f) : new PointF(15.55f, 6.05f); }
        /// <summary>
        /// The door of a stopped train, at X 9 on the platform edge of that direction's track.
        /// </summary>
        internal static PointF BoardPoint(int direction) { return new PointF(9f, direction < 0 ? 2.75f : 7.25f); }

        /// <summary>
        /// Trains run on toward -1 from every stop but the first and toward +1 from every stop but
        /// the last; the end stops are termini.
        /// </summary>
        internal static bool HasService(int station, int direction)
        {
            if (direction < 0) return station > 0;
            return direction > 0 && station < SouthDistrict.Stops.Length - 1;
        }

        /// <summary>
        /// Name of the end stop in that direction without its final "站": the north end for -1,
        /// the south end otherwise.
        /// </summary>
        internal static string Terminus(int direction)
        {
            string name = SouthDistrict.Names[direction < 0 ? 0 : SouthDistrict.Names.Length - 1];
            return name[name.Length - 1] == '站' ? name.Substring(0, name.Length - 1) : name;
        }

        /// <summary>
        /// True when the walker stands within reach of the target.
        /// </summary>
        internal static bool Close(PointF walker, PointF target) { return SurvivalGame.DistanceSquared(walker, target) <= Reach * Reach; }
    }

    /// <summary>
    /// Hall fixtures that belong to the city story, the old line's room and the night jobs.
    /// </summary>
    internal static class MetroCitySites
    {
        /// <summary>
        /// Info is the hall service desk. OldDoor, the old-line door, sits at the right of the
        /// unpaid hall. In the old line the pump room is on the west and the archive on the east,
        /// both on the north walkway that stays dry; the west exit climbs to 南坊市场 and the east
        /// exit to 南渠桥, both outside the flooded band. CasinoHost is the owner in the middle of
        /// the casino.
        /// </summary>
        internal static readonly PointF Info = new PointF(9f, 6.95f), OldDoor = new PointF(16.4f, 8.7f),
            Pump = new PointF(4f, 2f), Archive = new PointF(14f, 2f),
            WestExit = new PointF(1.7f, 8.4f), EastExit = new PointF(16.3f, 8.4f),
            CasinoHost = new PointF(9f, 3.75f);

        /// <summary>
        /// The three night jobs of the regulars board: the musician's lost score, the dice table
        /// dispute and the night-snack shop's last order.
        /// </summary>
        internal static readonly string[] NightJobs = { "乐师的琴谱", "骰桌风波", "夜宵铺最后一单" };

        /// <summary>
        /// Only 南坊市场 (2) and 南渠桥 (4) have a door to the old line that links them.
        /// </summary>
        internal static bool HasOldDoor(int station) { return station == 2 || station == 4; }
    }

    /// <summary>
    /// Kiosks, the casino at 南坊市场 and the music house at 南渠桥, and their games.
    /// </summary>
    internal static class MetroCommerce
    {
        /// <summary>
        /// Passage is the side corridor on the right of the unpaid hall, VenueExit the stairs back
        /// to it at the bottom of either venue. The card and dice tables stand left and right in
        /// the casino; in the music house the stage is at the top, the musician sits at the tea
        /// table on the right (Guests) and rooms are booked at the desk on the left (Host). Kiosk
        /// is the counter below the kiosk panel of every hall.
        /// </summary>
        internal static readonly PointF Passage = new PointF(16.4f, 6.3f), VenueExit = new PointF(9f, 8.9f),
            CardTable = new PointF(4.2f, 5.95f), DiceTable = new PointF(13.8f, 5.95f),
            Stage = new PointF(9f, 4.25f), Guests = new PointF(14.3f, 6.85f), Host = new PointF(3.85f, 7.15f),
            Kiosk = new PointF(12.65f, 7.9f);

        /// <summary>
        /// One kiosk per stop, in stop order, each with at most four priced goods.
        /// </summary>
        internal static readonly (string Name, Item[] Goods, string Hint)[] Kiosks = {
            ("广场便利亭", new[] { Item.Ration, Item.Tea, Item.Lantern }, "便利亭 · 买卖"),
            ("换乘杂货亭", new[] { Item.Ration, Item.Rope, Item.RainCape }, "杂货亭 · 买卖"),
            ("市场干货亭", new[] { Item.Berry, Item.Fish, Item.SisalFiber }, "干货亭 · 买卖"),
            ("公园茶水亭", new[] { Item.Tea, Item.Herb, Item.Berry }, "茶水亭 · 买卖"),
            ("渠桥工具亭", new[] { Item.Rope, Item.Wood, Item.Lantern }, "工具亭 · 买卖"),
            ("南埠鲜货亭", new[] { Item.Fish, Item.GrilledFish, Item.Soup }, "鲜货亭 · 买卖")
        };

        /// <summary>
        /// Casino stakes in cents, one per dice column.
        /// </summary>
        internal static readonly int[] Stakes = { 50, 100, 200 };

        /// <summary>
        /// The musician's three tunes; notes are the key indexes 0 to 2 (宫, 角, 徵).
        /// </summary>
        internal static readonly (string Name, string Title, int[] Notes)[] Songs = {
            ("《渔灯谣》", "渔灯谣", new[] { 0, 1, 2, 1, 0 }),
            ("《过渠调》", "过渠调", new[] { 0, 0, 2, 1, 2, 0 }),
            ("《夜航曲》", "夜航曲", new[] { 2, 1, 0, 1, 2, 2, 1, 0 })
        };

        /// <summary>
        /// What the guests at the tea table tell; Target is the world cell marked on the map.
        /// </summary>
        internal static readonly (string Title, string Body, string Name, string Story, Point Target)[] Rumors = {
            ("旧线捷径", "南坊站厅右侧的检修门通往停用旧线", "南坊市场站 · 旧线检修门",
                "茶客说：南坊市场站和南渠桥站之间有一段停用的旧线，修好泵房的排水，就能在地下步行往返。", SouthDistrict.Stops[2]),
            ("新和枪械铺", "新和城有老式左轮出售", "新和枪械铺",
                "茶客提起：新和城的枪械铺卖老式左轮，走夜路的货郎都备一把，对付变异野兽。", VillageMap.Houses[45].Cell),
            ("南站电车", "锦河南站的慢速电车通往红岔与新和", RailDistrict.StationNames[0],
                "茶客说：锦河南站有慢速电车，西去红岔、沈平，东到白石、长坡和新和，还能托运货物。", SurvivalGame.EntranceCell(0))
        };

        /// <summary>
        /// The casino is under 南坊市场 (2) and the music house under 南渠桥 (4); other stops
        /// have none.
        /// </summary>
        internal static MetroVenue VenueAt(int station)
        {
            return station == 2 ? MetroVenue.Casino : station == 4 ? MetroVenue.MusicHall : MetroVenue.None;
        }

        /// <summary>
        /// Sign and location name of a venue room; the plain station gets the hall's name.
        /// </summary>
        internal static string VenueName(MetroVenue venue)
        {
            switch (venue)
            {
                case MetroVenue.Casino: return "南坊地下赌场";
                case MetroVenue.MusicHall: return "青音楼";
                case MetroVenue.OldLine: return "停用的旧地铁线";
                default: return "地铁站厅";
            }
        }
    }
}
