/*
 * Immutable event record holding a type, a position, an optional direction and text. Direction
 * defaults to the zero point and text to null.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    readonly struct GameEvent
    {
        internal readonly GameEventType Type;
        internal readonly PointF Position;
        internal readonly PointF Direction;
        internal readonly string Text;
        internal GameEvent(GameEventType type, PointF position, PointF direction = default(PointF), string text = null)
        {
            Type = type; Position = position; Direction = direction; Text = text;
        }
    }
}
