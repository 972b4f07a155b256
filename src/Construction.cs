/*
 * Five construction kinds; Campfire is 0, the default value.
 */
namespace SelreVio.Standalone
{
    enum Construction { Campfire, Wall, Storage, Gate, Shelter }
}
