/*
 * Names seventeen frontier site kinds; Camp, the first, is 0 and the default.
 */
namespace SelreVio.Standalone
{
    enum FrontierSite
    {
        Camp, RiversideCamp, Workshop, Smelter, Farm, FerryWest, FerryEast, Post, Rescue,
        Nature, Toolsmith, Store, Neighbors, Power, Freight, MineCart, Clinic
    }
}
