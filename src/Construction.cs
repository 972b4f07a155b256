/*
 * Eight construction kinds: the five kit kinds Campfire to Shelter (Campfire is 0, the default
 * value), then the three frontier camp fixtures Well, Stove and Table, which have no kit.
 */
namespace SelreVio.Standalone
{
    enum Construction { Campfire, Wall, Storage, Gate, Shelter, Well, Stove, Table }
}
