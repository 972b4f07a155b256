/*
 * Draws the underground metro rooms, the rail and tram world views and their menus, the corner
 * minimap and a village job board onto a Graphics object supplied by the caller. Room scenes take
 * a floor rectangle and a cell size and place everything in cell units through RoomPoint, so one
 * layout scales with the window. The track, train and stairs helpers are shared by the flooded old
 * line, the platform and the full-screen tunnel view. Every map layer converts world points into a
 * target rectangle through ChartPoint, and the minimap keeps a cached terrain bitmap that is
 * rebuilt only when the view leaves it or the terrain changes. World-view rail code queues boards,
 * storage and the tram into the shared props list instead of drawing them at once. Each menu's
 * draw and click methods compute the same row rectangles so that clicks hit what was drawn, and
 * results from Game are shown through packNotice.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using SelreVio;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Lays out the old line in cell units from the floor's top-left corner.
        /// Game.OldLineDrained switches the doorway between a water fill with moving streaks and a
        /// dry fill with rails running through it.
        /// </summary>
        private void DrawMetroOldLine(Graphics g, RectangleF floor, float cell)
        {
            g.FillRectangle(BrushOf(0x46474A), floor);
            // Dark band about 1.07 cells tall across the top edge of the room.
            g.FillRectangle(BrushOf(0x302F33), floor.X, floor.Y, floor.Width, cell * 1.07f);
            // Rail bed spanning 3.9 to 5.55 cells down, drawn across the full floor width.
            RectangleF track = new RectangleF(floor.X, floor.Y + 3.9f * cell,
                floor.Width, 1.65f * cell);
            DrawMetroTrack(g, track, cell, 0f);
            // Doorway column 2.6 cells wide, starting 8.05 cells in and running from 2.9 cells
            // down to the floor bottom. Its fill covers the part of the track it crosses.
            float doorway = floor.X + 8.05f * cell;
            float sealedTop = floor.Y + 2.9f * cell;
            float width = 2.6f * cell;
            g.FillRectangle(BrushOf(Game.OldLineDrained ? 0x4B514E : 0x375967),
                doorway, sealedTop, width, floor.Bottom - sealedTop);
            if (!Game.OldLineDrained)
            {
                // Sixteen 18×2 px water streaks. The x offset is (i*33) taken modulo the usable
                // width, with a floor of 1 so a tiny cell cannot cause a division by zero. With
                // cell 40 the width is 104, so the modulus is 83, and i = 3 lands 99 % 83 = 16 px
                // inside the doorway.
                for (int i = 0; i < 16; i++)
                {
                    float x = doorway + (i * 33) % Math.Max(1, (int)(width - 21));
                    // Each streak is staggered by 0.47 cell per index and drifts down as
                    // animationClock grows. The % 7f wraps it back to the top after 7 cells of
                    // travel.
                    float y = sealedTop + ((i * 0.47f + animationClock * 0.28f) % 7f) * cell;
                    g.FillRectangle(BrushOf(i % 2 == 0 ? 0x517987 : 0x446877),
                        x, y, 18, 2);
                }
            }
            else
            {
                // The doorway fill painted over the rails, so once the line is drained the track
                // is drawn again at the same height, limited to the doorway's width.
                RectangleF shaft = new RectangleF(doorway, track.Y,
                    width, track.Height);
                DrawMetroTrack(g, shaft, cell, 0f);
            }
            // Lintel band from 1.55 to 2.9 cells down, ending exactly where the doorway column
            // begins. The eight 2 px bars below are spaced width/8 apart across it.
            g.FillRectangle(BrushOf(0x7A6854), doorway, floor.Y + 1.55f * cell,
                width, 1.35f * cell);
            for (int i = 0; i < 8; i++)
                g.FillRectangle(BrushOf(0xB19166), doorway + i * width / 8f,
                    floor.Y + 1.58f * cell, 2, cell * 1.27f);
            // The pump's panel border color is the one piece of the room that signals the drained
            // state apart from the doorway itself.
            PointF pump = RoomPoint(floor, cell, MetroCitySites.Pump);
            Panel(g, Rectangle.Round(new RectangleF(pump.X - 22f, pump.Y - 35f,
                44f, 31f)), 0x5E675B, Game.OldLineDrained ? 0x9DCC97 : 0xCF8166);
            Write(g, "排水泵", smallFont, Cream, pump.X - 22f, pump.Y + 3f);
            PointF archive = RoomPoint(floor, cell, MetroCitySites.Archive);
            Panel(g, Rectangle.Round(new RectangleF(archive.X - 20f,
                archive.Y - 30f, 40f, 25f)), 0x6A5542, 0xAF8E64);
            Write(g, "工务档案", smallFont, Cream, archive.X - 24f, archive.Y + 4f);
            // Both exits use the same stairs helper as the platform, each with its own destination
            // label.
            DrawMetroStairs(g, RoomPoint(floor, cell, MetroCitySites.WestExit),
                cell, "南坊市场", 0x465E54);
            DrawMetroStairs(g, RoomPoint(floor, cell, MetroCitySites.EastExit),
                cell, "南渠桥", 0x465E54);
        }

        /// <summary>
        /// Shades the whole floor except a circle around the walker. The circle's radius is 4.25
        /// cells with the lamp lit and 1.4 cells without, so with cell 40 that is 170 px versus 56
        /// px. The shadow is also lighter when lit, with alpha 92 instead of 174.
        /// </summary>
        private void DrawOldLineDarkness(Graphics g, RectangleF floor,
            PointF walker, float cell)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                float radius = cell * (Game.LampLit ? 4.25f : 1.4f);
                path.AddEllipse(walker.X - radius, walker.Y - radius,
                    radius * 2, radius * 2);
                using (Region dark = new Region(floor)) using (SolidBrush shadow =
                    new SolidBrush(Color.FromArgb(Game.LampLit ? 92 : 174,
                        20, 21, 29)))
                {
                    // Removing the ellipse from the floor region leaves the lit circle untouched
                    // by the fill. The path, region and brush are all disposed by their using
                    // blocks.
                    dark.Exclude(path);
                    g.FillRegion(shadow, dark);
                }
            }
        }

        /// <summary>
        /// The position is in cell units relative to the floor. For example, (2, 3, 4, 1) with cell
        /// 40 becomes a 160×40 px panel at floor + (80, 120), rounded to whole pixels.
        /// </summary>
        private void DrawVenueCounter(Graphics g, RectangleF floor, float cell,
            RectangleF position, string name, int color)
        {
            Rectangle r = Rectangle.Round(new RectangleF(
                floor.X + position.X * cell, floor.Y + position.Y * cell,
                position.Width * cell, position.Height * cell));
            Panel(g, r, color, 0xA88757);
            CenterText(g, name, smallFont, Cream, r, r.Height - 20);
        }

        /// <summary>
        /// Turnstile centered on p: a bar 1.04 cells wide, plus two posts at ±0.47 cell whose small
        /// lamps take their color from open.
        /// </summary>
        private void DrawMetroGate(Graphics g, PointF p, float cell,
            bool open, string label)
        {
            g.FillRectangle(BrushOf(0x888169), p.X - .52f * cell, p.Y - 8,
                1.04f * cell, 15);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = p.X + side * .47f * cell;
                g.FillRectangle(BrushOf(0x4D5348), x - 4, p.Y - 10, 8, 20);
                g.FillRectangle(BrushOf(open ? 0xA5DE92 : 0xDB7C5E), x - 2,
                    p.Y - 9, 4, 5);
            }
            // A closed gate gets an extra crossbar 0.82 cell wide. The label sits a fixed 28 px
            // left of center, independent of the text length.
            if (!open)
                g.FillRectangle(BrushOf(0x975E44), p.X - .41f * cell,
                    p.Y - 2, .82f * cell, 4);
            Write(g, label, smallFont, Cream, p.X - 28, p.Y + 12);
        }

        /// <summary>
        /// Stair panel 2.32 × 1.02 cells, centered horizontally on p and placed a little above it.
        /// </summary>
        private void DrawMetroStairs(Graphics g, PointF p, float cell,
            string label, int color)
        {
            Rectangle a = Rectangle.Round(new RectangleF(p.X - 1.16f * cell,
                p.Y - .55f * cell, 2.32f * cell, 1.02f * cell));
            Panel(g, a, 0x514D3F, 0xBBAD88);
            // Rectangle fields are integers, so the step spacing uses integer division. With a
            // height of 41, the five treads sit at 37*i/6 = 6, 12, 18, 24 and 30 px down.
            for (int i = 1; i <= 5; i++)
                g.FillRectangle(BrushOf(i % 2 == 0 ? 0x938569 : 0x797460),
                    a.Left + 5, a.Y + i * (a.Height - 4) / 6,
                    a.Width - 10, 3);
            // The tag is sized to the measured label plus 12 px padding, centered on p.X, and
            // placed 20 px above the panel.
            int width = (int)(g.MeasureString(label, smallFont).Width) + 12;
            Rectangle tag = new Rectangle((int)p.X - width / 2, a.Top - 20,
                width, 19);
            Panel(g, tag, color, 0xBAA778);
            CenterText(g, label, smallFont, Cream, tag, 1);
        }

        /// <summary>
        /// Draws the north track at the top edge and the south track 7.8 cells down, each 2.2 cells
        /// tall. Direction -1 is the north side and +1 is the south side throughout.
        /// </summary>
        private void DrawMetroPlatform(Graphics g, RectangleF floor, float cell)
        {
            foreach (int direction in new[] { -1, 1 })
            {
                bool north = direction < 0;
                float edge = north ? floor.Top : floor.Top + 7.8f * cell;
                RectangleF track = new RectangleF(floor.X, edge, floor.Width,
                    2.2f * cell);
                DrawMetroTrack(g, track, cell, 0f);
                // The platform edge line sits on the platform side of each track. For the south
                // track it is shifted up 4 px so that it lies above that track's top edge rather
                // than on the rails.
                float stone = north ? track.Bottom : track.Top;
                g.FillRectangle(BrushOf(0xE3C266), floor.Left,
                    stone + (north ? 0 : -4), floor.Width, 4);
                float phase = Game.MetroPhase(direction);
                bool through = MetroLayout.HasService(Game.MetroStation, direction);
                // A train is shown only while Game says this platform is served and the phase is
                // below 11.7. Past that point the train has left the floor.
                if (Game.MetroTrainServesPlatform(direction) && phase < 11.7f)
                {
                    // Phase 0 to 2.4 maps to along -1 to 0 (arriving), 2.4 to 9.2 gives 0
                    // (stopped), and 9.2 to 11.7 maps to 0 to 1 (leaving). The offset is
                    // direction*along*1.6 track widths. At phase 1.2 the north train (direction
                    // -1) sits 0.8 widths to the right and moving left, while the south train sits
                    // 0.8 widths to the left and moving right, matching the sign arrows.
                    float along = phase < 2.4f ? phase / 2.4f - 1f :
                        phase < 9.2f ? 0f : (phase - 9.2f) / 2.5f;
                    RectangleF train = new RectangleF(
                        track.X + direction * along * track.Width * 1.6f,
                        north ? stone - 1.14f * cell : stone + .08f * cell,
                        track.Width, 1.07f * cell);
                    DrawMetroTrain(g, train, Game.MetroDoorsOpen(direction),
                        north);
                }
                // Platform number and arrow, then the terminus name. A suffix is appended when
                // MetroLayout reports no through service from this station in that direction.
                string name = (north ? "1  ←  " : "2  →  ") +
                    MetroLayout.Terminus(direction);
                if (!through) name += "  ·  终点";
                // The sign sits 0.47 cell below the north edge line or 0.99 cell above the south
                // one, so it is always on the platform.
                Rectangle signBox = new Rectangle((int)(floor.X + .6f * cell),
                    (int)(stone + (north ? .47f : -.99f) * cell),
                    (int)(4.45f * cell), 21);
                Panel(g, signBox, north ? 0x315849 : 0x755438, 0xB6A67C);
                CenterText(g, name, smallFont, Cream, signBox, 1);
                PointF mark = RoomPoint(floor, cell,
                    MetroLayout.BoardPoint(direction));
                g.FillRectangle(BrushOf(0xE9CB79), mark.X - 12, mark.Y - 2,
                    24, 4);
            }
            // Two fixed barrier panels at room x 2.45 and 15.55, halfway down the room at y 5.
            foreach (float x in new[] { 2.45f, 15.55f })
            {
                PointF p = RoomPoint(floor, cell, new PointF(x, 5f));
                Rectangle gate = Rectangle.Round(new RectangleF(p.X - 1.12f * cell,
                    p.Y - .29f * cell, 2.24f * cell, .58f * cell));
                Panel(g, gate, 0x785940, 0xB29764);
                g.FillRectangle(BrushOf(0xA78153), gate.X + 3, gate.Y + 5,
                    gate.Width - 6, 3);
            }
            // The two villagers appear only during service hours. They are drawn immediately
            // through DrawProp rather than queued in props.
            if (Game.MetroServiceHours)
            {
                DrawProp(g, new Prop(RoomPoint(floor, cell,
                    new PointF(10.75f, 2.94f)), art.Villager(HouseRole.Guide),
                    null, 1f, 0f, false, null, null), null, 0f);
                DrawProp(g, new Prop(RoomPoint(floor, cell,
                    new PointF(7.15f, 7.11f)), art.Villager(HouseRole.Medic),
                    null, 1f, 0f, false, null, null), null, 0f);
            }
            foreach (int direction in new[] { -1, 1 })
                DrawMetroStairs(g, RoomPoint(floor, cell,
                    MetroLayout.PlatformStairs(direction)), cell,
                    "B1 ↑  站厅", 0x3C5E51);
        }

        /// <summary>
        /// Sleepers start one cell left of the track and repeat every 0.62 cell. Adding movement
        /// shifts the whole pattern to make it scroll, and the one-cell lead keeps the left end
        /// covered for positive offsets. Sleepers are not trimmed to the track's width, so callers
        /// that scroll clip the area themselves.
        /// </summary>
        private void DrawMetroTrack(Graphics g, RectangleF track,
            float cell, float movement)
        {
            g.FillRectangle(BrushOf(0x292D2B), track);
            for (float x = track.Left - cell + movement; x < track.Right;
                x += cell * .62f)
                g.FillRectangle(BrushOf(0x665341), x, track.Y + .22f *
                    track.Height, cell * .13f, .58f * track.Height);
            // Two 3 px rails at 31% and 69% of the track height.
            g.FillRectangle(BrushOf(0xA59D85), track.Left, track.Y +
                track.Height * .31f, track.Width, 3);
            g.FillRectangle(BrushOf(0xA59D85), track.Left, track.Y +
                track.Height * .69f, track.Width, 3);
        }

        /// <summary>
        /// Fourteen windows, each centered in its own fourteenth of the length and half a slot wide
        /// (width/28). A lighter pane is inset 2 px on each side.
        /// </summary>
        private void DrawMetroTrain(Graphics g, RectangleF train,
            bool doors, bool north)
        {
            Panel(g, Rectangle.Round(train), 0x41665A, 0xAEB69A);
            g.FillRectangle(BrushOf(0xC5B78D), train.X + 2, train.Y + 3,
                train.Width - 4, 5);
            for (int i = 0; i < 14; i++)
            {
                float x = train.X + train.Width * (i + .5f) / 14f;
                float width = train.Width / 28f;
                g.FillRectangle(BrushOf(0x2C433C), x - width / 2,
                    train.Y + train.Height * .25f, width, train.Height * .43f);
                g.FillRectangle(BrushOf(0xB1C6AF), x - width / 2 + 2,
                    train.Y + train.Height * .27f, width - 4,
                    train.Height * .32f);
            }
            // A single door 5.7% of the train's length, centered on it.
            float doorW = train.Width * .057f;
            float doorX = train.X + train.Width * .5f - doorW / 2;
            g.FillRectangle(BrushOf(doors ? 0xB39C72 : 0x304B43), doorX,
                train.Y + 3, doorW, train.Height - 6);
            // Open doors get a highlight on the platform-facing side: the bottom edge for a north
            // train, the top edge otherwise. Closed doors get a 2 px center seam instead.
            if (doors)
                g.FillRectangle(BrushOf(0xF0CF7B), doorX, north ?
                    train.Bottom - 4 : train.Top + 2, doorW, 3);
            else
                g.FillRectangle(BrushOf(0xADAE91), doorX + doorW * .5f,
                    train.Y + 4, 2, train.Height - 8);
        }

        /// <summary>
        /// Full-window view of the moving train. The tunnel has 65 px side margins and covers 35%
        /// to 65% of the window height.
        /// </summary>
        private void DrawMetroExterior(Graphics g)
        {
            g.Clear(Artwork.ColorOf(0x1D2524));
            RectangleF tunnel = new RectangleF(65,
                ClientSize.Height * .35f, ClientSize.Width - 130,
                ClientSize.Height * .30f);
            // The state is saved and the tunnel clipped because the sleepers from DrawMetroTrack
            // start outside the track rectangle. Restoring the state lets the caption draw
            // unclipped.
            GraphicsState clip = g.Save();
            g.SetClip(tunnel);
            // With cell 37 the sleepers are 37*0.62 ≈ 22.94 px apart, so wrapping the offset at 23
            // keeps the scroll nearly seamless. The sign flips with travel direction, and the
            // scroll stops while the train waits.
            float scroll = Game.MetroWaiting ? 0 :
                (Game.MetroProgress * 215f) % 23f;
            DrawMetroTrack(g, tunnel, 37f, Game.MetroTo > Game.MetroFrom ?
                -scroll : scroll);
            // Doors are drawn open only while waiting. The platform-side flag is set when the
            // destination index is lower than the origin index.
            DrawMetroTrain(g, new RectangleF(tunnel.X + tunnel.Width * .18f,
                tunnel.Y + tunnel.Height * .25f, tunnel.Width * .64f,
                tunnel.Height * .55f), Game.MetroWaiting,
                Game.MetroTo < Game.MetroFrom);
            g.Restore(clip);
            Rectangle caption = new Rectangle(0, (int)tunnel.Bottom + 20,
                ClientSize.Width, 27);
            CenterText(g, Game.MetroWaiting ?
                SouthDistrict.Names[Game.MetroTo] + " · 已停稳" :
                "锦河地铁 · 地下隧道", labelFont, Cream, caption, 0);
        }

        /// <summary>
        /// 175×199 box inset 16 px from the window's top and right edges. DrawMiniMap builds its
        /// layout from this rectangle.
        /// </summary>
        private Rectangle MiniFrame()
        {
            return new Rectangle(ClientSize.Width - 191, 16, 175, 199);
        }

        /// <summary>
        /// The mini view shows the square from 16 units up-left of the player. The terrain comes
        /// from a cached bitmap, the overlays are drawn clipped to the 161 px field, and the player
        /// dot goes on last.
        /// </summary>
        private void DrawMiniMap(Graphics g)
        {
            Rectangle frame = MiniFrame();
            Rectangle field = new Rectangle(frame.X + 7, frame.Y + 26, 161, 161);
            Panel(g, frame, 0x3B2E25, 0xAF8758);
            Write(g, "当前位置", smallFont, Cream, frame.X + 8, frame.Y + 4);
            Write(g, "北 ↑", smallFont, Gold, frame.Right - 39, frame.Y + 4);
            PointF playerOrigin = new PointF(Game.Player.X - 16, Game.Player.Y - 16);
            // The cache is rebuilt when there is no bitmap, when the 32-unit view reaches past any
            // side of the cached square, or when the terrain revision or the fords-closed flag has
            // changed since it was built.
            if (miniTexture == null || playerOrigin.X < miniOrigin.X ||
                playerOrigin.Y < miniOrigin.Y ||
                playerOrigin.X + MiniSide > miniOrigin.X + MiniCacheSide ||
                playerOrigin.Y + MiniSide > miniOrigin.Y + MiniCacheSide ||
                miniRevision != Game.Map.TerrainRevision ||
                miniFlood != Game.Map.FordsClosed)
            {
                // The old bitmap is disposed before being replaced, because nothing else holds it.
                miniTexture?.Dispose();
                Point cache = World.Cell(playerOrigin);
                // The new cache starts 8 cells up-left of the view's cell. That margin lets the
                // player move a little in any direction before the view leaves the cache again.
                miniOrigin = new Point(cache.X - 8, cache.Y - 8);
                miniTexture = DrawChartTerrain(miniOrigin, MiniCacheSide, MiniCacheSide);
                miniRevision = Game.Map.TerrainRevision;
                miniFlood = Game.Map.FordsClosed;
            }
            // The crop is the view origin's offset inside the cache, so the texture is read in the
            // same units as player coordinates and scaled into the field.
            RectangleF crop = new RectangleF(playerOrigin.X - miniOrigin.X,
                playerOrigin.Y - miniOrigin.Y, MiniSide, MiniSide);
            g.DrawImage(miniTexture, field, crop, GraphicsUnit.Pixel);
            GraphicsState clip = g.Save();
            g.SetClip(field);
            DrawRouteTrace(g, field, playerOrigin, MiniSide, MiniSide);
            DrawRailMap(g, field, playerOrigin, MiniSide, MiniSide);
            DrawMetroMap(g, field, playerOrigin, MiniSide, MiniSide, false);
            DrawTradeMarkers(g, field, playerOrigin, MiniSide, MiniSide, true);
            DrawFrontierMarkers(g, field, playerOrigin, MiniSide, MiniSide, true);
            PointF player = ChartPoint(field, playerOrigin, Game.Player, MiniSide, MiniSide);
            DrawMapDot(g, player, 0xF4EFC9, 4f);
            g.Restore(clip);
        }


        /// <summary>
        /// Linear map from a width×height world window at origin onto field. For example, with a
        /// 161 px field and a width of 32, a point 8 units right of origin lands 8*161/32 = 40.25
        /// px from field.X.
        /// </summary>
        private static PointF ChartPoint(Rectangle field, PointF origin, PointF p,
            int width, int height)
        {
            return new PointF(field.X + (p.X - origin.X) * field.Width / width,
                field.Y + (p.Y - origin.Y) * field.Height / height);
        }

        private void DrawRouteTrace(Graphics g, Rectangle field, PointF origin,
            int width, int height)
        {
            // Only the part of the trail from TrailIndex onward is drawn, and it needs at least
            // two points left. Each segment is stroked twice: a 4 px dark casing under a 2 px
            // core.
            if (Game.Trail != null && Game.Trail.Count > Game.TrailIndex + 1)
                using (Pen line = new Pen(Artwork.ColorOf(0x32403A), 4),
                           core = new Pen(Artwork.ColorOf(0x7BFFE4), 2))
                    for (int i = Game.TrailIndex; i + 1 < Game.Trail.Count; i++)
                    {
                        var a = ChartPoint(field, origin,
                            World.Middle(Game.Trail[i]), width, height);
                        var b = ChartPoint(field, origin,
                            World.Middle(Game.Trail[i + 1]), width, height);
                        // A segment is drawn when either end falls within 8 px of the field.
                        // Segments that cross in from outside still show, and the caller's clip
                        // trims them.
                        if (Rectangle.Inflate(field, 8, 8).Contains(Point.Round(a)) ||
                            Rectangle.Inflate(field, 8, 8).Contains(Point.Round(b)))
                        {
                            g.DrawLine(line, a, b);
                            g.DrawLine(core, a, b);
                        }
                    }
            // The target dot appears only when the target lies inside the field.
            if (Game.RouteTarget is Point target)
            {
                PointF p = ChartPoint(field, origin,
                    World.Middle(target), width, height);
                if (field.Contains(Point.Round(p))) DrawMapDot(g, p, 0x7BFFE4, 4.5f);
            }
        }

        /// <summary>
        /// 148 px wide, placed 40 px above the top of the toolbar.
        /// </summary>
        private Rectangle RailServiceButton()
        {
            return new Rectangle(20, Toolbar().Top - 40, 148, 32);
        }

        /// <summary>
        /// Rows start 106 px below the frame top and are 51 px tall at a 59 px pitch, leaving an 8
        /// px gap, with 28 px margins on each side.
        /// </summary>
        private static Rectangle RailServiceRow(Rectangle frame, int row)
        {
            return new Rectangle(frame.X + 28, frame.Y + 106 + row * 59,
                frame.Width - 56, 51);
        }

        /// <summary>
        /// Item1 of each refreshment is the item and Item2 is its price in cents. The buy button's
        /// rectangle must stay identical to the one tested in RailServiceClick.
        /// </summary>
        private void DrawRailService(Graphics g, Rectangle frame)
        {
            Write(g, "余额 " + SurvivalGame.MoneyText(Game.Cents), labelFont,
                Gold, frame.X + 28, frame.Y + 67);
            for (int i = 0; i < SurvivalGame.RailRefreshments.Length; i++)
            {
                var sale = SurvivalGame.RailRefreshments[i];
                Rectangle row = RailServiceRow(frame, i);
                Panel(g, row, 0x4E392C, 0x876747);
                g.DrawImage(art.ItemIcon(sale.Item1), new Rectangle(
                    row.X + 10, row.Y + 7, 36, 36));
                Write(g, ItemName(sale.Item1), labelFont, Cream,
                    row.X + 57, row.Y + 6);
                // The effect text is chosen only by whether the item is tea, so any other item
                // gets the second text.
                string effect = sale.Item1 == Item.Tea ? "回复 30 体力" :
                    "回复生命";
                Write(g, effect, smallFont, Gold, row.X + 58, row.Y + 29);
                DrawMenuButton(g, new Rectangle(row.Right - 135, row.Y + 10,
                    124, 29), "购买 · " + SurvivalGame.MoneyText(sale.Item2));
            }
            // Shows the last purchase message, or a default hint while packNotice is empty.
            Write(g, packNotice.Length > 0 ? packNotice : "购买后可在背包使用。",
                smallFont, Gold, frame.X + 28, frame.Bottom - 41);
        }

        /// <summary>
        /// Recomputes each row's buy button and buys from the first one that contains the click.
        /// Game's resulting message is copied into packNotice so the next draw shows it.
        /// </summary>
        private void RailServiceClick(Rectangle frame, Point at)
        {
            for (int i = 0; i < SurvivalGame.RailRefreshments.Length; i++)
                if (new Rectangle(RailServiceRow(frame, i).Right - 135,
                    RailServiceRow(frame, i).Y + 10, 124, 29).Contains(at))
                {
                    Game.BuyRefreshment(i);
                    packNotice = Game.Message;
                    return;
                }
        }

        /// <summary>
        /// On station plaza cells, the entrance sign is drawn only on the cell that matches a
        /// station's entrance. Every station is checked, not just the nearest.
        /// </summary>
        private void DrawRailGround(Graphics g, Point cell, PointF p)
        {
            if (RailDistrict.StationPlaza(cell))
            {
                for (int station = 0; station < RailDistrict.Stations.Length; station++)
                    if (cell == SurvivalGame.EntranceCell(station))
                    {
                        g.FillRectangle(BrushOf(0x74563C), p.X - 19, p.Y - 16, 38, 17);
                        g.FillRectangle(BrushOf(0xD5B07C), p.X - 17, p.Y - 14, 34, 13);
                        Write(g, "入口 ↓", smallFont, 0x423127, p.X - 18, p.Y - 15f);
                    }
            }
            // Lane marking along main-road row 16, skipping every third column to leave gaps. Each
            // dash runs 18 px across and 9 px down.
            if (RailDistrict.MainRoad(cell) && cell.Y == 16 && cell.X % 3 != 0)
                g.DrawLine(PenOf(0xD6C59B), p.X - 9, p.Y - 4.5f, p.X + 9, p.Y + 4.5f);
        }

        private void DrawRailPlatforms(Graphics g)
        {
            // The generous 200/120 px margin keeps platforms drawn even when their centers are
            // just off screen.
            Rectangle clip = Rectangle.Inflate(ClientRectangle, 200, 120);
            for (int station = 0; station < RailDistrict.Stations.Length; station++)
            {
                PointF center = World.Middle(RailDistrict.Stations[station]);
                // Stations 3 and 5 run along the other axis. At swaps along and side for them
                // before projecting, so one set of offsets serves both orientations.
                bool north = station == 3 || station == 5;
                PointF At(float along, float side) => Project(north ?
                    new PointF(center.X + side, center.Y + along) :
                    new PointF(center.X + along, center.Y + side));
                if (!clip.Contains(Point.Round(Project(center)))) continue;
                // The platform runs ±2.45 units along the station, from 0.58 to 1.85 units to one
                // side. Its edge line is drawn along the near side, with five cross lines at
                // integer positions.
                PointF a = At(-2.45f, .58f), b = At(2.45f, .58f);
                g.FillPolygon(BrushOf(0x9A8E78),
                    new[] { a, b, At(2.45f, 1.85f), At(-2.45f, 1.85f) });
                g.DrawLine(PenOf(0xE0C895), a, b);
                for (int i = -2; i <= 2; i++)
                    g.DrawLine(PenOf(0x847760), At(i, .72f), At(i, 1.85f));
                // The board and storage are queued in props rather than drawn here.
                props.Add(new Prop(At(.45f, 1.42f), art.Board, null, 1f, 0f,
                    false, null, null));
                props.Add(new Prop(At(-1.45f, 1.43f), art.Storage, null, 1f, 0f,
                    false, null, null));
            }
        }

        /// <summary>
        /// Two passes: sleepers first, then the two rails on top.
        /// </summary>
        private void DrawRailLines(Graphics g)
        {
            Rectangle clip = Rectangle.Inflate(ClientRectangle, 45, 45);
            foreach (RailPath path in RailNetwork.Tracks)
            {
                // Sleepers are sampled every 0.34 units along each path. The +0.01 tolerance keeps
                // the final sample at the path's end despite float accumulation, and samples that
                // project outside the clip are skipped.
                for (float distance = 0; distance <= path.Length + .01f; distance += .34f)
                {
                    var sample = path.Sample(distance, out PointF heading);
                    var p = Project(sample);
                    if (!clip.Contains(Point.Round(p))) continue;
                    PointF a = Project(RailSide(sample, heading, -.34f));
                    PointF b = Project(RailSide(sample, heading, .34f));
                    g.DrawLine(PenOf(0x574337), a, b);
                }
            }
            // The rails are not clipped; each rail is one polyline per path offset ±0.225
            // sideways, and the two sides get different shades.
            foreach (RailPath path in RailNetwork.Tracks) for (int rail = -1; rail <= 1; rail += 2)
            {
                PointF[] points = new PointF[path.Points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    // The heading at each point comes from its neighbors, using the previous and
                    // next points, and falls back to the point itself at either end.
                    PointF before = path.Points[Math.Max(i - 1, 0)];
                    PointF after = path.Points[Math.Min(i + 1, points.Length - 1)];
                    PointF heading = SurvivalGame.Normalize(new PointF(
                        after.X - before.X, after.Y - before.Y));
                    points[i] = Project(RailSide(path.Points[i], heading, rail * .225f));
                }
                g.DrawLines(PenOf(rail == 1 ? 0xB8B29E : 0xCAC4AE), points);
            }
        }

        /// <summary>
        /// Offsets p perpendicular to heading by side units, turning the heading vector 90°. For
        /// example, heading (1, 0) with side 0.34 gives (p.X, p.Y + 0.34).
        /// </summary>
        private static PointF RailSide(PointF p, PointF heading, float side)
        {
            return new PointF(p.X - heading.Y * side, p.Y + heading.X * side);
        }

        /// <summary>
        /// Pens are created once per color at 2 px and kept in pens. Callers share them and
        /// must not dispose them.
        /// </summary>
        private Pen PenOf(int color)
        {
            if (!pens.TryGetValue(color, out Pen pen))
                pens.Add(color, pen = new Pen(Artwork.ColorOf(color), 2));
            return pen;
        }

        /// <summary>
        /// Queues the tram as a prop. It is skipped when the player drives the freight vehicle
        /// within √10 ≈ 3.16 units of it, or when the tram's cell has no ground.
        /// </summary>
        private void AddTram()
        {
            PointF p = Game.TramPosition;
            if (Game.DrivenVehicle == FrontierVehicle.Freight &&
                SurvivalGame.DistanceSquared(p, Game.Player) < 10f)
                return;
            if (!Game.Map.TryGround(World.Cell(p), out _)) return;
            PointF s = Project(p);
            Bitmap sheet = art.Tram(Game.TramHeading);
            // Shifts the sprite down by twice the amount its sheet height exceeds 86 px. A 100 px
            // sheet, for example, moves 28 px. The unshifted screen Y plus 8 is passed separately
            // from the drawn position.
            float lift = (sheet.Height - 4 - Artwork.TramGroundRow) * 2;
            props.Add(new Prop(new PointF(s.X, s.Y + lift), sheet, null, 1, 0,
                false, s.Y + 8, null));
        }

        /// <summary>
        /// Two columns of ticket buttons, each (f.Width - 80)/2 wide. Column is station % 2, row is
        /// station / 2, with rows at a 47 px pitch. With f.Width 600, station 3 sits in column 1
        /// (offset 276) of row 1 (y + 159).
        /// </summary>
        private Rectangle TicketRow(Rectangle f, int station)
        {
            int width = (f.Width - 80) / 2;
            return new Rectangle(f.X + 32 + station % 2 * (width + 16),
                f.Y + 112 + station / 2 * 47, width, 37);
        }

        /// <summary>
        /// On the platform, boarding is offered only for a ticket bought at this station with a
        /// destination set. In the hall, a button is drawn for every other station; the current
        /// station's slot stays empty because positions are indexed by station.
        /// </summary>
        private void DrawTramMenu(Graphics g, Rectangle f)
        {
            Write(g, RailDistrict.StationNames[Game.TramMenuStation], labelFont,
                Gold, f.X + 32, f.Y + 70);
            if (Game.OnPlatform)
            {
                if (Game.TicketFrom == Game.RailStation && Game.TicketTo >= 0)
                    DrawMenuButton(g, RouteRow(f, 0), "登车 → " +
                        RailDistrict.StationNames[Game.TicketTo]);
                else Write(g, "穿过闸机回到售票厅，先买一张车票。",
                    labelFont, Cream, f.X + 32, f.Y + 123);
            }
            else
            {
                for (int i = 0; i < RailDistrict.Stations.Length; i++)
                    if (i != Game.TramMenuStation)
                        DrawMenuButton(g, TicketRow(f, i), "购买车票 → " +
                            RailDistrict.StationNames[i] + " · " +
                            SurvivalGame.MoneyText(SurvivalGame.TramFare(Game.TramMenuStation, i)));
                // Rows 4 and 5 come from the same RouteRow helper that TramMenuClick tests.
                DrawMenuButton(g, RouteRow(f, 4), Game.RailCargoText());
                if (Game.TicketTo >= 0)
                    DrawMenuButton(g, RouteRow(f, 5), "退掉未使用的车票");
            }
            Write(g, packNotice, smallFont, Gold, f.X + 32, f.Bottom - 55);
        }

        /// <summary>
        /// Mirrors the layout of DrawTramMenu. On the platform only the board row reacts, and the
        /// overlay closes only if the tram was actually boarded.
        /// </summary>
        private void TramMenuClick(Rectangle f, Point at)
        {
            if (Game.OnPlatform)
            {
                if (RouteRow(f, 0).Contains(at) && Game.TicketTo >= 0)
                {
                    Game.BoardTram(Game.TicketTo);
                    if (Game.OnTram) SetOverlay(Overlay.None);
                    else packNotice = Game.Message;
                }
                return;
            }
            for (int i = 0; i < RailDistrict.Stations.Length; i++)
                if (i != Game.TramMenuStation && TicketRow(f, i).Contains(at))
                {
                    // A successful purchase is detected by TicketTo changing and closes the
                    // overlay. Otherwise Game's message explains the refusal.
                    int before = Game.TicketTo;
                    Game.BuyRailTicket(i);
                    if (Game.TicketTo != before) SetOverlay(Overlay.None);
                    else packNotice = Game.Message;
                    return;
                }
            // Clicks outside every row return without touching packNotice, so the previous message
            // stays on screen.
            if (RouteRow(f, 4).Contains(at)) Game.RailCargoAction();
            else if (RouteRow(f, 5).Contains(at)) Game.RefundRailTicket();
            else return;
            packNotice = Game.Message;
        }

        /// <summary>
        /// Draws each track as a 1.6 px polyline in chart coordinates, plus a dot for the tram
        /// while the player rides it. Clipping is left to the caller.
        /// </summary>
        private void DrawRailMap(Graphics g, Rectangle field, PointF origin,
            int width, int height)
        {
            using (Pen rail = new Pen(Artwork.ColorOf(0xB5A0D9), 1.6f))
                foreach (RailPath path in RailNetwork.Tracks)
                {
                    PointF[] points = new PointF[path.Points.Length];
                    for (int i = 0; i < points.Length; i++)
                        points[i] = ChartPoint(field, origin, path.Points[i], width, height);
                    g.DrawLines(rail, points);
                }
            if (Game.OnTram)
            {
                PointF p = ChartPoint(field, origin, Game.TramPosition, width, height);
                DrawMapDot(g, p, 0xE6D1F5, 4f);
            }
        }

        /// <summary>
        /// Buttons are 109×34 px and stacked 93 px apart, one per job row.
        /// </summary>
        private static Rectangle RoadButton(Rectangle frame, int index)
        {
            return new Rectangle(frame.Right - 163, frame.Y + 103 + index * 93,
                109, 34);
        }

        /// <summary>
        /// Board 0 and board 1 have their own titles, and any other index uses the third. The
        /// button label follows the job's state, and board 1's active job gets its own wording.
        /// </summary>
        private void DrawRoadBoard(Graphics graphics, Rectangle frame)
        {
            int index = Game.BoardIndex;
            string title = index == 0 ? "红土村" : index == 1 ? "北岔村" : "河东驿村";
            Write(graphics, title, labelFont, Gold, frame.X + 28, frame.Y + 70);
            DrawRoadRow(graphics, frame, 0, SurvivalGame.JobNames[index],
                SurvivalGame.JobDetails[index],
                Game.RoadJobs[index] == RoadJob.Available ? "接下委托" :
                Game.RoadJobs[index] == RoadJob.Active ? (index == 1 ? "交付材料" : "查看进度") :
                Game.RoadJobs[index] == RoadJob.Ready ? "领取酬劳" : "已完成");
            // Only board 1 has a second row, whose label follows Game.Rescue.
            if (index == 1)
                DrawRoadRow(graphics, frame, 1, "雨夜搜救向导",
                    "走北岔东路进木棉湿地。雨太大就去向导屋问话，再找挂在树上的橙色布条。",
                    Game.Rescue == GuideSearch.Available ? "接下搜救" :
                    Game.Rescue == GuideSearch.Complete ? "已完成" : "搜救中");
            if (packNotice.Length > 0)
                Write(graphics, packNotice, labelFont, Gold, frame.X + 28,
                    frame.Bottom - 65);
        }
    }
}
