/*
 * Renders the game window's indoor scenes, dialogue box, toasts and menus, and routes keys and
 * menu clicks to the game and the overlays. Every draw call takes its brushes from one per-color
 * cache that the window owns and releases in Dispose. HandleControl settles a key in a fixed
 * order: a pending rebind takes it first, then Escape, then the global shortcuts, then keys for
 * the open overlay, and finally the in-world actions. The settings, tutorial and journal overlays
 * share their button layout helpers between drawing and clicking, so a button is drawn exactly
 * where its click is tested.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Picks the first text that applies: a chapter that has started and is not finished, then
        /// an expedition objective, then the text for the current quest stage. For the
        /// ReturnToChief stage, the text changes when the pack cannot take 8 wood, because the
        /// reward is handed over as wood.
        /// </summary>
        private static string QuestText(SurvivalGame game)
        {
            if (game.FieldStep > 0 && !game.ChapterFinished)
                return game.ChapterTitle + " · " + game.ChapterOrder;
            if (game.ExpeditionObjective != null) return game.ExpeditionObjective;
            switch (game.Task)
            {
                case Quest.WaitForDawn: return "待天亮后开始采集木材";
                case Quest.Gather: return $"日落前建造篝火 · 木材 {game.Collected}/10";
                case Quest.SurviveNight: return game.IsNight ? "守过第一夜 · 06:00 回村" : "备好木柴 · 等待日落";
                case Quest.ReturnToChief:
                    return game.Pack.CanAdd(Item.Wood, 8) ? "天亮了 · 回红土村见村长" : "背包需留出 8 木材的空间领奖";
                case Quest.ExploreRiver: return "沿东边小路过桥 · 前往河东营地";
                case Quest.Completed: return "探索完成 · 已发现河东营地";
                case Quest.Failed: return "任务失败 · 日落后可继续探索";
                default: return "沿着红土小径向北，前往村落";
            }
        }
        private void DrawDialogue(Graphics graphics)
        {
            var box = DialoguePanel();
            Panel(graphics, box, 14795411, 10055753);
            graphics.FillRectangle(BrushOf(12820852), box.X + 16, box.Y + 17, 80, 117);
            // The portrait bobs up and down by a rounded sine of the clock, so it moves between -2
            // and +2 pixels.
            var bob = (int)Math.Round(Math.Sin(animationClock * 3.1f) * 2f);
            graphics.DrawImage(art.Chief, new Rectangle(box.X + 26, box.Y + 27 + bob, 59, 86));
            Write(graphics, Game.Speaker, labelFont, 6965042, box.X + 115, box.Y + 21);
            var visible = VisibleLine();
            // The line is wrapped inside a rectangle that starts 115 pixels in and stops 27 pixels
            // short of the right edge, leaving room for the portrait on the left.
            graphics.DrawString(visible, bodyFont, BrushOf(InkColor),
                new RectangleF(box.X + 115f, box.Y + 52f, box.Width - 142f, 64f));
            var button = ContinueButton();
            graphics.FillRectangle(BrushOf(button.Contains(mouse) ? 7754042 : 6177330), button);
            // While the line is still typing out, the same button shows the full text instead of
            // moving on.
            Write(graphics, IsLineTyping ? "显示全文" : "继续", smallFont, Cream, button.X + 15, button.Y + 5);
        }
        private void DrawToast(Graphics graphics, string text)
        {
            // The toast is as wide as its measured text plus 32 pixels of padding, and never
            // narrower than 240 pixels.
            var width = Math.Max(240, (int)graphics.MeasureString(text, labelFont).Width + 32);
            // Over 0.22 seconds after the message appears, the toast rises from 15 pixels low
            // toward its resting place. Once EaseOut returns 1, the offset is 0.
            var slide = (int)((1f - EaseOut((animationClock - messageAt) / 0.22f)) * 15f);
            var box = new Rectangle((ClientSize.Width - width) / 2, ClientSize.Height - 114 + slide, width, 37);
            Panel(graphics, box, 3747112, 9464649);
            Write(graphics, text, labelFont, Cream, box.X + 14, box.Y + 7);
        }
        /// <summary>
        /// Fills the whole rectangle with the border color and then the 2-pixel inset with the
        /// surface color, which leaves a 2-pixel frame. Rectangle is a struct, so Inflate changes
        /// only the local copy, not the caller's value.
        /// </summary>
        private void Panel(Graphics graphics, Rectangle bounds, int surface, int border)
        {
            graphics.FillRectangle(BrushOf(border), bounds);
            bounds.Inflate(-2, -2);
            graphics.FillRectangle(BrushOf(surface), bounds);
        }
        private void Write(Graphics graphics, string text, Font font, int color, float x, float y)
            => graphics.DrawString(text, font, BrushOf(color), x, y);
        /// <summary>
        /// Brushes are cached per color and owned by the cache. Callers must not dispose the brush
        /// they get back, because Dispose releases every cached brush once.
        /// </summary>
        private SolidBrush BrushOf(int color)
        {
            if (!brushes.TryGetValue(color, out var brush))
            {
                brush = new SolidBrush(Artwork.ColorOf(color));
                brushes.Add(color, brush);
            }
            return brush;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing from the game's events keeps the game from calling back into a
                // form that has been disposed.
                Game.Feedback -= OnFeedback;
                Game.DawnCheckpoint -= SaveAtDawn;
                timer.Dispose(); speaker?.Dispose(); art.Dispose(); titleFont.Dispose(); labelFont.Dispose(); smallFont.Dispose();
                bodyFont.Dispose(); mapTexture?.Dispose(); miniTexture?.Dispose(); albumPreview?.Dispose(); foreach (var pen in pens.Values) pen.Dispose();
                foreach (var brush in brushes.Values) brush.Dispose();
            }
            base.Dispose(disposing);
            // The icon is released only when disposing, and only after the base form has finished
            // its own disposal.
            if (disposing) gameIcon?.Dispose();
        }
        private void DrawInterior(Graphics graphics)
        {
            var plan = RoomPlan.For(Game.Room.Role);
            // The floor is a grid of 12 by 8 cells. The scale is the largest cell size that fits
            // both dimensions after margins of 140 and 173 pixels. For example, a 1280x720 client
            // gives min(1140/12, 547/8) = 68.375. The floor is then 820.5 pixels wide with its
            // left edge at 229.75, and its top at 86.5 + 22 = 108.5.
            var scale = Math.Min((ClientSize.Width - 140f) / 12f, (ClientSize.Height - 173f) / 8f);
            var left = (ClientSize.Width - 12f * scale) / 2f;
            var floor = new RectangleF(left, (ClientSize.Height - 8f * scale) / 2f + 22f, 12f * scale, 8f * scale);
            graphics.Clear(Artwork.ColorOf(0x272822));
            var walls = Rectangle.Round(RectangleF.Inflate(floor, 17f, 18f));
            Panel(graphics, walls, 0x4c392a, 0x986f4f);
            graphics.FillRectangle(BrushOf(plan.FloorColor), floor);
            using (var grout = new Pen(Faded(0x402e23, .2f), 1f))
            {
                // The loop variables are integers compared against floats, so they draw the 11
                // inner column lines and the 7 inner row lines, without the outer edges.
                for (var column = 1; column < 12f; column++)
                    graphics.DrawLine(grout, floor.X + column * scale, floor.Top, floor.X + column * scale, floor.Bottom);
                for (var row = 1; row < 8f; row++)
                    graphics.DrawLine(grout, floor.Left, floor.Y + row * scale, floor.Right, floor.Y + row * scale);
            }
            // The door is centred on the bottom wall and is 1.45 cells wide. Its dark opening
            // reaches 20 pixels below the floor, and a 4-pixel strip is drawn just above it.
            var doorWidth = scale * 1.45f;
            graphics.FillRectangle(BrushOf(0x312920), floor.X + floor.Width / 2f - doorWidth / 2f, floor.Bottom - 4f, doorWidth, 24f);
            graphics.FillRectangle(BrushOf(0xcfaa6c), floor.X + floor.Width / 2f - doorWidth / 2f, floor.Bottom - 6f, doorWidth, 4f);
            // Two windows sit at 19% and 74% of the floor width on the top wall, and their panes
            // change color at night.
            for (var index = 0; index < 2; index++)
            {
                var x = floor.X + floor.Width * (.19f + index * .55f);
                graphics.FillRectangle(BrushOf(0x3f3328), x, floor.Y - 11f, 36f, 16f);
                graphics.FillRectangle(BrushOf(Game.IsNight ? 0x405469 : 0xcaab78), x + 3f, floor.Y - 9f, 30f, 11f);
            }
            // The first pass draws only rugs, so they lie under everything else. Room 64 skips
            // furniture in both passes.
            foreach (var item in plan.Furniture)
            {
                if (Game.Room.Id == 64 || item.Kind != FurnitureKind.Rug) continue;
                DrawFurniture(graphics, floor, scale, item);
            }
            // While bit 0 of RestRepairs is clear, a rest stop shows two dark cracks running down
            // from the top wall.
            if (Game.Room.Role == HouseRole.RestStop && (Game.RestRepairs & 1) == 0)
            {
                using var hole = new Pen(Faded(0x40352a, .82f), 4f);
                graphics.DrawLine(hole, floor.X + floor.Width * .23f, floor.Top, floor.X + floor.Width * .21f, floor.Top + 18f);
                graphics.DrawLine(hole, floor.X + floor.Width * .76f, floor.Top, floor.X + floor.Width * .79f, floor.Top + 20f);
            }
            DrawLodgeFurniture(graphics, floor, scale);
            var service = RoomPoint(floor, scale, plan.Service);
            // The counter counts as staffed for rooms with rail goods, for room 34, for rooms 18
            // and 29 in the named story states, for story-staffed counters, or when the village
            // schedule marks the resident as not visible. A resident is drawn only if the room
            // also has one and is not room 64.
            var counterStaffed = RailDistrict.Goods(Game.Room.Id) != null || Game.Room.Id == 34 || (Game.Room.Id == 18 && Game.CanneryStopped) || (Game.Room.Id == 29 && Game.Shutdown == 2) || Game.StoryCounterStaffed(Game.Room) || !VillageLife.Get(Game.Room, Game.Hour, Game.Map.VillageBridgeOpen, Game.DenProgress == 5).Visible;
            var serviceSprite = Game.Room.Role == HouseRole.Chief ? art.Chief : art.Villager(Game.Room.Role);
            var villageNPC = Game.Room.Id != 64 && counterStaffed && VillageLife.HasResident(Game.Room);
            if (!villageNPC)
            {
                // When no resident is drawn, a small marker ellipse shows the service spot
                // instead.
                graphics.FillEllipse(BrushOf(0xe4c687), service.X - 3f, service.Y - 2f, 6f, 4f);
            }
            var player = RoomPoint(floor, scale, Game.IndoorPosition);
            // The walk frame cycles through 1 to 4 as distance grows, and is 0 when standing
            // still. For example, walkDistance 1.0 gives (int)2.4 = 2, then 2 % 4 = 2, so frame 3.
            var step = moving ? 1 + (int)(walkDistance * 2.4f) % 4 : 0;
            var playerSprite = new Prop(player, PlayerSprite(step));
            var npcSprite = new Prop(service, serviceSprite);
            // When a resident stands higher on the floor than the player, the resident becomes
            // front and the player back.
            var front = villageNPC && service.Y < player.Y ? npcSprite : playerSprite;
            var back = villageNPC && service.Y < player.Y ? playerSprite : npcSprite;
            var frontDrawn = false;
            // With no resident, back counts as already drawn, so only front (the player) is ever
            // placed.
            var backDrawn = !villageNPC;
            // This is painter's ordering. Each prop is drawn just before the first piece of
            // furniture whose bottom edge lies below the prop's Depth, so lower furniture overlaps
            // it. Props that never meet such a piece are drawn after the loop.
            foreach (var item in plan.Furniture)
            {
                if (Game.Room.Id == 64 || item.Kind == FurnitureKind.Rug) continue;
                // At a rest stop, furniture kinds that RestFurnitureAvailable rejects for the
                // current RestRepairs are left out.
                if (Game.Room.Role == HouseRole.RestStop && !RoomPlan.RestFurnitureAvailable(item.Kind, Game.RestRepairs)) continue;
                var layer = floor.Y + item.Bounds.Bottom * scale;
                if (!frontDrawn && front.Depth < layer) { DrawProp(graphics, front, null); frontDrawn = true; }
                if (!backDrawn && back.Depth < layer) { DrawProp(graphics, back, null); backDrawn = true; }
                DrawFurniture(graphics, floor, scale, item);
            }
            if (!frontDrawn) DrawProp(graphics, front, null);
            if (!backDrawn) DrawProp(graphics, back, null);
            // The night shade covers the whole floor, including the furniture and figures already
            // drawn on it.
            if (Game.IsNight) using (var shade = new SolidBrush(Faded(0x302b3a, .2f)))
                graphics.FillRectangle(shade, floor);
        }
        /// <summary>
        /// Converts a position in grid cells to pixels. For example, cell (6, 4) at scale 50 lands
        /// 300 and 200 pixels from the floor's top-left corner.
        /// </summary>
        private static PointF RoomPoint(RectangleF floor, float scale, PointF cell)
            => new PointF(floor.X + cell.X * scale, floor.Y + cell.Y * scale);
        private void DrawFurniture(Graphics graphics, RectangleF floor, float scale, Furniture item)
        {
            var bounds = item.Bounds;
            // Furniture bounds are stored in grid cells and converted to pixels here, in the same
            // way as RoomPoint.
            bounds = new RectangleF(floor.X + bounds.X * scale, floor.Y + bounds.Y * scale, bounds.Width * scale, bounds.Height * scale);
            if (item.Kind == FurnitureKind.Rug)
            {
                // A rug is drawn as a border, an inner field inset by 5 pixels, and a thread
                // outline inset 4 more pixels. It has no shadow, unlike the other pieces.
                graphics.FillRectangle(BrushOf(0x694937), bounds);
                bounds.Inflate(-5f, -5f);
                graphics.FillRectangle(BrushOf(0xa37855), bounds);
                using var thread = new Pen(Artwork.ColorOf(0xcaa671), 2f);
                graphics.DrawRectangle(thread, bounds.X + 4f, bounds.Y + 4f, bounds.Width - 8f, bounds.Height - 8f);
                return;
            }
            // Other pieces get a shadow offset by 4 and 6 pixels, then the body, then a top
            // surface inset by 3 pixels. The stove's top uses a different color.
            graphics.FillRectangle(BrushOf(0x50392a), bounds.X + 4f, bounds.Y + 6f, bounds.Width, bounds.Height);
            graphics.FillRectangle(BrushOf(0x604330), bounds);
            graphics.FillRectangle(BrushOf(item.Kind == FurnitureKind.Stove ? 0x76665c : 0xa1714c), bounds.X + 3f, bounds.Y + 3f, bounds.Width - 6f, bounds.Height - 6f);
            switch (item.Kind)
            {
                case FurnitureKind.Bed:
                    graphics.FillRectangle(BrushOf(0x7a8c76), bounds.X + 5f, bounds.Y + 10f, bounds.Width - 10f, bounds.Height - 15f);
                    graphics.FillRectangle(BrushOf(0xdfc89a), bounds.X + 11f, bounds.Y + 7f, bounds.Width - 22f, bounds.Height * .19f);
                    break;
                case FurnitureKind.Stove:
                    graphics.FillEllipse(BrushOf(0x41332c), bounds.X + 8f, bounds.Y + 7f, bounds.Width * .47f, bounds.Height * .71f);
                    // The flame color switches every 1/7 second, because the integer part of
                    // clock×7 alternates between even and odd.
                    graphics.FillEllipse(BrushOf((int)(animationClock * 7f) % 2 == 0 ? 0xf2ad65 : 0xd38147), bounds.X + 13f, bounds.Y + 13f, bounds.Width * .36f, bounds.Height * .49f);
                    break;
                case FurnitureKind.Shelf:
                case FurnitureKind.Crates:
                case FurnitureKind.Books:
                    // Shelves, crates and books share one look: a ledge every 20 pixels down the
                    // piece, with four alternating items on each ledge, each at most 10 pixels
                    // wide.
                    for (var y = bounds.Y + 9f; y < bounds.Bottom - 12f; y += 20f)
                    {
                        graphics.FillRectangle(BrushOf(0x6d4b36), bounds.X + 5f, y + 10f, bounds.Width - 10f, 4f);
                        for (var book = 0; book < 4; book++)
                            graphics.FillRectangle(BrushOf(book % 2 == 0 ? 0xc39a68 : 0x7c8a69), bounds.X + 7f + book * (bounds.Width - 12f) / 4f, y, Math.Min(10f, (bounds.Width - 19f) / 4f), 9f);
                    }
                    break;
                case FurnitureKind.Table:
                    graphics.FillRectangle(BrushOf(0xd0b681), bounds.X + 13f, bounds.Y + 10f, bounds.Width / 3f, bounds.Height / 2f);
                    graphics.FillEllipse(BrushOf(0x799275), bounds.Right - 29f, bounds.Y + 9f, 15f, 13f);
                    break;
                case FurnitureKind.Chest:
                    graphics.FillRectangle(BrushOf(0xc6a371), bounds.X + bounds.Width * .45f, bounds.Y + 5f, 7f, bounds.Height - 10f);
                    break;
                case FurnitureKind.Loom:
                    graphics.FillRectangle(BrushOf(0x594738), bounds.X + 8f, bounds.Y + 11f, bounds.Width - 16f, bounds.Height - 22f);
                    for (var thread = 1; thread <= 12; thread++)
                        graphics.FillRectangle(BrushOf(thread % 3 == 0 ? 0xc18762 : 0xdcc69b), bounds.X + bounds.Width * thread / 13f, bounds.Y + 20f, 2f, bounds.Height - 40f);
                    // The shuttle swings by up to a third of the loom's width, but only between
                    // hours 8 and 17. At other hours it rests in the centre.
                    var thrum = Game.Hour >= 8f && Game.Hour < 17f && (item.Kind != FurnitureKind.Conveyor || !Game.CanneryStopped) ? (float)Math.Sin(animationClock * 9f) * (bounds.Width / 3f) : 0f;
                    graphics.FillRectangle(BrushOf(0xe1a766), bounds.X + bounds.Width * .5f + thrum - 8f, bounds.Y + bounds.Height * .5f, 16f, 7f);
                    break;
                case FurnitureKind.Conveyor:
                    graphics.FillRectangle(BrushOf(0x4b5653), bounds.X + 12f, bounds.Y + 7f, bounds.Width - 24f, bounds.Height - 15f);
                    for (var roller = 0; roller < 5; roller++)
                    {
                        // Rollers advance 31 pixels per second between hours 8 and 17 unless the
                        // cannery is stopped.
                        var movement = Game.Hour >= 8f && Game.Hour < 17f && (item.Kind != FurnitureKind.Conveyor || !Game.CanneryStopped) ? animationClock * 31f : 0f;
                        var cycle = bounds.Height - 25f;
                        // Positions wrap within the cycle. For example, with a height of 125 the
                        // cycle is 100 and the rollers are spaced 20 apart; at movement 50, roller
                        // 0 sits at 10 + 50 = 60 pixels from the top.
                        var y = bounds.Y + 10f + (roller * cycle / 5f + movement) % cycle;
                        graphics.FillRectangle(BrushOf(0xa5aea1), bounds.X + bounds.Width * .4f, y, bounds.Width * .22f, 13f);
                        graphics.FillRectangle(BrushOf(0xc88a64), bounds.X + bounds.Width * .4f, y + 3f, bounds.Width * .22f, 6f);
                    }
                    break;
            }
        }
        private void HandleControl(Keys key)
        {
            // While a rebind is pending, every key goes to it: Escape cancels it, and an invalid
            // key keeps it waiting. The rebind is cleared only when Rebind accepts the key, and it
            // stays usable for this session even if Save fails.
            if (rebinding.HasValue)
            {
                if (key == Keys.Escape) { rebinding = null; settingsNotice = "已取消改键。"; }
                else if (!controls.Rebind(rebinding.Value, key)) settingsNotice = "请选择一个有效的键。";
                else { settingsNotice = controls.Save() ? "键位已保存。重复的键会和原动作交换。" : "键位本局可用，写入失败。"; rebinding = null; }
                return;
            }
            if (key == Keys.Escape)
            {
                // Escape undoes one thing at a time, in this order: an active earth tool (only
                // when no overlay is open), then a placement, then opening settings, and otherwise
                // closing the current overlay.
                if (Game.EarthTool != EarthMode.Off && overlay == Overlay.None) Game.SetEarthTool(EarthMode.Off);
                else if (Game.Placing) Game.CancelPlacement();
                else if (overlay == Overlay.None) SetOverlay(Overlay.Settings);
                else CloseOverlay();
                return;
            }
            // These overlays take only Escape. All other keys stop here.
            if (overlay == Overlay.Settings || overlay == Overlay.Tutorial || overlay == Overlay.Profiles) return;
            if (key == Keys.F7 && overlay == Overlay.None && !Game.IsDialogueOpen) { Game.OpenActivity(ActivityKind.FrontierIndex); return; }
            if (key == Keys.F8 && overlay == Overlay.None && !Game.IsDialogueOpen) { Game.OpenActivity(ActivityKind.FrontierEarth); return; }
            if (key == Keys.F2 && overlay == Overlay.None && !Game.IsDialogueOpen) { CaptureExpeditionPhoto(); return; }
            if (key == Keys.F6 && (overlay == Overlay.None || overlay == Overlay.Activities) && !Game.IsDialogueOpen)
            {
                if (overlay == Overlay.Activities && Game.Activity == ActivityKind.Album) SetOverlay(Overlay.None);
                else Game.OpenActivity(ActivityKind.Album);
                return;
            }
            if (key == Keys.Tab && (overlay == Overlay.None || overlay == Overlay.Weapons)) { ToggleOverlay(Overlay.Weapons); return; }
            if (key == Keys.F3 && overlay == Overlay.None && (Game.OnTram || Game.OnMetro)) { Game.RotateCabinView(); return; }
            if (key == Keys.F4 && overlay == Overlay.None && (Game.OnTram || Game.OnMetro)) { Game.ToggleCabinView(); return; }
            // Cook is checked before the kitchen guard, so the Cook key still acts while the
            // kitchen overlay is open.
            if (controls.Matches(Control.Cook, key)) { if (!Game.MetroInterior) OpenKitchen(); return; }
            if (overlay == Overlay.Kitchen) return;
            if (controls.Matches(Control.Tutorial, key)) { OpenTutorial(overlay); return; }
            // Saving is refused while a card stake is pending. Either way, the resulting game
            // message is copied to the pack notice.
            if (controls.Matches(Control.Save, key)) { if (Game.CasinoStake > 0) Game.ReportActivityMessage("请先结算这局牌再存档。"); else Game.SaveExpedition(); packNotice = Game.Message; return; }
            if (controls.Matches(Control.Map, key)) { ToggleOverlay(Overlay.Map); return; }
            if (controls.Matches(Control.Bag, key)) { ToggleOverlay(Overlay.Backpack); return; }
            if (controls.Matches(Control.Journal, key)) { ToggleOverlay(Overlay.Tasks); return; }
            if (controls.Matches(Control.Trade, key)) { if (!Game.MetroInterior) OpenVillageMarket(); return; }
            // While any other overlay is open, only that overlay's own keys get through. Nothing
            // further down is reached.
            if (overlay != Overlay.None)
            {
                if (overlay == Overlay.Map && key == Keys.Home) CenterMap();
                else if (overlay == Overlay.Backpack && controls.Matches(Control.Interact, key)) UseSelectedItem();
                else if (overlay == Overlay.Journal && (key == Keys.Prior || key == Keys.Next)) PageJournal(key == Keys.Prior ? -1 : 1);
                return;
            }
            // Interact reaches the dialogue only when no overlay is open.
            if (controls.Matches(Control.Interact, key)) { ContinueDialogue(); return; }
            // On a frontier vehicle or inside the metro, only Restart gets past this point.
            if (Game.OnFrontierVehicle && !controls.Matches(Control.Restart, key)) return;
            if (Game.MetroInterior && !controls.Matches(Control.Restart, key)) return;
            if (controls.Matches(Control.Feed, key)) { Game.FeedFire(); return; }
            if (controls.Matches(Control.Restart, key)) { OpenProfiles(); return; }
            if (controls.Matches(Control.Track, key)) { Game.InspectTracks(); return; }
            if (controls.Matches(Control.Fish, key)) Game.ToggleFishing();
        }
        private void OpenTutorial(Overlay returnTo)
        {
            // Remembers where closing the tutorial should return to, whether settings or the game.
            tutorialReturn = returnTo;
            SetOverlay(Overlay.Tutorial);
        }
        private void CloseOverlay()
        {
            if (overlay == Overlay.Tutorial)
            {
                // The first time the tutorial is closed, it is marked as seen and saved.
                if (!controls.TutorialSeen) { controls.TutorialSeen = true; controls.Save(); }
                SetOverlay(tutorialReturn);
            }
            else if (overlay == Overlay.TradeDirectory) SetOverlay(Overlay.Map);
            else if (overlay != Overlay.Profiles || activeSlot >= 0) SetOverlay(Overlay.None);
            rebinding = null;
        }
        /// <summary>
        /// Lays the controls out in two columns of 11 rows, 27 pixels apart. For example, index 13
        /// goes in column 1, row 2, at frame.Y + 63 + 54.
        /// </summary>
        private static Rectangle ControlButton(Rectangle frame, int index)
            => new Rectangle(frame.X + 26 + index / 11 * ((frame.Width - 34) / 2), frame.Y + 63 + index % 11 * 27, (frame.Width - 66) / 2, 25);
        /// <summary>
        /// Four action buttons across the bottom of the frame. Index 0 is the leftmost.
        /// </summary>
        private static Rectangle SettingAction(Rectangle frame, int action)
            => new Rectangle(frame.X + 26 + action * ((frame.Width - 48) / 4), frame.Bottom - 58, (frame.Width - 66) / 4, 33);
        private static Rectangle TutorialContinue(Rectangle frame) => new Rectangle(frame.Right - 201, frame.Bottom - 61, 175, 36);
        private static Rectangle JournalButton(Rectangle frame, bool next) => new Rectangle(frame.Right - (next ? 121 : 223), frame.Bottom - 50, 92, 28);
        /// <summary>
        /// Uses the same rectangle helpers as the drawing code, so each click matches what is
        /// drawn. The audio controls are tested before the key buttons.
        /// </summary>
        private void MenuMouseDown(Rectangle frame, Point location)
        {
            if (overlay == Overlay.Tutorial)
            {
                if (TutorialContinue(frame).Contains(location)) CloseOverlay();
                return;
            }
            if (overlay == Overlay.Journal)
            {
                if (JournalButton(frame, false).Contains(location)) PageJournal(-1);
                else if (JournalButton(frame, true).Contains(location)) PageJournal(1);
                return;
            }
            if (ClickAudioControls(frame, location)) return;
            for (var index = 0; index < InputSettings.Count; index++)
            {
                // Clicking a control button starts a rebind for that control. The next key press
                // then goes to the rebind branch of HandleControl.
                if (ControlButton(frame, index).Contains(location)) { rebinding = (Control)index; settingsNotice = "按下新的键，Esc 取消。"; return; }
            }
            if (SettingAction(frame, 0).Contains(location)) OpenTutorial(Overlay.Settings);
            else if (SettingAction(frame, 1).Contains(location)) { controls.ResetKeys(); settingsNotice = controls.Save() ? "已恢复默认键位。" : "已恢复本局键位，写入失败。"; }
            else if (SettingAction(frame, 2).Contains(location)) OpenProfiles();
            else if (SettingAction(frame, 3).Contains(location)) Close();
        }
        private void DrawMenuButton(Graphics graphics, Rectangle rect, string label)
        {
            Panel(graphics, rect, rect.Contains(mouse) ? 0x866346 : 0x553f31, 0x9f7953);
            Write(graphics, label, smallFont, Cream, rect.X + 9, rect.Y + 5);
        }
        private void DrawSettings(Graphics graphics, Rectangle frame)
        {
            for (var index = 0; index < InputSettings.Count; index++)
            {
                var control = (Control)index;
                var rect = ControlButton(frame, index);
                // The control being rebound is highlighted ahead of the hover color.
                Panel(graphics, rect, rebinding == control ? 0x876849 : rect.Contains(mouse) ? 0x6a503b : 0x503b2f, 0x886648);
                Write(graphics, InputSettings.Name(control), smallFont, Cream, rect.X + 11, rect.Y + 6);
                Write(graphics, rebinding == control ? "等待按键…" : controls.Label(control), smallFont, Gold, rect.Right - 96, rect.Y + 6);
            }
            DrawAudioControls(graphics, frame);
            Write(graphics, settingsNotice.Length > 0 ? settingsNotice : "点击动作改键。Esc 为固定设置键；背包内可制作并选取成品。", smallFont, Gold, frame.X + 26, frame.Bottom - 91);
            DrawMenuButton(graphics, SettingAction(frame, 0), "查看新手教程");
            DrawMenuButton(graphics, SettingAction(frame, 1), "恢复默认键位");
            DrawMenuButton(graphics, SettingAction(frame, 2), "打开存档菜单");
            DrawMenuButton(graphics, SettingAction(frame, 3), "退出游戏");
        }
        private void DrawTutorial(Graphics graphics, Rectangle frame)
        {
            var left = frame.X + 30;
            var y = frame.Y + 77;
            var titles = new[] { "移动与交互", "生存与建造", "探索与记录", "穿戴、烹饪与追踪" };
            // The texts are built from the current key labels, so they show any rebinding. The
            // F-keys are written out as fixed keys.
            var bodies = new[]
            {
                $"{controls.Label(Control.Up)} / {controls.Label(Control.Left)} / {controls.Label(Control.Down)} / {controls.Label(Control.Right)} 移动。靠近屋门按 {controls.Label(Control.Interact)} 进去，回到门口按同一键离开。按住 {controls.Label(Control.Sprint)} 奔跑。走入深水即可游泳，上岸后恢复体力。",
                $"左键采集木材。按 {controls.Label(Control.Bag)} 打开工作台，点成品后左键放置。F8 可挖渠、填方和放石块。右键或 Esc 取消。",
                $"{controls.Label(Control.Map)} 看地图和标注路线，{controls.Label(Control.Journal)} 查看任务。F7 定位远征设施，F2 拍照，F6 打开相册。",
                $"{controls.Label(Control.Trade)} 找商人换装备，背包右键穿戴。{controls.Label(Control.Cook)} 用篝火烹饪，{controls.Label(Control.Track)} 查踪迹，{controls.Label(Control.Fish)} 在钓点抛线和收线。Esc 打开设置。",
            };
            for (var index = 0; index < titles.Length; index++)
            {
                var top = y + index * 76;
                Write(graphics, titles[index], labelFont, Gold, left, top);
                graphics.DrawString(bodies[index], labelFont, BrushOf(Cream), new RectangleF(left, top + 26f, frame.Width - 60f, 43f));
            }
            DrawMenuButton(graphics, TutorialContinue(frame), tutorialReturn == Overlay.Settings ? "返回设置" : "返回游戏");
        }
        /// <summary>
        /// The journal shows 6 entries per page. With 0 entries, (0 - 1) / 6 truncates to 0, giving
        /// one empty page; 13 entries give pages 0 to 2.
        /// </summary>
        private int JournalLastPage => Math.Max(0, (Game.Journal.Count - 1) / EntriesPerPage);
        /// <summary>
        /// Clamps the page to the range 0 to JournalLastPage, so paging past either end does
        /// nothing.
        /// </summary>
        private void PageJournal(int amount) => journalPage = Math.Max(0, Math.Min(JournalLastPage, journalPage + amount));
        private void DrawJournal(Graphics graphics, Rectangle frame)
        {
            var top = frame.Y + 73;
            var left = frame.X + 26;
            // The quest line is highlighted for 0.9 seconds after the quest changes.
            Write(graphics, QuestText(), labelFont, animationClock - questChangedAt < .9f ? 0xffe9a9 : Cream, left, top);
            var lookoutLine = Game.Lookout == TowerTask.Restored ? "北岔瞭望台已修复" : Game.Lookout == TowerTask.Collecting ? $"北岔瞭望台 · 石料 {Game.Pack.Quantity(Item.Stone)}/6 · 绳索 {Game.Pack.Quantity(Item.Rope)}/2" : "北岔瞭望台 · 尚未拜访";
            // A delivery being carried replaces the lookout line.
            if (Game.Delivery == DeliveryTask.Carrying) lookoutLine = "雨夜送药 · 把药包交给河东旅店老板";
            Write(graphics, lookoutLine, smallFont, Gold, left, top + 29);
            if (Game.Journal.Count == 0) Write(graphics, "发现村庄、接领任务或遇到天气变化后，会在这里留下记录。", labelFont, Cream, left, top + 67);
            for (var offset = 0; offset < EntriesPerPage; offset++)
            {
                // Entries are listed newest first. For example, with 13 entries, page 2 shows only
                // index 12 − 12 = 0.
                var index = Game.Journal.Count - 1 - journalPage * EntriesPerPage - offset;
                if (index < 0) break;
                var entry = Game.Journal[index];
                var row = top + 57 + offset * 42;
                graphics.FillRectangle(BrushOf(offset % 2 == 0 ? 0x4e3a2e : 0x46352b), left, row, frame.Width - 52, 38);
                // Day is shown counting from 1, and the time comes from minutes since midnight.
                // For example, Minute 405 shows as 06:45.
                Write(graphics, $"第 {entry.Day} 天 {entry.Minute / 60:00}:{entry.Minute % 60:00}", smallFont, Gold, left + 8, row + 9);
                graphics.DrawString(entry.Text, labelFont, BrushOf(Cream), new RectangleF(left + 130f, row + 5f, frame.Width - 193f, 34f));
            }
            Write(graphics, $"{journalPage + 1} / {JournalLastPage + 1}", smallFont, Gold, left, frame.Bottom - 43);
            // The button that pages back (−1) is labelled with the newer records, and the button
            // that pages forward (+1) with the older ones.
            DrawMenuButton(graphics, JournalButton(frame, false), "更新的记录");
            DrawMenuButton(graphics, JournalButton(frame, true), "更早的记录");
        }

        /// <summary>
        /// Clears only the state that belongs to the activity now open: the dice stake and roll, or
        /// the song choice and its feedback.
        /// </summary>
        private void ResetMetroActivity()
        {
            if (Game.Activity == ActivityKind.CasinoDice) { diceStake = 0; dice = default; }
            if (Game.Activity == ActivityKind.MetroMusic) { metroSong = -1; songDemo = false; songFeedback = ""; }
        }
    }
}
