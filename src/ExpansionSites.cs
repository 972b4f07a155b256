/*
 * Holds the fixed places of the expansion stories: the abandoned mine with its portals, lanes and
 * galleries, the old North Fork ferry bridge, and the den hunt north of 北岔村. The mine is a
 * walled rectangle far east of all surface data, so a cell inside Mine is underground. Its floor
 * is a few rectangles: the main lane from the gallery entrance to the lift, a flooded shaft and
 * a dry corridor that reach the winch only by swimming, and two side galleries behind their
 * passes; every other mine cell is wall. Every field is a literal, because VillageMap's static
 * constructor reads the portals and the tracks.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    internal static class ExpansionSites
    {
        /// <summary>
        /// The whole underground area, x 292..323 and y -268..-245; its outer ring is always wall.
        /// </summary>
        internal static readonly Rectangle Mine = new Rectangle(292, -268, 32, 24);
        /// <summary>
        /// The old mine mouth west of 剑麻坡 on the surface; it leads to Gallery.
        /// </summary>
        internal static readonly Point MineGate = new Point(62, -16);
        /// <summary>
        /// The top of the lift in 锦河城, just off the x 85 street; it leads to TunnelExit once the
        /// winch is fixed.
        /// </summary>
        internal static readonly Point CityGrate = new Point(83, 7);
        /// <summary>
        /// The west end of the main lane, where the mine gate puts the player.
        /// </summary>
        internal static readonly Point Gallery = new Point(294, -257);
        internal static readonly Point Valve = new Point(302, -258);
        /// <summary>
        /// At the east end of the dry corridor, which only the flooded shaft reaches.
        /// </summary>
        internal static readonly Point Winch = new Point(313, -250);
        /// <summary>
        /// The lift at the east end of the main lane, just past the end of the cart rails and out
        /// of the iron gate's reach, whose prompt would come first.
        /// </summary>
        internal static readonly Point TunnelExit = new Point(319, -257);
        /// <summary>
        /// Lane cells in front of the closed passes to the copper and the iron gallery.
        /// </summary>
        internal static readonly Point CopperGate = new Point(310, -258);
        internal static readonly Point IronGate = new Point(321, -256);
        /// <summary>
        /// The bridgehead east of 北岔村, a land cell just west of the deck.
        /// </summary>
        internal static readonly Point BridgeBoard = new Point(21, -5);
        /// <summary>
        /// The North Fork ranger, where the hunt starts and the den is reported.
        /// </summary>
        internal static readonly Point Sighting = new Point(18, -17);
        /// <summary>
        /// Exactly three beast marks, read in order, leading north toward the den on the north
        /// slope.
        /// </summary>
        internal static readonly Point[] Tracks = { new Point(19, -21), new Point(18, -25), new Point(20, -30) };
        internal static readonly Point Den = new Point(18, -34);

        /// <summary>
        /// The copper gallery (x 308..314, y -266..-261) north of the lane and the iron gallery
        /// (x 317..322, y -253..-247) south of it.
        /// </summary>
        static readonly Rectangle CopperGallery = Rectangle.FromLTRB(308, -266, 315, -260);
        static readonly Rectangle IronGallery = Rectangle.FromLTRB(317, -253, 323, -246);
        /// <summary>
        /// Floor rectangles: the main lane (x 294..321, y -258..-256), the flooded shaft (x 304..306,
        /// y -255..-251), the dry corridor (x 304..314, y -250..-249), the two galleries and the
        /// one-cell passes at x 310 (y -260..-259) and x 321 (y -255..-254) that join them to the lane.
        /// </summary>
        static readonly Rectangle[] Floor =
        {
            Rectangle.FromLTRB(294, -258, 322, -255), Rectangle.FromLTRB(304, -255, 307, -250), Rectangle.FromLTRB(304, -250, 315, -248),
            CopperGallery, IronGallery, new Rectangle(310, -260, 1, 2), new Rectangle(321, -255, 1, 2)
        };

        /// <summary>
        /// True for a mine cell that is not floor; cells outside Mine are never wall.
        /// </summary>
        internal static bool MineWall(Point cell)
        {
            if (!Mine.Contains(cell)) return false;
            foreach (Rectangle floor in Floor)
                if (floor.Contains(cell)) return false;
            return true;
        }

        /// <summary>
        /// 1 inside the copper gallery, 2 inside the iron gallery, 0 anywhere else.
        /// </summary>
        internal static int GalleryAt(Point cell)
        {
            return CopperGallery.Contains(cell) ? 1 : IronGallery.Contains(cell) ? 2 : 0;
        }

        /// <summary>
        /// The deck of the old North Fork ferry bridge on row -4, the row of
        /// CoachRoutes.VillageCrossing, across the river between x 22 and 28.
        /// </summary>
        internal static bool Bridge(Point cell)
        {
            return cell.Y == -4 && cell.X >= 22 && cell.X <= 28;
        }
    }
}
