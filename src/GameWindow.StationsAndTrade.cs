/*
 * Draws and handles clicks for several GameWindow overlays and world layers: the roadside shelter
 * repair and supply menu, the job board buttons, the fishing line, wading ripples, the metro menu,
 * ride view, route strip and map line, the station hall, a paged directory of trading places, and
 * the save slots. Each clickable area comes from one rectangle helper that both the draw code and
 * the click code call, so a hit test always matches what was painted. Click handlers call into
 * Game and then copy Game.Message into packNotice, which the rest menu shows in place of its
 * material count. The directory keeps its page in tradePage, and both drawing and clicking number
 * places by enumerating Game.TradePlaces in the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelreVio.Standalone {
    internal sealed partial class GameWindow : Form {
        /// <summary>
        /// Each repair row is marked finished by bit index of Game.RestRepairs; for example
        /// RestRepairs 5 (binary 101) marks the first and third rows done. The sleep button sits in
        /// RoadButton slot 3 below the rows. Supply buttons appear only once RestReady holds, and
        /// storage and trade appear only after RestLevel rises above zero. RoadMenuMouse tests the
        /// same conditions, so hidden buttons cannot be clicked.
        /// </summary>
        private void DrawRestMenu(Graphics graphics, Rectangle frame) {
            string[] names = {"修理门窗", "铺设床铺", "砌好炉灶"};
            string[] details = {"需要 6 木材", "需要 4 木材", "需要 5 石料"};
            for (int index = 0; index < names.Length; index++) {
                bool done = (Game.RestRepairs & (1 << index)) != 0;
                DrawRoadRow(graphics, frame, index, names[index], details[index], done ? "已修好" : "投入材料");
            }
            DrawMenuButton(graphics, RoadButton(frame, 3), Game.RestReady ? "睡到 06:00" : "尚未完工");
            if (Game.RestReady) {
                // The build label has three stages: RestLevel 0 offers building, 1 offers
                // expanding, and any higher level shows the finished state.
                DrawMenuButton(graphics, SupplyButton(frame, 0), Game.RestLevel == 0 ? "建补给点" : (Game.RestLevel == 1 ? "扩建补给点" : "补给点已扩建"));
                if (Game.RestLevel > 0) DrawMenuButton(graphics, SupplyButton(frame, 1), "寄存物资");
                if (Game.RestLevel > 0) DrawMenuButton(graphics, SupplyButton(frame, 2), "补给交易");
            }
            // A non-empty packNotice replaces the wood and stone count, so the result of the last
            // click stays visible until the notice is changed again.
            string feedback = packNotice.Length > 0 ? packNotice : string.Format("持有木材 {0} · 石料 {1}", Game.Wood, Game.Pack.Quantity(Item.Stone));
            graphics.DrawString(feedback, smallFont, BrushOf(Gold), new RectangleF(frame.X + 28, frame.Bottom - 65, frame.Width - 220, 47));
        }
        /// <summary>
        /// Rows start at frame.Y + 91 and step 93 pixels, each 81 tall, so row 0 spans Y+91 to
        /// Y+172 and row 2 spans Y+277 to Y+358. The detail text stops 166 pixels short of the
        /// row's right edge, leaving room for the action button, which comes from RoadButton with
        /// the same index so the click handler finds it.
        /// </summary>
        private void DrawRoadRow(Graphics graphics, Rectangle frame, int index, string name,
                                 string detail, string action) {
            Rectangle row = new Rectangle(frame.X + 27, frame.Y + 91 + index * 93, frame.Width - 54, 81);
            Panel(graphics, row, 0x584332, 0x987454);
            Write(graphics, name, bodyFont, Cream, row.X + 15, row.Y + 8);
            graphics.DrawString(detail, smallFont, BrushOf(Gold), new RectangleF(row.X + 17, row.Y + 39, row.Width - 166, 39));
            DrawMenuButton(graphics, RoadButton(frame, index), action);
        }
        /// <summary>
        /// Three buttons sit side by side at a fixed Y+391, 134 pixels apart and 125 wide; index 2
        /// starts at X+300.
        /// </summary>
        private Rectangle SupplyButton(Rectangle frame, int index) {
            return new Rectangle(frame.X + 32 + index * 134, frame.Y + 391, 125, 29);
        }
        /// <summary>
        /// Serves both the job board and the rest menu, using the same RoadButton slots. On the
        /// board, slot 0 acts on the current job and slot 1 takes the rescue only when BoardIndex
        /// is 1. A click on neither returns before packNotice is touched.
        /// </summary>
        private void RoadMenuMouse(Rectangle frame, Point point) {
            if (overlay == Overlay.RoadBoard) {
                if (RoadButton(frame, 0).Contains(point)) Game.ActOnJob();
                else if (Game.BoardIndex == 1 && RoadButton(frame, 1).Contains(point)) Game.TakeRescue();
                else return;
            } else {
                // All three rows are tested with no break. The rows do not overlap, so at most one
                // repair runs per click.
                for (int index = 0; index < 3; index++) {
                    if (RoadButton(frame, index).Contains(point)) Game.RepairRest(index);
                }
                if (Game.RestReady && SupplyButton(frame, 0).Contains(point)) Game.BuildRestSupply();
                // Opening storage or the shop returns early, so packNotice keeps its earlier text
                // instead of Game.Message.
                if (Game.RestLevel > 0 && SupplyButton(frame, 1).Contains(point)) {
                    Game.OpenRestStorage();
                    return;
                }
                if (Game.RestLevel > 0 && SupplyButton(frame, 2).Contains(point)) {
                    SetOverlay(Overlay.RestShop);
                    return;
                }
                // Because of the short-circuit, RestUntilDawn runs only when the sleep button is
                // hit. The overlay closes only if it returns true; on false the game's message
                // falls through to packNotice.
                if (RoadButton(frame, 3).Contains(point) && Game.RestUntilDawn()) {
                    CloseOverlay();
                    return;
                }
            }
            // Every path that did not return shows the game's latest message in the rest menu.
            packNotice = Game.Message;
        }
        /// <summary>
        /// Adds the fixed props for one map cell while the scene is built. The checks are
        /// independent, so one cell can get several props. The fallen timber stops appearing once
        /// the road is cleared, and the thread clue shows only while the rescue search is
        /// Searching. Reeds go on marsh cells whose hash is a multiple of 7, so the choice depends
        /// only on the hash passed in and not on time.
        /// </summary>
        private void AddRoadProps(Point cell, Terrain ground, PointF screen, int hash) {
            if (Array.IndexOf(RiverDistrict.Boards, cell) >= 0)
                props.Add(new Prop(screen, art.Board, null, 1.0f, 0.0f, false, null, null));
            if (cell == RiverDistrict.FallenLog && !Game.Map.RoadCleared)
                props.Add(new Prop(screen, art.FallenTimber, null, 1.0f, 0.0f, false, null, null));
            if (Array.IndexOf(RiverDistrict.FishingSpots, cell) >= 0)
                props.Add(new Prop(screen, art.FishingFlag, null, 1.0f, 0.0f, false, null, null));
            if (Game.Rescue == GuideSearch.Searching && cell == RiverDistrict.Cloth)
                props.Add(new Prop(screen, art.ThreadClue, null, 1.0f, 0.0f, false, null, null));
            if (ground == Terrain.Marsh && hash % 7 == 0)
                props.Add(new Prop(screen, art.WetlandReeds, null, 0.85f, 0.0f, false, null, null));
            if (ground == Terrain.Upland && hash % 12 == 0)
                props.Add(new Prop(screen, art.Sisal, null, 1.0f, 0.0f, false, null, null));
        }
        /// <summary>
        /// The trail is shown only while the guide search is running and not during a downpour.
        /// Each trail cell gets two small offset ellipses that read as a pair of footprints.
        /// </summary>
        private void DrawDistrictDetails(Graphics graphics) {
            if (Game.Rescue == GuideSearch.Searching && Game.Sky != Weather.Downpour) {
                foreach (Point trace in RiverDistrict.GuideTrail) {
                    PointF point = Project(World.Middle(trace));
                    graphics.FillEllipse(BrushOf(0x524742), point.X - 8, point.Y + 1, 6, 4);
                    graphics.FillEllipse(BrushOf(0x524742), point.X + 1, point.Y - 4, 6, 4);
                }
            }
        }
        /// <summary>
        /// A walking escort takes priority. Otherwise, while road job 2 is Active, the carpenter
        /// stands still at EscortStart.
        /// </summary>
        private void AddRoadTravelers() {
            if (Game.ShowGuide) AddRoadTraveler(Game.GuidePosition, HouseRole.Guide, Game.GuideWalking);
            if (Game.ShowEscort)
                AddRoadTraveler(Game.EscortPosition, HouseRole.Carpenter, Game.EscortWalking);
            else if (Game.RoadJobs[2] == RoadJob.Active)
                AddRoadTraveler(World.Middle(RiverDistrict.EscortStart), HouseRole.Carpenter, false);
        }
        /// <summary>
        /// Points projected outside the client area are skipped. A walker uses the east-facing
        /// scout frames 1 to 4, advancing 7 frames per unit of PlayTime, and bobs up to 2 pixels on
        /// a sine of PlayTime × 17. A traveler who is standing gets the villager image for the role
        /// and no bob.
        /// </summary>
        private void AddRoadTraveler(PointF world, HouseRole role, bool walking) {
            PointF point = Project(world);
            if (!ClientRectangle.Contains(Point.Round(point))) return;
            float offset = walking ? (float)Math.Sin(Game.PlayTime * 17) * 2 : 0;
            Bitmap frame = walking
                ? art.Scout(Facing.East, 1 + (int)(Game.PlayTime * 7) % 4, false, false)
                : art.Villager(role);
            props.Add(new Prop(new PointF(point.X, point.Y + offset), frame, null, 1.0f, 0.0f, false, point.Y, null));
        }
        /// <summary>
        /// Draws nothing unless a fishing spot is set. The line runs from a point 10 pixels right
        /// of and 29 above the player's projection to the bobber, which sits at the spot's cell
        /// centre shifted right by 15 pixels and moving up to 2 pixels on a sine. Once PlayTime
        /// reaches FishingBiteAt, the bobber changes colour and a ring and the reel prompt for the
        /// Fish control appear.
        /// </summary>
        private void DrawFishing(Graphics graphics) {
            Point? spotValue = Game.FishingSpot;
            if (!spotValue.HasValue) return;
            // HasValue was checked just above, so this only reads the stored point.
            Point spot = spotValue.GetValueOrDefault();
            PointF player = Project(Game.Player);
            PointF bob = Project(World.Middle(spot));
            float wave = (float)Math.Sin(Game.PlayTime * 8) * 2;
            bool bite = Game.PlayTime >= Game.FishingBiteAt;
            bob.X += 15f;
            bob.Y += wave;
            using (Pen line = new Pen(Faded(0xe9d3ab, 0.75f))) {
                graphics.DrawLine(line, player.X + 10, player.Y - 29, bob.X, bob.Y);
            }
            graphics.FillEllipse(BrushOf(bite ? 0xf9c373 : 0x9acbd6), bob.X - 3, bob.Y - 2, 6, 4);
            if (!bite) return;
            using (Pen pulse = new Pen(Faded(0xe6d8ae, 0.65f), 1.5f)) {
                // The wave offset also resizes the ring: wave from -2 to 2 gives widths from 26
                // down to 18 pixels, so the ring seems to pulse.
                graphics.DrawEllipse(pulse, bob.X - 11 + wave, bob.Y - 5, 22 - wave * 2, 10);
            }
            Write(graphics, controls.Label(Control.Fish) + " 收线", smallFont, Cream, bob.X + 9, bob.Y - 22);
        }
        /// <summary>
        /// The cycle is the fractional phase of animationClock, running 4.8 times per clock unit
        /// when moving and 1.8 when still. While moving, the ripple radius grows from 11 to 28 and
        /// its alpha drops from 0.72 to 0.30 as the cycle advances. While still, the radius goes
        /// from 11 to 17 at a constant 0.25 alpha.
        /// </summary>
        private void DrawWadeSplash(Graphics g) {
            PointF center = Project(Game.Player);
            float cycle = moving
                ? animationClock * 4.8f % 1.0f
                : animationClock * 1.8f % 1.0f;
            float fade = 1.0f - cycle;
            using (Pen ripple = new Pen(Faded(0xc3ded2, moving ? 0.30f + 0.42f * fade : 0.25f), 2.0f)) {
                float radius = 11 + cycle * (moving ? 17 : 6);
                // The bounding box is flattened to 0.58 of the radius in height. The arc sweeps
                // 169 degrees from 6, which with GDI+'s clockwise angles traces the lower, front
                // half of the ellipse.
                g.DrawArc(ripple, center.X - radius, center.Y - radius * 0.26f, radius * 2, radius * 0.58f, 6, 169);
                // The early return inside the using block still disposes the pen. Only a moving
                // player gets droplets.
                if (!moving) return;
                // The side flips with each whole cycle: an even integer part of animationClock ×
                // 4.8 throws droplets left and an odd one throws them right.
                int side = (int)(animationClock * 4.8f) % 2 == 0 ? -1 : 1;
                for (int i = 0; i < 4; i++) {
                    // The four droplets trail each other by 0.08 of a cycle. Any whose age reaches
                    // 0.92 is dropped, so fewer remain late in the cycle. Each rises on a sine arc
                    // that peaks at mid-age, at a height of 8 + 1.7 × i.
                    float age = cycle + i * 0.08f;
                    if (age >= 0.92f) continue;
                    float x = center.X + side * (6 + i * 3 + age * 12.0f);
                    float y = center.Y - 4 - (float)Math.Sin(age * Math.PI) * (8 + i * 1.7f);
                    g.FillRectangle(BrushOf(i % 2 == 0 ? 0xcbded0 : 0x94b9b6), x, y, 3 + i % 2, 2);
                }
            }
        }
        /// <summary>
        /// Buttons are ordered by distance from the current station: slot = |stop − MetroStation| −
        /// 1. At station 2, stop 3 gets slot 0 at Y+120 and stop 5 gets slot 2 at Y+218. Only stops
        /// on one side are shown, so slots do not collide.
        /// </summary>
        private Rectangle MetroDestination(Rectangle frame, int stop) {
            int slot = Math.Abs(stop - Game.MetroStation) - 1;
            return new Rectangle(frame.X + 32, frame.Y + 120 + slot * 49, frame.Width - 64, 39);
        }
        /// <summary>
        /// A stop is offered when its direction from the current station, as a sign, equals
        /// MetroBoardDirection. The current station itself gives sign 0.
        /// </summary>
        private bool MetroDestinationAvailable(int stop) {
            return Math.Sign(stop - Game.MetroStation) == Game.MetroBoardDirection;
        }
        /// <summary>
        /// The header names the terminus for the boarding direction. A closed stop is still drawn
        /// as a button, with a closure note in place of the ride time, and ClickMetroMenu still
        /// passes it to BoardMetro.
        /// </summary>
        private void DrawMetroMenu(Graphics g, Rectangle f) {
            Write(g, "B2 站台  ·  开往" + MetroLayout.Terminus(Game.MetroBoardDirection), labelFont, Gold, f.X + 32, f.Y + 75);
            for (int stop = 0; stop < SouthDistrict.Stops.Length; stop++) {
                if (!MetroDestinationAvailable(stop)) continue;
                string detail = Game.MetroStopOpen(stop)
                    ? "乘地铁 → " + SouthDistrict.Names[stop] + "  ·  " + SurvivalGame.MetroDuration(Game.MetroStation, stop) + " 秒"
                    : SouthDistrict.Names[stop] + " · 临时封闭";
                DrawMenuButton(g, MetroDestination(f, stop), detail);
            }
        }
        /// <summary>
        /// Uses the same filter and rectangles as DrawMetroMenu. After the first hit it returns,
        /// and the overlay closes only if BoardMetro actually set OnMetro.
        /// </summary>
        private void ClickMetroMenu(Rectangle f, Point at) {
            for (int stop = 0; stop < SouthDistrict.Stops.Length; stop++) {
                if (!MetroDestinationAvailable(stop)) continue;
                if (!MetroDestination(f, stop).Contains(at)) continue;
                Game.BoardMetro(stop);
                if (Game.OnMetro) SetOverlay(Overlay.None);
                return;
            }
        }
        /// <summary>
        /// Fills the whole client area, then a window panel whose top inset is at least 166 pixels
        /// or a fifth of the height. While waiting at a station it shows a still platform with a
        /// banner naming the destination. While moving it draws tunnel posts every 105 pixels,
        /// shifted by pan.
        /// </summary>
        private void DrawMetroRide(Graphics g) {
            int width = ClientSize.Width, height = ClientSize.Height;
            g.Clear(Artwork.ColorOf(0x202729));
            int inset = Math.Max(166, height / 5);
            Rectangle window = new Rectangle(80, inset, width - 160, height - inset - 108);
            Panel(g, window, 0x303432, 0xb1a37d);
            // The scroll direction flips when the walker is in the part of the cabin with Y below
            // 2.5, and flips again when CabinReversed is set, so the two together cancel out.
            float cabinAxis = (Game.CabinWalker.Y < 2.5 ? -1 : 1) * (Game.CabinReversed ? -1 : 1);
            // Wrapping at 105, the post spacing, makes the pattern repeat without a seam; progress
            // 1.0 on a +1 axis gives 290 % 105 = 80. C# keeps the sign in %, so pan ranges from
            // −104 to 104. Starting the loop at Left − 110 + pan keeps the left edge covered
            // across that range.
            int pan = (int)(Game.MetroProgress * 290f * cabinAxis) % 105;
            // The saved state is restored after drawing, so the clip 5 pixels inside the border
            // does not leak into later drawing.
            GraphicsState clip = g.Save();
            g.SetClip(Rectangle.Inflate(window, -5, -5));
            if (Game.MetroWaiting) {
                g.FillRectangle(BrushOf(0x747964), window.Left, window.Top, window.Width, window.Height);
                g.FillRectangle(BrushOf(0x36524a), window.Left, window.Top + window.Height * 0.54f, window.Width, 14.0f);
                Rectangle banner = new Rectangle(window.Left + window.Width / 2 - 88, window.Top + window.Height / 3,
                                                 176, 30);
                Panel(g, banner, 0x294239, 0xaca583);
                CenterText(g, SouthDistrict.Names[Game.MetroTo], labelFont, Cream, banner, 1);
            } else {
                for (int x = window.Left - 110 + pan; x < window.Right; x += 105) {
                    g.FillRectangle(BrushOf(0x565551), x, window.Top, 11, window.Height);
                    g.FillRectangle(BrushOf(0x997b50), x + 9, window.Top + window.Height / 3, 14, 5);
                }
            }
            g.Restore(clip);
        }
        /// <summary>
        /// The strip is capped at 766 pixels wide, and stops are evenly spaced on a straight line.
        /// The bright segment grows from the origin stop toward the target by the trip fraction.
        /// From stop 1 to stop 3 at half progress, endX = left + spacing × 2. A marker pointing
        /// down sits above endX.
        /// </summary>
        private void DrawOnboardMetroRoute(Graphics g) {
            int size = Math.Min(766, ClientSize.Width - 62);
            Rectangle route = new Rectangle((ClientSize.Width - size) / 2, Header().Bottom - 13, size, 67);
            Panel(g, route, 0x253b32, 0x8f9b78);
            int y = route.Top + 34, left = route.Left + 65, right = route.Right - 65;
            using (Pen line = new Pen(Artwork.ColorOf(0x566f61), 3)) g.DrawLine(line, left, y, right, y);
            float spacing = (float)(right - left) / (SouthDistrict.Stops.Length - 1);
            float progress = Unit(Game.MetroProgress / SurvivalGame.MetroDuration(Game.MetroFrom, Game.MetroTo));
            float startX = left + spacing * Game.MetroFrom;
            // This also works going backward, since MetroTo − MetroFrom can be negative: from 4 to
            // 1 at progress 0.5 puts the end at position 2.5.
            float endX = left + spacing * (Game.MetroFrom + (Game.MetroTo - Game.MetroFrom) * progress);
            using (Pen active = new Pen(Artwork.ColorOf(0x81c6a9), 3)) g.DrawLine(active, startX, y, endX, y);
            for (int i = 0; i < SouthDistrict.Stops.Length; i++) {
                float x = left + i * spacing;
                bool target = i == Game.MetroTo;
                // Only stop index 4 is affected by the storm closure, and it is drawn in red when
                // closed. DrawMetroMap uses the same rule.
                bool closed = i == 4 && Game.MetroStormClosed;
                DrawMapDot(g, new PointF(x, y), closed ? 0xd77a63 : (target ? 0xffd88f : 0xc6dbcd), target ? 5.0f : 3.4f);
                string name = SouthDistrict.Names[i];
                Write(g, name, smallFont, target ? Gold : Cream, x - g.MeasureString(name, smallFont).Width / 2, y + 9);
            }
            g.FillPolygon(BrushOf(0xffd88f), new PointF[] {
                new PointF(endX - 5, y - 12), new PointF(endX + 5, y - 12), new PointF(endX, y - 5)});
            // A rising stop index is labelled south-bound and a falling one north-bound. While
            // waiting, the label shows arrival instead.
            string status = Game.MetroWaiting ? "已到站 · " + SouthDistrict.Names[Game.MetroTo]
                : (Game.MetroTo > Game.MetroFrom ? "南行 · " : "北行 · ") + SouthDistrict.Names[Game.MetroTo];
            CenterText(g, status, smallFont, Gold, new Rectangle(route.X, route.Top + 2, route.Width, 17), 0);
        }
        /// <summary>
        /// Projects every stop through ChartPoint. When OldLineDrained is set, it draws a dashed
        /// detour from stop 2 to stop 4, bent 13 pixels right of the rightmost of the two at their
        /// mid height. The line is drawn twice, a wide dark underlay and then a thinner coloured
        /// line, both with curve tension 0.22 so segments stay nearly straight. Dots and labels are
        /// drawn only for stops that fall inside the field.
        /// </summary>
        private void DrawMetroMap(Graphics g, Rectangle field, PointF origin, int width, int height, bool showNames = false) {
            PointF[] points = new PointF[SouthDistrict.Stops.Length];
            for (int i = 0; i < points.Length; i++)
                points[i] = ChartPoint(field, origin, World.Middle(SouthDistrict.Stops[i]), width, height);
            if (Game.OldLineDrained) {
                PointF marketStop = points[2], bridgeStop = points[4];
                float bendX = Math.Max(marketStop.X, bridgeStop.X) + 13;
                PointF bend = new PointF(bendX, (marketStop.Y + bridgeStop.Y) * 0.5f);
                using (Pen loop = new Pen(Artwork.ColorOf(0xeac681), 1.5f) {
                    DashStyle = DashStyle.Dash }) {
                    g.DrawLines(loop, new[] { marketStop, bend, bridgeStop });
                    if (showNames) Write(g, "旧线通道", smallFont, Gold, bend.X + 4, bend.Y - 10);
                }
            }
            using (Pen shadow = new Pen(Artwork.ColorOf(0x194039), 4.5f)) g.DrawCurve(shadow, points, 0.22f);
            using (Pen line = new Pen(Artwork.ColorOf(0x8ae4bd), 2.2f)) g.DrawCurve(line, points, 0.22f);
            for (int i = 0; i < points.Length; i++) {
                PointF point = points[i];
                if (!field.Contains(Point.Round(point))) continue;
                DrawMapDot(g, point, i == 4 && Game.MetroStormClosed ? 0xd77a63 : 0xc2f8d9,
                           showNames ? 4.5f : 3.2f);
                if (!showNames) continue;
                string name = SouthDistrict.Names[i];
                float labelWidth = g.MeasureString(name, smallFont).Width + 8;
                // Labels go left of even stops and right of odd ones to reduce overlap, then are
                // clamped so they stay 2 pixels inside the field.
                float x = i % 2 == 0 ? point.X - labelWidth - 8 : point.X + 8;
                x = Math.Max(field.Left + 2, Math.Min(field.Right - labelWidth - 2, x));
                g.FillRectangle(BrushOf(0x204037), x, point.Y - 8, labelWidth, 17);
                Write(g, name, smallFont, 0xe5f9df, x + 4, point.Y - 8);
            }
        }
        /// <summary>
        /// The hall is a 12 × 8 unit grid, scaled to fit the window after 150 pixels of horizontal
        /// and 190 of vertical margin, centred and shifted 10 pixels down. The top 3.9 units are
        /// platform, edged by a strip 0.85 units tall. Below it, a wall leaves a gap around the
        /// gates at x 6. The gate lights show the open colour when the player is on the platform or
        /// the ticket was bought at this station. Otherwise a bar closes the gap.
        /// </summary>
        private void DrawStationLobby(Graphics g) {
            float unit = Math.Min((ClientSize.Width - 150) / 12f,
                                  (ClientSize.Height - 190) / 8f);
            RectangleF lobby = new RectangleF((ClientSize.Width - 12 * unit) * 0.5f,
                                              (ClientSize.Height - 8 * unit) * 0.5f + 10,
                                              12 * unit, 8 * unit);
            Panel(g, Rectangle.Round(RectangleF.Inflate(lobby, 12, 11)), 0x544132, 0xb39263);
            g.FillRectangle(BrushOf(0x8d755d), lobby);
            g.FillRectangle(BrushOf(0x646460), lobby.X, lobby.Y, lobby.Width, 3.9f * unit);
            RectangleF track = new RectangleF(lobby.X, lobby.Y, lobby.Width, 0.85f * unit);
            g.FillRectangle(BrushOf(0x3d3931), track);
            // Draws 23 ticks, one every half unit across the 12-unit width.
            for (int grid = 1; grid < 24; grid++) {
                g.FillRectangle(BrushOf(0x6f5642), lobby.X + grid * 0.5f * unit,
                                track.Y + 3, 6, track.Height - 5);
            }
            for (int row = 1; row <= 2; row++) {
                g.FillRectangle(BrushOf(0xb4a88c), track.X, track.Y + row * track.Height / 3,
                                track.Width, 2);
            }
            for (int i = 0; i < 12; i++) g.FillRectangle(
                BrushOf(i % 2 == 0 ? 0xeacc82 : 0xb49b68), lobby.X + i * unit, track.Bottom, unit, 4);
            // The two wall pieces span 0 to 5.2 and 6.8 to 12 units, leaving a 1.6-unit opening
            // centred on the gate at x 6.
            g.FillRectangle(BrushOf(0x42362e), lobby.X, lobby.Y + 3.9f * unit, 5.2f * unit, 0.23f * unit);
            g.FillRectangle(BrushOf(0x42362e), lobby.X + 6.8f * unit, lobby.Y + 3.9f * unit, 5.2f * unit, 0.23f * unit);
            PointF gate = RoomPoint(lobby, unit, new PointF(6, 4.0f));
            bool platformGate = Game.OnPlatform || Game.TicketFrom == Game.RailStation;
            for (int side = -1; side <= 1; side += 2) {
                g.FillRectangle(BrushOf(0xa58357), gate.X + side * 0.72f * unit - 4, gate.Y - 13, 8, 23);
                g.FillRectangle(BrushOf(platformGate ? 0xbcd089 : 0xe78365),
                       gate.X + side * 0.72f * unit - 2, gate.Y - 10, 4, 5);
            }
            if (!platformGate) g.FillRectangle(BrushOf(0xbcb099), gate.X - 0.65f * unit, gate.Y - 7, 1.3f * unit, 4);
            Write(g, "检票闸机", smallFont, Cream, gate.X + unit, gate.Y - 14);
            PointF desk = RoomPoint(lobby, unit, new PointF(1.25f, 4.45f));
            g.FillRectangle(BrushOf(0x5d4636), desk.X, desk.Y, 3.6f * unit, 0.52f * unit);
            Write(g, "售票 / 托运", labelFont, Cream, desk.X + 13, desk.Y + 2);
            DrawProp(g, new Prop(RoomPoint(lobby, unit, new PointF(3.0f, 4.49f)),
                                 art.Villager(HouseRole.Supply), null, 1.0f, 0.0f, false, null, null), null, 0);
            Write(g, "站台乘车点", labelFont, Cream, lobby.X + 6.27f * unit, lobby.Y + 1.43f * unit);
            PointF exit = RoomPoint(lobby, unit, new PointF(6, 7.8f));
            g.FillRectangle(BrushOf(0xbbb189), exit.X - 0.72f * unit, exit.Y, 1.44f * unit, 9);
            Write(g, "出口 ↓", smallFont, Cream, exit.X + unit, exit.Y - 12);
            // While walking, frames 1 to 4 cycle with walkDistance; standing uses frame 0.
            int frame = moving ? 1 + (int)(walkDistance * 2.4f) % 4 : 0;
            DrawProp(g, new Prop(RoomPoint(lobby, unit, Game.StationWalker), PlayerSprite(frame),
                                 null, 1.0f, 0.0f, false, null, null), null, 0);
        }
        private int TradePages {
            // This is ceiling division: with a page size of 12, 13 places give (13 + 11) / 12 = 2
            // pages.
            get { return (Game.TradePlaceCount + TradePageSize - 1) / TradePageSize; }
        }
        private static Rectangle PageControl(Rectangle frame) {
            return new Rectangle(frame.Right - 167, frame.Bottom - 49, 140, 32);
        }
        /// <summary>
        /// A closed place is always grey, whatever its kind. Open kinds map to fixed colours, and
        /// every kind not listed, Work included, falls back to amber.
        /// </summary>
        private static int TradeColor(TradePlace place) {
            if (!place.Open) return 0xb2b1a5;
            if (place.Kind == TradePlaceKind.Freight) return 0x99d4ec;
            if (place.Kind == TradePlaceKind.Rail) return 0xc8b5e6;
            if (place.Kind == TradePlaceKind.Barter || place.Kind == TradePlaceKind.Metro) return 0x85d9bf;
            if (place.Kind == TradePlaceKind.Supplies) return 0xbad68a;
            return 0xffcb73;
        }
        private static Rectangle FindWorkButton(Rectangle field) {
            return new Rectangle(field.Right + 21, field.Y + 106, 149, 25);
        }
        /// <summary>
        /// Builds an open Work-kind entry for the work office. It is made on demand and is not
        /// taken from Game.TradePlaces.
        /// </summary>
        private TradePlace WorkMapEntry() {
            return new TradePlace(SouthDistrict.WorkOffice, "锦河人力市场", "接取工作、结算工资",
                                  TradePlaceKind.Work, true);
        }
        private static Rectangle TradeDirectoryButton(Rectangle field) {
            return new Rectangle(field.Right + 21, field.Y + 135, 149, 27);
        }
        /// <summary>
        /// Lays rows out in columns of six: i / 6 picks the column and i % 6 the row, at a 52-pixel
        /// pitch. For example, i = 7 lands in column 1, row 1, at Y+132.
        /// </summary>
        private static Rectangle TradeDirectoryRow(Rectangle frame, int i) {
            int width = (frame.Width - 68) / 2;
            return new Rectangle(frame.X + 26 + i / 6 * (width + 16), frame.Y + 80 + i % 6 * 52, width, 44);
        }
        /// <summary>
        /// Only places whose projection falls inside the field get a marker; mini maps use size 3
        /// and full maps size 5.
        /// </summary>
        private void DrawTradeMarkers(Graphics g, Rectangle field, PointF origin, int width, int height,
                                      bool mini) {
            foreach (TradePlace place in Game.TradePlaces()) {
                PointF point = ChartPoint(field, origin, World.Middle(place.Cell), width, height);
                if (!field.Contains(Point.Round(point))) continue;
                DrawTradeMarker(g, point, place, mini ? 3.0f : 5.0f);
            }
        }
        /// <summary>
        /// Freight and rail places are drawn as diamonds and all others as squares. Each shape is
        /// drawn as a dark outline one pixel larger, then the fill colour on top. For the diamond,
        /// the shared graphicsDiamond points are overwritten on each call and each vertex is pulled
        /// in by one pixel for the fill. Squares of size 5 or more also get a dark bar and a short
        /// stub below it.
        /// </summary>
        private void DrawTradeMarker(Graphics g, PointF point, TradePlace place, float size) {
            int fill = TradeColor(place);
            if (place.Kind == TradePlaceKind.Freight || place.Kind == TradePlaceKind.Rail) {
                graphicsDiamond[0] = new PointF(point.X, point.Y - size - 1);
                graphicsDiamond[1] = new PointF(point.X + size + 1, point.Y);
                graphicsDiamond[2] = new PointF(point.X, point.Y + size + 1);
                graphicsDiamond[3] = new PointF(point.X - size - 1, point.Y);
                g.FillPolygon(BrushOf(0x362b23), graphicsDiamond);
                graphicsDiamond[0].Y += 1; graphicsDiamond[1].X -= 1;
                graphicsDiamond[2].Y -= 1; graphicsDiamond[3].X += 1;
                g.FillPolygon(BrushOf(fill), graphicsDiamond);
            } else {
                g.FillRectangle(BrushOf(0x362b23), point.X - size - 1, point.Y - size - 1, 2 * size + 2, 2 * size + 2);
                g.FillRectangle(BrushOf(fill), point.X - size, point.Y - size, 2 * size, 2 * size);
                if (size >= 5) {
                    g.FillRectangle(BrushOf(0x57422d), point.X - size, point.Y - 1, 2 * size, 1);
                    g.FillRectangle(BrushOf(0x57422d), point.X - 1, point.Y + 1, 2, size - 1);
                }
            }
        }
        /// <summary>
        /// Returns the place whose survey-map projection is nearest the cursor within a squared
        /// distance of 85, about 9.2 pixels. It uses SurveyOrigin and SurveyPoint rather than
        /// ChartPoint. Because the test rejects only larger distances, a later place at an equal
        /// distance replaces an earlier one. It returns null outside the field or when nothing is
        /// close enough.
        /// </summary>
        private TradePlace? TradeAtMapPoint(Rectangle field, Point cursor) {
            if (!field.Contains(cursor)) return null;
            Point origin = SurveyOrigin();
            float best = 85;
            TradePlace? nearest = null;
            foreach (TradePlace place in Game.TradePlaces()) {
                PointF point = SurveyPoint(field, origin, World.Middle(place.Cell));
                if (!field.Contains(Point.Round(point))) continue;
                float distance = SurvivalGame.DistanceSquared(cursor, point);
                if (distance > best) continue;
                best = distance; nearest = place;
            }
            return nearest;
        }
        private void DrawTradeTooltip(Graphics g, Rectangle field, TradePlace place) {
            // The tooltip is wide enough for the longer of the name and status lines, plus 24
            // pixels of padding.
            float width = Math.Max(g.MeasureString(place.Name, labelFont).Width,
                                   g.MeasureString(place.Status, smallFont).Width) + 24;
            float x = Math.Min(field.Right - width - 2, Math.Max(field.Left + 2, mouse.X + 12));
            // The tooltip goes above the cursor when 53 pixels of room remain above it inside the
            // field; otherwise it goes below.
            float y = mouse.Y - 53 >= field.Top ? mouse.Y - 53 : mouse.Y + 12;
            Rectangle tooltip = new Rectangle((int)x, (int)y, (int)width, 47);
            Panel(g, tooltip, 0x382c24, TradeColor(place));
            Write(g, place.Name, labelFont, Cream, tooltip.X + 9, tooltip.Y + 2);
            Write(g, place.Status, smallFont, Gold, tooltip.X + 9, tooltip.Y + 25);
        }
        /// <summary>
        /// With center set, opens the map and places its origin 38 cells left of the place and half
        /// of MapHeight above it, passed through BoundedMap. In every case it marks a manual route
        /// to the cell and puts the place's name and status in packNotice.
        /// </summary>
        private void NavigateTrade(TradePlace place, bool center) {
            if (center) {
                SetOverlay(Overlay.Map);
                Game.AtlasOrigin = BoundedMap(place.Cell.X - 38f, place.Cell.Y - MapHeight / 2f);
            }
            Game.MarkManualRoute(place.Cell);
            packNotice = place.Name + " · " + place.Status;
        }
        private void DrawTradeDirectory(Graphics g, Rectangle frame) {
            int total = 0;
            foreach (TradePlace place in Game.TradePlaces()) {
                // The running count gives each place its overall index; subtracting the page start
                // keeps only this page's places. With a page size of 12, on page 1 the fifteenth
                // place (index 14) gets visible index 2.
                int visible = total++ - tradePage * TradePageSize;
                if (visible < 0 || visible >= TradePageSize) continue;
                Rectangle row = TradeDirectoryRow(frame, visible);
                // The row under the mouse is drawn lighter as hover feedback.
                Panel(g, row, row.Contains(mouse) ? 0x634938 : 0x47362b, 0x826449);
                DrawTradeMarker(g, new PointF(row.X + 16, row.Y + 20), place, 5.0f);
                Write(g, place.Name, labelFont, Cream, row.X + 30, row.Y + 3);
                Write(g, place.Status, smallFont, Gold, row.X + 31, row.Y + 23);
            }
            DrawMenuButton(g, PageControl(frame), string.Format("翻页 · {0}/{1}", tradePage + 1, TradePages));
            Write(g, "点击地点，在地图上查看路线。", smallFont, Cream, frame.X + 26, frame.Bottom - 39);
        }
        private void TradeDirectoryClick(Rectangle frame, Point at) {
            if (PageControl(frame).Contains(at)) {
                // The page button only moves forward and wraps from the last page back to the
                // first.
                tradePage = (tradePage + 1) % TradePages;
                return;
            }
            int total = 0;
            foreach (TradePlace place in Game.TradePlaces()) {
                // Numbering matches DrawTradeDirectory exactly, so the row clicked is the place
                // that was drawn there; it then opens the map centred on that place.
                int visible = total++ - tradePage * TradePageSize;
                if (visible < 0 || visible >= TradePageSize) continue;
                if (TradeDirectoryRow(frame, visible).Contains(at)) { NavigateTrade(place, true); return; }
            }
        }
        /// <summary>
        /// Refused while a dialogue is open. Each time it opens it clears the notice and reloads
        /// every slot from disk.
        /// </summary>
        private void OpenProfiles() {
            if (Game.IsDialogueOpen) return;
            SetOverlay(Overlay.Profiles);
            profileNotice = "";
            RefreshProfiles();
        }
        private void RefreshProfiles() {
            // checkpoints and damagedProfiles share slot indexes: each Load fills the slot's
            // checkpoint and sets its damaged flag through the out parameter.
            for (int slot = 0; slot < checkpoints.Length; slot++)
                checkpoints[slot] = profiles.Load(slot, out damagedProfiles[slot]);
        }
        private static Rectangle ProfileRow(Rectangle frame, int slot) {
            // Rows start at Y+105, 93 pixels apart and 82 tall, matching the spacing of the road
            // menu rows.
            return new Rectangle(frame.X + 28, frame.Y + 105 + slot * 93, frame.Width - 56, 82);
        }
        private static Rectangle ProfileAction(Rectangle row, bool copy) {
            // The two action buttons stack at the row's right edge: the copy button at Y+43 and
            // the other at Y+10.
            return new Rectangle(row.Right - 123, row.Y + (copy ? 43 : 10), 110, 29);
        }
    }
}
