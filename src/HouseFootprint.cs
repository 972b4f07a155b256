/*
 * The ground a house stands on, for collision and for sorting sprites around its wall picture.
 * The footprint is a world-axis square whose front corner lies a quarter cell below and right of
 * the anchor cell's middle, where the sprite's base sits, and which reaches back toward the top of
 * the screen. Its side grows with the sprite's width, but stays about one cell, so the paths that
 * pass one cell behind a house anchor stay open (the picture covers whoever walks there).
 */
using System;
using System.Drawing;

namespace SelreVio.Standalone
{
    internal sealed class HouseFootprint
    {
        /// <summary>
        /// The front corner's offset from the anchor cell, on both axes.
        /// </summary>
        const float Front = 0.75f;
        /// <summary>
        /// GameWindow's projection: one world unit along an axis moves 30 px across and 15 px down.
        /// </summary>
        const float HalfWidth = 30f, HalfHeight = 15f;
        readonly float frontX, frontY, side;

        internal HouseFootprint(Point cell, HouseRole role)
        {
            frontX = cell.X + Front; frontY = cell.Y + Front;
            // The square's diamond spans half the drawn wall width (the sprite less 22 px, drawn 2×)
            // on screen: 0.7 cells for a 64 px hut, 1.07 for an 86 px factory.
            side = (SpriteWidth(role) - 22) / (2f * HalfWidth);
        }

        /// <summary>
        /// The house sprite's width in bitmap pixels. Adobe houses are about 64; the brick rest
        /// stop, depots and row houses are wider, and the textile mill and cannery widest, which
        /// puts their chimney where the smoke starts (54 px right of the anchor on screen).
        /// </summary>
        internal static int SpriteWidth(HouseRole role)
        {
            switch (role)
            {
                case HouseRole.Chief: return 70;
                case HouseRole.Carpenter: case HouseRole.Kitchen: return 66;
                case HouseRole.Supply: case HouseRole.Archive: return 68;
                case HouseRole.Medic: case HouseRole.Guide: return 60;
                case HouseRole.Inn: return 74;
                case HouseRole.Ruin: return 62;
                case HouseRole.RestStop: return 76;
                case HouseRole.RowHouse: return 78;
                case HouseRole.Depot: return 82;
                case HouseRole.Textile: case HouseRole.Cannery: return 86;
                default: return 64;
            }
        }

        /// <summary>
        /// True when a square of half-width radius around position overlaps the footprint.
        /// </summary>
        internal bool Touches(PointF position, float radius)
        {
            return position.X >= frontX - side - radius && position.X <= frontX + radius &&
                position.Y >= frontY - side - radius && position.Y <= frontY + radius;
        }

        /// <summary>
        /// Screen-Y offset, from the anchor cell's projected middle, of the footprint's front edge
        /// at horizontal screen offset screenOffsetX. The front corner lies 7.5 px below the middle
        /// and the two front edges rise 1 px per 2 px sideways up to the side corners; beyond them
        /// the side corners' depth holds.
        /// </summary>
        internal float FrontDepth(float screenOffsetX)
        {
            return (2 * Front - 1) * HalfHeight - Math.Min(Math.Abs(screenOffsetX), side * HalfWidth) * HalfHeight / HalfWidth;
        }
    }
}
