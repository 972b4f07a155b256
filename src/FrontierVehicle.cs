/*
 * Frontier vehicle choices; None is 0, the default value.
 */
namespace SelreVio.Standalone
{
    enum FrontierVehicle { None, Freight, Ferry, MineCart }
}
