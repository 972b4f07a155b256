/*
 * Runs the game window: a timer of about 60 ticks per second reads the held keys, advances the
 * SurvivalGame, pumps audio and repaints. Key and mouse events keep a set of held keys and route
 * clicks in priority order: overlays, dialogue, the tram service button, placement and earth
 * tools, revolver aim, then harvesting. Project and Unproject convert between world positions and
 * an isometric screen centred on the player, so a click maps back to a world cell. Painting picks
 * one scene from the location flags, then draws the HUD, effects and any overlay. The backpack
 * panel draws 16 slots, the selected item's name and description, and a use button.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using SelreVio;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        readonly Random festivalRandom = new Random();
        int audioVolume = 100, openedFirst = -1, openedSecond = -1;
        internal readonly FieldMix Audio = new FieldMix();
        readonly List<Cue> effects = new List<Cue>(24);
        float questChangedAt = -10, areaChangedAt = -10, selectedAt = -10;
        float dialogueOpenedAt = -10, dialogueClosedAt = -10, hurtAt = -10, downAt = -10, gestureAt = -10, bannerAt = -10;
        string bannerText = "", previousMessage = "";
        /// <summary>
        /// A value of -1 means no slot is selected or dragged; DrawPack checks for &gt;= 0 before
        /// indexing the pack.
        /// </summary>
        int selectedSlot = -1, draggedSlot = -1;
        string packNotice = "";
        readonly HashSet<Keys> keys = new HashSet<Keys>();
        readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();
        readonly List<Prop> props = new List<Prop>(180);
        readonly List<Campfire> fires = new List<Campfire>();
        readonly List<Prop> walls = new List<Prop>();
        readonly PointF[] diamond = new PointF[4];
        readonly Artwork art = new Artwork();
        /// <summary>
        /// A Windows Forms timer fires on the UI thread, so UpdateGame and painting never run at
        /// the same time and need no locking.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 16 };
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly Font titleFont = new Font("Microsoft YaHei UI", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        readonly Font labelFont = new Font("Microsoft YaHei UI", 16, FontStyle.Regular, GraphicsUnit.Pixel);
        readonly Font smallFont = new Font("Microsoft YaHei UI", 13, FontStyle.Regular, GraphicsUnit.Pixel);
        readonly Font bodyFont = new Font("Microsoft YaHei UI", 21, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// The far off-screen default means hover tests such as slot.Contains(mouse) match nothing
        /// until the pointer enters. OnMouseLeave resets it to this value.
        /// </summary>
        Point mouse = new Point(-1000, -1000);
        string settingsNotice = "";
        int metroSong = -1;
        string songFeedback = "";
        readonly Dictionary<int, Pen> pens = new Dictionary<int, Pen>();
        readonly PointF[] graphicsDiamond = new PointF[4];
        internal SurvivalGame Game { get; private set; }
        readonly SurvivalGame[] checkpoints = new SurvivalGame[3];
        readonly bool[] damagedProfiles = new bool[3];
        int activeSlot = -1;
        string profileNotice = "";

        /// <summary>
        /// A null profile store or null settings is replaced with a default, and playAudio false
        /// leaves speaker null, which UpdateGame checks for. Controls are loaded before StartGame
        /// and OpenProfiles, and the timer starts last, so the first tick already has a Game.
        /// </summary>
        internal GameWindow(bool playAudio = true, ProfileStore profiles = null, InputSettings settings = null)
        {
            Text = "SELREVIO · 荒野远征";
            // The build string is appended to the title only when the informational version
            // attribute exists and is non-empty.
            string build = typeof(GameWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(build)) Text += " · " + build;
            gameIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (gameIcon != null) Icon = gameIcon;
            ClientSize = new Size(1180, 720);
            MinimumSize = new Size(920, 580);
            StartPosition = FormStartPosition.CenterScreen;
            // Double buffering stops flicker from the full redraw each tick. ResizeRedraw repaints
            // on resize because every layout is computed from ClientSize.
            DoubleBuffered = ResizeRedraw = true;
            // KeyPreview lets the form see key events before any focused child control does.
            KeyPreview = true;
            if (playAudio) speaker = new WaveSpeaker();
            this.profiles = profiles ?? new ProfileStore(null);
            controls = settings ?? InputSettings.Load();
            ReadAudioPreference();
            StartGame(null);
            OpenProfiles();
            timer.Tick += delegate { UpdateGame(); };
            timer.Start();
        }

        void UpdateGame()
        {
            double seconds = watch.Elapsed.TotalSeconds;
            // Delta is capped at 0.06 s, so a stall such as dragging the window never gives a
            // large physics step: a 0.5 s gap still advances only 0.06 s.
            float delta = (float)Math.Min(0.06, seconds - previousTime);
            previousTime = seconds;
            int horizontal = (Pressed(Control.Right) ? 1 : 0) - (Pressed(Control.Left) ? 1 : 0);
            int vertical = (Pressed(Control.Down) ? 1 : 0) - (Pressed(Control.Up) ? 1 : 0);
            // Screen directions are turned into world axes. Right alone gives horizontal 1 and
            // vertical 0, so (1,-1), normalised to about (0.707,-0.707); Project maps that straight
            // right on screen. Right and Down together give (2,0), normalised to (1,0).
            PointF input = SurvivalGame.Normalize(new PointF(vertical + horizontal, vertical - horizontal));
            // The position before the update is kept so AdvanceVisuals can compare it with the
            // position after movement.
            PointF before = VisualPlayerPosition();
            // Player input reaches the game only when no overlay is open. The rail service overlay
            // keeps the tram running with zero input and closes itself once the ride ends. Every
            // other overlay pauses Game.Update.
            if (overlay == Overlay.None)
            {
                Game.Sneaking = Pressed(Control.Sneak);
                Game.WantsSprint = Pressed(Control.Sprint);
                Game.Update(delta, input, IsOutsideView);
            }
            else if (overlay == Overlay.RailService)
            {
                if (Game.OnTram) Game.Update(delta, PointF.Empty, IsOutsideView);
                if (!Game.OnTram) SetOverlay(Overlay.None);
            }
            if (overlay != Overlay.Profiles) Game.UpdateRoute();
            AdvanceVisuals(delta, before);
            if (speaker != null) speaker.Pump(Audio);
            Invalidate();
        }

        bool Pressed(Control control)
        {
            // Looks up the key bound to a logical control and checks whether that key is currently
            // held.
            return keys.Contains(controls[control]);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Modifiers are masked off first. Tab, Escape, F7–F8 and every bound key are claimed
            // as input keys so they reach OnKeyDown instead of being used for focus navigation.
            Keys key = NormalizeKey(keyData & Keys.KeyCode);
            return key == Keys.Tab || key == Keys.Escape || key >= Keys.F7 && key <= Keys.F8 ||
                controls.IsBound(key) || base.IsInputKey(keyData);
        }

        static Keys NormalizeKey(Keys key)
        {
            // Left and right Control collapse into ControlKey, so either key matches one binding
            // and a key-up always removes what the key-down added.
            return key == Keys.LControlKey || key == Keys.RControlKey ? Keys.ControlKey : key;
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            base.OnKeyDown(args);
            Keys key = NormalizeKey(args.KeyCode);
            // HashSet.Add returns false while the key is already held, so auto-repeat does not
            // fire HandleControl again; it runs once per physical press.
            if (keys.Add(key)) HandleControl(key);
        }

        protected override void OnKeyUp(KeyEventArgs args)
        {
            keys.Remove(NormalizeKey(args.KeyCode));
            base.OnKeyUp(args);
        }

        protected override void OnDeactivate(EventArgs args)
        {
            // Key-up events go to whichever window gains focus, so held keys are cleared here;
            // otherwise movement would stay stuck on. Any map drag also ends here.
            keys.Clear();
            mapDragging = false;
            base.OnDeactivate(args);
        }

        protected override void OnMouseMove(MouseEventArgs args)
        {
            mouse = args.Location;
            // Panning starts only after the pointer moves more than 4 px (squared distance 16)
            // from the press. Once it has started, every move pans.
            if (overlay == Overlay.Map && mapDragging && (mapPanned || SurvivalGame.DistanceSquared(dragMapStart, mouse) > 16))
            {
                mapPanned = true;
                DragMap(mouse);
            }
            base.OnMouseMove(args);
        }

        protected override void OnMouseLeave(EventArgs args)
        {
            mouse = new Point(-1000, -1000);
            base.OnMouseLeave(args);
        }

        protected override void OnMouseDown(MouseEventArgs args)
        {
            base.OnMouseDown(args);
            // Click priority: an open overlay takes every click, then dialogue, where only the
            // continue button answers. Next come the tram service button, then right-click
            // cancelling placement or the earth tool.
            if (overlay != Overlay.None) { OverlayMouseDown(args); return; }
            if (Game.IsDialogueOpen)
            {
                if (args.Button == MouseButtons.Left && ContinueButton().Contains(args.Location)) ContinueDialogue();
                return;
            }
            if (Game.OnTram && args.Button == MouseButtons.Left && RailServiceButton().Contains(args.Location)) { SetOverlay(Overlay.RailService); return; }
            if (Game.Placing && args.Button == MouseButtons.Right) { Game.CancelPlacement(); return; }
            if (Game.EarthTool != EarthMode.Off && args.Button == MouseButtons.Right) { Game.SetEarthTool(EarthMode.Off); return; }
            if (MiniFrame().Contains(args.Location) || WalletArea.Contains(args.Location)) return;
            // Clicks on the world are ignored indoors, in stations, in vehicles, on the raft, and
            // over the header or toolbar.
            if (Game.Indoors || Game.InRailStation || Game.OnTram || Game.MetroInterior || Game.RaftActive || Game.OnFrontierVehicle || Header().Contains(args.Location) || Toolbar().Contains(args.Location)) return;

            PointF target = Unproject(args.Location);
            // The earth tool is checked before placement. In both modes the player faces the click
            // and the action targets the cell under it.
            if (Game.EarthTool != EarthMode.Off)
            {
                if (args.Button == MouseButtons.Left) { Face(target); Game.ApplyEarthTool(World.Cell(target)); }
                return;
            }
            if (Game.Placing)
            {
                if (args.Button == MouseButtons.Left) { Face(target); Game.Construct(World.Cell(target)); }
                return;
            }
            if (args.Button != MouseButtons.Left) { return; }
            if (Game.HeldWeapon == Item.Revolver)
            {
                // The aim point is worked out from both the screen click and its unprojected world
                // point before the player faces it and fires.
                PointF aimed = AimAtBeast(args.Location, target);
                Face(aimed);
                Game.UseRevolver(aimed);
                return;
            }
            Point cell = World.Cell(target);
            Item instantResource;
            // A click within about 0.28 world units (squared 0.08) of a cell's centre, where that
            // cell holds a tree or resource, targets the ground directly and skips the sprite scan
            // below.
            bool resourceFirst = SurvivalGame.DistanceSquared(target, World.Middle(cell)) < 0.08f && (Game.Map.HasTree(cell) || Game.Map.TryResource(cell, out instantResource));
            // Props are scanned from the end of the list, and the first whose sprite bounds
            // contain the click decides the result.
            for (int i = props.Count - 1; i >= 0 && !resourceFirst; i--)
            {
                Prop prop = props[i];
                if (!prop.Target.HasValue || !SpriteBounds(prop.Screen, prop.Sprite).Contains(args.Location)) continue;
                PointF hit = World.Middle(prop.Target.Value);
                // The target snaps to the prop's cell centre only when the player stands more than
                // about 0.37 units (squared 0.14) from the clicked point. The scan stops at the
                // first hit either way.
                if (SurvivalGame.DistanceSquared(Game.Player, target) > 0.14f) target = hit;
                break;
            }
            Face(target); Game.Harvest(target);
        }

        protected override void OnMouseUp(MouseEventArgs args)
        {
            base.OnMouseUp(args);
            // A left release in the backpack finishes any slot drag at the release point.
            if (overlay == Overlay.Backpack && args.Button == MouseButtons.Left) FinishSlotDrag(args.Location);
            if (args.Button == MouseButtons.Left)
            {
                // A release within 4 px of the press counts as a click, not a pan. A trade point
                // under the cursor wins; otherwise an activity there is marked as a manual route.
                if (overlay == Overlay.Map && mapDragging && !mapPanned && SurvivalGame.DistanceSquared(dragMapStart, args.Location) <= 16)
                {
                    var trading = TradeAtMapPoint(MapField(OverlayFrame()), args.Location);
                    if (trading != null) NavigateTrade(trading.Value, false);
                    else
                    {
                        var activity = ActivityAtMapPoint(MapField(OverlayFrame()), args.Location);
                        if (activity != null) Game.MarkManualRoute(activity.Value.Item1);
                    }
                }
                mapDragging = false;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs args)
        {
            base.OnMouseWheel(args);
            // Scrolling down (negative delta) moves the journal one page forward, and scrolling up
            // moves it back.
            if (overlay == Overlay.Journal) PageJournal(args.Delta < 0 ? 1 : -1);
        }

        PointF Project(PointF position)
        {
            // The isometric projection uses offsets from the player: screen x = (dx −
            // dy)·HalfWidth, screen y = (dx + dy)·HalfHeight. The player sits at 50% of the width
            // and 54% of the height. A point one unit along +X lands HalfWidth right of and
            // HalfHeight below the player.
            float dx = position.X - Game.Player.X, dy = position.Y - Game.Player.Y;
            return new PointF(ClientSize.Width * 0.5f + (dx - dy) * HalfWidth,
                ClientSize.Height * 0.54f + (dx + dy) * HalfHeight);
        }

        PointF Unproject(PointF screen)
        {
            // Inverts Project. With a = dx − dy and b = dx + dy recovered from the screen offsets,
            // dx = (b + a)/2 and dy = (b − a)/2.
            float dx = (screen.X - ClientSize.Width * 0.5f) / HalfWidth;
            float dy = (screen.Y - ClientSize.Height * 0.54f) / HalfHeight;
            return new PointF(Game.Player.X + (dy + dx) * 0.5f, Game.Player.Y + (dy - dx) * 0.5f);
        }

        bool IsOutsideView(PointF position)
        {
            PointF screen = Project(position);
            // The margins reach 90 px past each side and the bottom but only 70 px above the top.
            // Game.Update receives this test as its off-view check.
            return screen.X < -90 || screen.X > ClientSize.Width + 90 || screen.Y < -70 || screen.Y > ClientSize.Height + 90;
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            DrawFrame(args.Graphics);
        }

        internal void DrawFrame(Graphics graphics)
        {
            DrawScene(graphics);
            // Layer order is scene, then HUD and effects (left out on the profile screen), then
            // the overlay on top.
            if (overlay != Overlay.Profiles) { DrawHud(graphics); DrawScreenEffects(graphics); }
            DrawOverlay(graphics);
        }

        void DrawScene(Graphics graphics)
        {
            graphics.Clear(Artwork.ColorOf(Game.Underground ? 0x1D1919 : 0x203331));
            // Nearest-neighbour sampling with half-pixel offset keeps scaled pixel art sharp.
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Order matters: the metro checks come before the tram checks. A tram with
            // CabinOutside set matches no earlier branch and can fall through to DrawWorld.
            if (Game.OnMetro && Game.CabinOutside) DrawMetroExterior(graphics);
            else if (Game.OnMetro) DrawTramCabin(graphics);
            else if (Game.InMetroStation) DrawMetroStation(graphics);
            else if (Game.OnTram && !Game.CabinOutside) DrawTramCabin(graphics);
            else if (Game.InRailStation) DrawStationLobby(graphics);
            else if (Game.Indoors) DrawInterior(graphics);
            else DrawWorld(graphics);
        }

        void DrawPack(Graphics graphics, Rectangle frame)
        {
            // The pack always has 16 slots; the header shows occupied over that fixed total.
            Write(graphics, "格位 " + Game.Pack.Occupied + " / " + Backpack.SlotCount, smallFont, Gold, frame.X + 26, frame.Y + 64);
            for (int i = 0; i < Backpack.SlotCount; i++)
            {
                Rectangle slot = SlotRect(frame, i);
                Stack stack = Game.Pack[i];
                // Edge colour priority is selected first, then hover, then default. Empty slots
                // use a darker fill and draw no icon.
                int edge = i == selectedSlot ? 0xEFC482 : slot.Contains(mouse) ? 0xBB9366 : 0x8E694E;
                Panel(graphics, slot, stack.Item == Item.Empty ? 0x47352B : 0x63503D, edge);
                if (stack.Item == Item.Empty) continue;
                Bitmap icon = art.ItemIcon(stack.Item);
                graphics.DrawImage(icon, new Rectangle(slot.X + 12, slot.Y + 10, 40, 40));
                // Equipped items show a worn label in place of a count. The axe shows neither.
                if (Game.Equipped(stack.Item))
                {
                    Write(graphics, "佩戴中", smallFont, 0xF0CE89, slot.X + 4, slot.Bottom - 20);
                }
                else if (stack.Item != Item.Axe)
                {
                    // Counts above 9999 switch to exponent format: 12345 shows as "1.23e4". Each
                    // count is measured so it sits right-aligned in the slot.
                    string amount = stack.Count > 9999 ? stack.Count.ToString("0.##e0") : stack.Count.ToString();
                    float width = graphics.MeasureString(amount, smallFont).Width;
                    Write(graphics, amount, smallFont, Cream, slot.Right - width - 4, slot.Bottom - 20);
                }
            }
            DrawWorkbench(graphics, frame);
            // With no selection a fresh Stack is used, so the pack is never indexed with -1.
            Stack selected = selectedSlot >= 0 ? Game.Pack[selectedSlot] : new Stack();
            int x = frame.X + 349, y = frame.Y + 325;
            Write(graphics, ItemName(selected.Item), labelFont, Cream, x, y);
            graphics.DrawString(ItemDescription(selected.Item), smallFont, BrushOf(Gold),
                new RectangleF(x, y + 27, frame.Right - x - 32, 64));
            // The use button appears only for kits, food, wood and gear. Its label checks kit
            // first, then gear (equip or unequip), then wood, then generic use.
            if (SurvivalGame.IsKit(selected.Item) || Backpack.IsFood(selected.Item) ||
                selected.Item == Item.Wood || Backpack.IsGear(selected.Item))
            {
                string action = SurvivalGame.IsKit(selected.Item) ? "放置" + ItemName(selected.Item) :
                    Backpack.IsGear(selected.Item) ? (Game.Equipped(selected.Item) ? "卸下装备" : "穿戴装备") :
                    selected.Item == Item.Wood ? "用木材添柴" : "使用物品";
                DrawMenuButton(graphics, UseButton(frame), action);
            }
            // A non-empty packNotice replaces the default hint line.
            graphics.DrawString(packNotice.Length > 0 ? packNotice : "点击成品选址，拖动格位整理背包。",
                smallFont, BrushOf(Gold), new RectangleF(frame.X + 26, frame.Bottom - 42, frame.Width - 50, 39));
            // The dragged icon follows the cursor only after a move of more than 5 px (squared 25)
            // and while the pointer is inside the window.
            if (draggedSlot >= 0 && ClientRectangle.Contains(mouse) && SurvivalGame.DistanceSquared(mouse, dragStartedAt) > 25)
            {
                Bitmap icon = art.ItemIcon(Game.Pack[draggedSlot].Item);
                if (icon != null)
                    graphics.DrawImage(icon, new Rectangle(mouse.X - 16, mouse.Y - 16, 32, 32));
            }
        }

        internal static string ItemName(Item item)
        {
            switch (item)
            {
                case Item.Axe: return "伐木斧";
                case Item.Wood: return "木材";
                case Item.Herb: return "草药";
                case Item.Stone: return "石料";
                case Item.Vine: return "藤蔓";
                case Item.Rope: return "绳索";
                case Item.MedicineParcel: return "密封药包";
                case Item.Ration: return "干粮";
                case Item.Pick: return "工匠石镐";
                case Item.Lantern: return "随身提灯";
                case Item.RainCape: return "防雨斗篷";
                case Item.TrailBoots: return "硬底徒步靴";
                case Item.Tea: return "热茶";
                case Item.CopperOre: return "铜矿";
                case Item.IronOre: return "铁矿";
                case Item.Berry: return "野浆果";
                case Item.Soup: return "野果热汤";
                case Item.Fish: return "河鱼";
                case Item.GrilledFish: return "烤河鱼";
                case Item.Canvas: return "工坊帆布";
                case Item.SisalFiber: return "剑麻纤维";
                case Item.Revolver: return "老式左轮";
                case Item.FloatBelt: return "浮带";
                case Item.DryBag: return "防水袋";
                default:
                    // Kit items from CampfireKit to ShelterKit map to Construction by their offset from
                    // CampfireKit, so CampfireKit gives Construction 0. This relies on both enums
                    // listing kits in the same order. Anything else unnamed gets the select-a-slot
                    // prompt.
                    return item >= Item.CampfireKit && item <= Item.ShelterKit
                        ? SurvivalGame.BuildName((Construction)(item - Item.CampfireKit)) : "选择一个格位";
            }
        }

        static string ItemDescription(Item item)
        {
            switch (item)
            {
                case Item.Axe: return "靠近树木，左键挥斧采集。";
                case Item.Wood: return "建筑与篝火的材料。普通格位最多叠放 20 个木材；靠近篝火即可添柴。";
                case Item.Herb: return "从村里的草药棚领取。使用后最多回复 35 点生命，每格最多叠放 5 份。";
                case Item.Stone: return "在固定的露石点采集，是修复北岔瞭望台的材料。";
                case Item.Vine: return "工作台可用 4 份藤蔓结成 1 捆绳索。";
                case Item.Rope: return "用于加固北岔瞭望台的绑扎结构。";
                case Item.MedicineParcel: return "红土草药师托付的药。请交给河东旅店老板。";
                case Item.Ration: return "便携干粮，可以在河东旅店交易或在篝火旁制作。一份最多回复 20 点生命。";
                case Item.Pick: return "带在背包中即可使用，每个石料点多采 1 份石料。";
                case Item.Lantern: return "照亮脚下的黑路，亮光也会让附近的野兽更容易看到你。";
                case Item.RainCape: return "穿戴时，雨天在户外移动保持正常速度。";
                case Item.TrailBoots: return "穿戴时，在红土路、林间小径和木桥上移动加快 15%。";
                case Item.Tea: return "电车服务站供应的热茶，喝下可回复 30 点体力。";
                case Item.CopperOre: return "从矿脉挖出的矿石，可在五金铺与矿货行交易。";
                case Item.IronOre: return "从矿脉挖出的矿石，可在五金铺与矿货行交易。";
                case Item.Berry: return "路边采到的野果。在燃烧的篝火旁可以煮汤或制作干粮。";
                case Item.Soup: return "用野浆果与柴火煮的热汤。喝下一份，最多回复 30 点生命。";
                case Item.Fish: return "在岸边钓到的新鲜河鱼。可以用一份木材烤熟，或交给旅店和罐头厂。";
                case Item.GrilledFish: return "在篝火旁烤熟的河鱼。一份最多回复 25 点生命。";
                case Item.Canvas: return "锦河织布厂用纤维织成的工坊帆布，旅舍和工坊接受换货。";
                case Item.SisalFiber: return "来自剑麻坡的纺织原料，可在锦河织布厂换成帆布。";
                case Item.Revolver: return "新和枪械铺出售。按 Tab 选中后，在野外左键对付变异野兽。";
                case Item.FloatBelt: return "带在背包可降低游泳体力消耗，加快划水。";
                case Item.DryBag: return "带在背包可防止提灯进水。";
                default:
                    // Uses the same CampfireKit–ShelterKit range as ItemName to give every kit one
                    // shared placement hint. Anything else gets the general backpack instructions.
                    return item >= Item.CampfireKit && item <= Item.ShelterKit
                        ? "已加工的成品。点选后在室外空地左键放置，右键取消。" : "点击物品查看用途。拖动可移动物品，或把同类物品合到一格。";
            }
        }

        void DrawMapDot(Graphics graphics, PointF point, int color, float radius)
        {
            // A dark disc one pixel larger is drawn first, leaving a one-pixel outline around the
            // coloured dot.
            graphics.FillEllipse(BrushOf(0x3B3429), point.X - radius - 1, point.Y - radius - 1, radius * 2 + 2, radius * 2 + 2);
            graphics.FillEllipse(BrushOf(color), point.X - radius, point.Y - radius, radius * 2, radius * 2);
        }

        void Legend(Graphics graphics, int x, int y, int color, string label)
        {
            // The legend dot is centred at (x+5, y+7) with radius 4, and its label starts 17 px to
            // the right.
            DrawMapDot(graphics, new PointF(x + 5, y + 7), color, 4);
            Write(graphics, label, smallFont, Cream, x + 17, y - 1);
        }
    }
}
