/*
 * Player input actions as one enum, from movement to menu commands.
 */
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    enum Control { Up, Down, Left, Right, Interact, Feed, Sneak, Map, Bag, Journal, Save, Restart, Tutorial, Trade, Cook, Track, Fish, Sprint }
}
