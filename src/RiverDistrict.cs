/*
 * Holds the fixed places of the river district between 红土村, 河东驿村, 北岔村, 木棉湿地 and
 * 锦河城: the inner city rectangle, the three village job boards, the cells of the road jobs (the
 * fallen log, the guide search and the carpenter escort), the rest stop and the fishing spots.
 * CanBuild is the district veto on placement, and PlaceName gives the district names that
 * VillageMap.Location shows before village and terrain names. Every field is a literal, because
 * VillageMap's static constructor and SurvivalGame's field initialisers read this class.
 */
using System;
using System.Drawing;

namespace SelreVio.Standalone
{
    internal static class RiverDistrict
    {
        /// <summary>
        /// 锦河城's inner city, x 65..87 and y -3..31. Right is 88, so the houses on column 87
        /// (29 and 34) are the ones VillageLife mirrors; houses 17 to 35, the streets and the stops
        /// (73,15) and (76,18) lie inside. It counts as village ground and spawns no beasts.
        /// </summary>
        internal static readonly Rectangle City = Rectangle.FromLTRB(65, -3, 88, 32);
        /// <summary>
        /// Board i offers road job i: 0 in 红土村 beside the story notice, 1 in 北岔村 (the only
        /// board that also offers the guide rescue), 2 in 河东驿村 where the escort is paid.
        /// </summary>
        internal static readonly Point[] Boards = { new Point(16, 16), new Point(19, -11), new Point(37, 17) };
        /// <summary>
        /// On the western footpath south-west of 红土村; World blocks the cell until RoadCleared.
        /// </summary>
        internal static readonly Point FallenLog = new Point(5, 19);
        /// <summary>
        /// Exactly two footprint clues, GuideClues bits 1 and 2: prints on the wetland path going
        /// north-east, then prints leading to the rise north-east of 木棉湿地.
        /// </summary>
        internal static readonly Point[] GuideTrail = { new Point(48, -16), new Point(55, -20) };
        /// <summary>
        /// The guide's orange rag on a wetland tree, GuideClues bit 8.
        /// </summary>
        internal static readonly Point Cloth = new Point(53, -15);
        /// <summary>
        /// Where the lost guide waits on the rise; he is then led to SurvivalGame.RestRally.
        /// </summary>
        internal static readonly Point LostGuide = new Point(57, -25);
        /// <summary>
        /// The carpenter waits here east of the village and follows the player along the freight
        /// road to EscortEnd, the junction below the door of 河东木作棚 (house 16).
        /// </summary>
        internal static readonly Point EscortStart = new Point(44, 17);
        internal static readonly Point EscortEnd = new Point(51, 16);
        /// <summary>
        /// Anchor cell of house 15, 木棉旧驿站 (SurvivalGame.RestHouseId).
        /// </summary>
        internal static readonly Point Rest = new Point(48, -10);
        /// <summary>
        /// Dry bank cells beside the river. Spot 0 is on the west bank at the shallows of the
        /// rainy-season ford and cannot be used in a downpour; spot 1 is on the east bank just
        /// south of the wooden bridge between 红土村 and 河东驿村.
        /// </summary>
        internal static readonly Point[] FishingSpots = { new Point(24, 22), new Point(29, 17) };

        /// <summary>
        /// The district veto on placement: true on ordinary ground, including village ground
        /// outside the city, and false inside City, inside the south district and on every fixed
        /// point of this class.
        /// </summary>
        internal static bool CanBuild(Point cell)
        {
            if (City.Contains(cell) || SouthDistrict.Contains(cell)) return false;
            if (cell == FallenLog || cell == Cloth || cell == LostGuide || cell == EscortStart || cell == EscortEnd || cell == Rest) return false;
            return Array.IndexOf(Boards, cell) < 0 && Array.IndexOf(GuideTrail, cell) < 0 && Array.IndexOf(FishingSpots, cell) < 0;
        }

        /// <summary>
        /// South district cells take SouthDistrict.Place. City cells are named after the street
        /// signs: 西门 on the west edge, 北仓栈街 in the north, 织造街 and 河港街 west and east of
        /// x 80 up to row 12, 市政广场 down to row 18, and 工人街 south of it. A bridge cell on the
        /// road rows west of the city gate is the long bridge (the weir on row 13 is not). Any other cell returns null, so the village and
        /// terrain names apply.
        /// </summary>
        internal static string PlaceName(Point cell, Terrain ground)
        {
            if (SouthDistrict.Contains(cell)) return SouthDistrict.Place(cell);
            if (City.Contains(cell))
            {
                string street = cell.X <= 67 ? "西门" : cell.Y <= 4 ? "北仓栈街" : cell.Y <= 12 ? (cell.X < 80 ? "织造街" : "河港街") : cell.Y <= 18 ? "市政广场" : "工人街";
                return "锦河城 · " + street;
            }
            if (ground == Terrain.Bridge && cell.X >= 50 && cell.X < City.Left && cell.Y >= 14 && cell.Y <= 17) return "锦河长桥";
            return null;
        }
    }
}
