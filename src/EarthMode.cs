/*
 * EarthMode picks one tool; EarthTile packs trench, fill and block bits into one byte.
 */
using System;
namespace SelreVio.Standalone
{
    enum EarthMode { Off, Dig, Fill, Block }

    [Flags]
    enum EarthTile : byte { Base = 0, Trench = 1 << 0, Fill = 1 << 1, Block = 1 << 2 }
}
