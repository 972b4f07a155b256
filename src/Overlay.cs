/*
 * The window's panel modes (Overlay), a scene sprite queued for depth-sorted drawing (Prop), and a
 * timed visual effect started by a game event (Cue).
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    /// <summary>
    /// The panel shown over the scene. None is 0, so an unset overlay means no panel; Settings is
    /// also the panel that drawing and clicks fall through to.
    /// </summary>
    internal enum Overlay
    {
        None, Map, TradeDirectory, RailService, Weapons, Activities, Metro, Tram, Backpack, Journal,
        Tutorial, Trade, Chest, Profiles, Kitchen, RoadBoard, Tasks, Coach, Inspection, Shop, RestShop,
        FieldDecision, CityDecision, RestHouse, Settings
    }

    /// <summary>
    /// One sprite of the scene: drawn at twice its size on its screen foot point, optionally
    /// faded, rotated (degrees about the foot point) or mirrored. Target is the cell a click on the
    /// sprite harvests; Depth orders the sprite and defaults to the foot point's screen Y. House
    /// marks a wall sprite, whose footprint SortSceneProps tests, and Layer is the slot that
    /// sorting gives it. A value type, so sorting copies it, sets Layer and writes it back.
    /// </summary>
    internal struct Prop
    {
        internal readonly PointF Screen;
        internal readonly Bitmap Sprite;
        internal readonly Point? Target;
        internal readonly float Opacity, Angle, Depth;
        internal readonly bool Flip;
        internal readonly HouseSite House;
        internal int Layer;

        internal Prop(PointF screen, Bitmap sprite, Point? target = null, float opacity = 1f, float angle = 0f,
            bool flip = false, float? depth = null, HouseSite house = null)
        {
            Screen = screen; Sprite = sprite; Target = target; Opacity = opacity; Angle = angle; Flip = flip;
            Depth = depth ?? screen.Y; House = house; Layer = 0;
        }
    }

    /// <summary>
    /// A visual effect for one game event, started at an animation-clock time and dropped once
    /// Duration seconds have passed.
    /// </summary>
    internal readonly struct Cue
    {
        internal readonly GameEvent Event;
        internal readonly float Started, Duration;

        internal Cue(GameEvent gameEvent, float started, float duration)
        {
            Event = gameEvent; Started = started; Duration = duration;
        }
    }
}
