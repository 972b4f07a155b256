/*
 * Holds the fixed places of the frontier facilities. All lists one desk for each of the
 * seventeen desk kinds in enum order, with its cell, title and a short line saying where it is;
 * the facility index, the boards, the map dots and the desk loop read it, and Get finds one kind.
 * The ferry desks are the two landings and the mine-cart desk is the mine yard where the rails
 * start, so the vehicles run from them. The other tables are the farm plots and their field, the
 * three mail addresses, the three rescue clues and the four wildlife habitats. Every field is a
 * literal, because SurvivalGame's field initialisers read the plots.
 */
using System;
using System.Drawing;

namespace SelreVio.Standalone
{
    internal static class FrontierLocations
    {
        /// <summary>
        /// One desk per kind, Camp..Clinic in enum order, six per index page. The MineCart desk
        /// lies inside ExpansionSites.Mine at the west end of the rails on row -257 (the cart runs
        /// east from it to x 318), the ferry desks are the two landings of the ferry lane on row 10
        /// (6 cells of water between them), and the camp anchors keep the three cells two rows
        /// below them free for fixtures.
        /// </summary>
        internal static readonly (FrontierSite kind, Point cell, string title, string where)[] All =
        {
            (FrontierSite.Camp, new Point(10, 26), "聚落营地", "红土村南面的林间空地"),
            (FrontierSite.RiversideCamp, new Point(21, 0), "河畔营地", "北岔小路东侧的红土河岸"),
            (FrontierSite.Workshop, new Point(68, 18), "锦河合作工坊", "锦河城西门内"),
            (FrontierSite.Smelter, new Point(80, 7), "地面冶炼台", "锦河城河港升降台旁"),
            (FrontierSite.Farm, new Point(30, 8), "河东农田", "红土河东岸 · 渡口北侧"),
            (FrontierSite.FerryWest, new Point(22, 10), "西岸木渡口", "红土河西岸"),
            (FrontierSite.FerryEast, new Point(28, 10), "东岸木渡口", "红土河东岸"),
            (FrontierSite.Post, new Point(36, 11), "河东邮站", "河东驿村西北"),
            (FrontierSite.Rescue, new Point(47, 19), "河东救援哨", "河东驿村东南"),
            (FrontierSite.Nature, new Point(19, 23), "自然观察站", "红土村东南的河岸"),
            (FrontierSite.Toolsmith, new Point(71, 8), "锦河工具台", "锦河城织造街"),
            (FrontierSite.Store, new Point(79, 71), "南坊店铺", "锦河城南坊市场"),
            (FrontierSite.Neighbors, new Point(13, 16), "红土街坊", "红土村中心"),
            (FrontierSite.Power, new Point(80, -1), "锦河电站", "锦河城北仓栈街"),
            (FrontierSite.Freight, new Point(23, 30), "红岔货运", "红岔村铁路货场"),
            (FrontierSite.MineCart, new Point(312, -257), "矿车装卸台", "废弃矿区主巷"),
            (FrontierSite.Clinic, new Point(81, 20), "锦河诊所急救台", "锦河城工人街口")
        };

        /// <summary>
        /// The entry of All for this kind; a kind without a desk throws.
        /// </summary>
        internal static (FrontierSite Kind, Point At, string Name, string Where) Get(FrontierSite site)
        {
            foreach (var entry in All)
                if (entry.kind == site) return entry;
            throw new ArgumentOutOfRangeException(nameof(site));
        }

        /// <summary>
        /// The farm's plot row on the east bank, from the water's edge eastward; even plots grow
        /// berries and odd ones vines. Field is that row alone, so the cells beside it can be dug
        /// into ditches that bring the river to the farther plots.
        /// </summary>
        internal static readonly Point[] Plots = { new Point(28, 6), new Point(29, 6), new Point(30, 6), new Point(31, 6) };
        internal static readonly Rectangle Field = new Rectangle(28, 6, 4, 1);

        /// <summary>
        /// Index of the plot at this cell, or -1.
        /// </summary>
        internal static int PlotAt(Point cell)
        {
            return Array.IndexOf(Plots, cell);
        }

        /// <summary>
        /// The door cells of the three mail addresses, paired with letter bit i+1 and neighbour i:
        /// house 2 in 红土村, house 10 in 北岔村 and house 16 in 河东驿村.
        /// </summary>
        internal static readonly Point[] Mail = { new Point(10, 18), new Point(14, -8), new Point(51, 15) };
        internal static readonly string[] MailNames = { "红土杂货铺", "北岔向导屋", "河东木作棚" };

        /// <summary>
        /// Clues for rescue stages 1 to 3: on the East Bank path, mud prints leading east, and the
        /// surveyor's spot further east.
        /// </summary>
        internal static readonly Point[] Rescue = { new Point(37, 20), new Point(43, 22), new Point(49, 23) };

        /// <summary>
        /// Four wildlife spots, more than 7 apart so each photo logs one: 0 a bird by day, 1 a
        /// ground animal by day, 2 a frog on the wet ground of the wetland, 3 fireflies at night.
        /// </summary>
        internal static readonly Point[] Habitats = { new Point(30, 2), new Point(7, 9), new Point(42, -7), new Point(17, 27) };
        internal static readonly string[] HabitatNames = { "河滩斑鸠", "林缘陆龟", "湿地雨蛙", "溪边萤火虫" };
    }
}
