/*
 * Holds the fixed activity sites: each site's point, the activity it opens and its label, plus
 * the raft channel's launch and landing and the three floating crates. The labour market must
 * stay first and the railway stall second, because callers index All by position. VillageMap's
 * static constructor traces a footpath to every point here, so the table is built from literals
 * and SouthDistrict alone, and RaftLaunch is declared before All, which reads it.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    internal static class ActivitySites
    {
        /// <summary>
        /// West-bank cell at the head of the 白石 raft channel (x 120..122), where a ride starts.
        /// </summary>
        internal static readonly Point RaftLaunch = new Point(119, 46);
        /// <summary>
        /// East-bank cell where a ride ends at y 86.5.
        /// </summary>
        internal static readonly Point RaftLand = new Point(123, 86);
        /// <summary>
        /// Exactly three crates in the channel, one per RaftSalvage bit: 0 wood, 1 rations, 2 cloth.
        /// </summary>
        internal static readonly Point[] Crates = { new Point(121, 55), new Point(120, 66), new Point(122, 77) };

        /// <summary>
        /// [0] is the labour market at SouthDistrict.WorkOffice, where work orders are paid; [1] is
        /// the railway stall at 白石 station. The three festival points are the three values of
        /// SurvivalGame.FestivalLocation, the lodge desk is the door cell of house 64, and the raft
        /// desk is the launch itself.
        /// </summary>
        internal static readonly (ActivityKind Kind, Point Cell, string Title)[] All =
        {
            (ActivityKind.Work, SouthDistrict.WorkOffice, "锦河人力市场"),
            (ActivityKind.Stall, new Point(131, 40), "白石铁路摊位"),
            (ActivityKind.Market, new Point(25, -66), "沈平二手集市"),
            (ActivityKind.Lodge, new Point(126, 40), "铁路小屋"),
            (ActivityKind.Raft, RaftLaunch, "白石漂流码头"),
            (ActivityKind.Festival, new Point(181, 17), "新和城 · 铁路夜市"),
            (ActivityKind.Festival, new Point(25, 32), "红岔村 · 河鲜节"),
            (ActivityKind.Festival, new Point(22, -64), "沈平城 · 矿石展"),
            (ActivityKind.Mail, new Point(81, 17), "锦河邮局")
        };
    }
}
