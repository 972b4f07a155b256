/*
 * Lists the activity kinds; ActivitySites.All pairs each site point and label with one of them.
 */
namespace SelreVio.Standalone
{
    enum ActivityKind
    {
        Work, Stall, Market, Lodge, Raft, Festival, Mail, Album, Cards, Gomoku, Memory, Slide, Timing,
        CasinoCards, CasinoDice, MetroMusic, MetroRumors, MetroRooms, MetroInfo, MetroRegulars,
        FrontierDesk, FrontierIndex, FrontierEarth, FrontierRescue
    }
}
