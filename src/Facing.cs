/*
 * Four facing directions; South is 0, the default value.
 */
namespace SelreVio.Standalone
{
    enum Facing { South, North, West, East }
}
