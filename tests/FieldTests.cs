/*
 * What the player does in the field: each case starts as the player does, through the window's
 * own keys and clicks where the action lives there, and checks what the player gets.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    public class FieldTests
    {
        /// <summary>
        /// Builds a fresh window through Play.Window and puts the player at the given world point,
        /// so a case can start at a chosen spot without walking there.
        /// </summary>
        static GameWindow At(float x, float y)
        {
            GameWindow w = Play.Window();
            Play.Place(w.Game, new PointF(x, y));
            return w;
        }

        /// <summary>
        /// Turns a world point into a window pixel through the window's own Project method and
        /// rounds it to the nearest pixel. The click therefore lands where the player would see
        /// that spot, and it goes through the window's input path.
        /// </summary>
        static void ClickWorld(GameWindow w, PointF at, MouseButtons button = MouseButtons.Left)
        {
            Play.Click(w, Point.Round(Play.Call<PointF>(w, "Project", at)), button);
        }

        /// <summary>
        /// Calls a static layout helper of GameWindow by its name. The returned rectangle lets a
        /// case click the same spot the window draws for that control.
        /// </summary>
        static Rectangle Layout(string name, params object[] args) { return Play.Call<Rectangle>(typeof(GameWindow), name, args); }

        /// <summary>
        /// Reads the window's private overlay field, which holds the panel now open (Backpack,
        /// Chest, Kitchen, Activities, or None).
        /// </summary>
        static Overlay Panel(GameWindow w) { return Play.Get<Overlay>(w, "overlay"); }

        /// <summary>Opens the pack with its key and clicks a slot (press and release in place).</summary>
        static void UseSlot(GameWindow w, int slot, MouseButtons button = MouseButtons.Left)
        {
            // B is pressed only when the backpack overlay isn't already open, so calling UseSlot
            // twice in a row never presses the pack key a second time.
            if (Panel(w) != Overlay.Backpack) Play.Key(w, Keys.B);
            // The 20-by-20 offset moves the click inside the slot's rectangle instead of onto its
            // top-left corner, so it hits the slot itself rather than its border.
            Play.Click(w, Layout("SlotRect", Play.Frame(w), slot).Location + new Size(20, 20), button);
        }

        /// <summary>Picks the kit out of the pack and clicks the cell in the world.</summary>
        static void PlaceKit(GameWindow w, Item kit, Point cell)
        {
            // The kit is put into the pack first, because placing a kit goes through picking it
            // from a slot, as the player would.
            w.Game.Pack.TryAdd(kit, 1);
            // Scans the slots from slot 0 and stops at the first one holding the kit, so the click
            // uses the slot TryAdd actually chose.
            int slot = 0;
            while (w.Game.Pack[slot].Item != kit) slot++;
            UseSlot(w, slot);
            // World.Middle gives the cell's centre, so the placing click can't fall onto a
            // neighbouring cell.
            ClickWorld(w, World.Middle(cell));
        }

        /// <summary>Holds the keys for a second and gives the pace east, in cells per second of play.</summary>
        static float Pace(GameWindow w, params Keys[] keys)
        {
            // Both the start X and the play clock are read before the keys are held. Because the
            // pace is measured against PlayTime rather than wall time, it comes out in cells per
            // second of play, and it is negative when the player moves west.
            float x = w.Game.Player.X, time = w.Game.PlayTime;
            Play.Hold(w, 1, keys);
            return (w.Game.Player.X - x) / (w.Game.PlayTime - time);
        }

        [Fact]
        public void WalkSprintSneakWadeAndSwim()
        {
            // This spot is on the footpath, so the first paces are plain ground speed.
            GameWindow w = At(2.5f, -23.5f);
            SurvivalGame g = w.Game;
            // D with S walks east along the footpath.
            Assert.Equal(3.5f, Pace(w, Keys.D, Keys.S), .05);
            // Sprinting with Shift gives 3.5 × 1.65 = 5.775 cells per second. The stamina range
            // then checks that this one second of sprinting drew stamina down.
            Assert.Equal(3.5f * 1.65f, Pace(w, Keys.D, Keys.S, Keys.ShiftKey), .05);
            Assert.InRange(g.Stamina, 70, 85);
            // Sneaking with Control gives 1.75, half the 3.5 walking pace.
            Assert.Equal(1.75f, Pace(w, Keys.D, Keys.S, Keys.ControlKey), .05);
            // Into the ford at x 24: wading at 0.7 of the pace.
            Play.Place(g, new PointF(24.2f, -23.5f));
            Assert.True(g.Wading);
            // Wading pace: 3.5 × 0.7 = 2.45 cells per second.
            Assert.Equal(3.5f * .7f, Pace(w, Keys.D, Keys.S), .05);
            // A downpour closes the ford: the player swims and tires.
            g.Hour = 15.5f;
            float stamina = g.Stamina;
            // A and W move the player west, so the pace is negative: −1.95 cells per second while
            // swimming.
            Assert.Equal(-1.95f, Pace(w, Keys.A, Keys.W), .05);
            Assert.True(g.Swimming);
            // One second of swimming must take more than 10 stamina.
            Assert.True(g.Stamina < stamina - 10);
        }

        [Fact]
        public void TalkToTheChiefAndReadTheDialogue()
        {
            GameWindow w = Play.Window();
            SurvivalGame g = w.Game;
            // Asks the village schedule where the chief of house 0 stands at the current hour, so
            // the case walks to wherever the schedule puts him.
            PointF chief = VillageLife.Get(VillageMap.Houses[0], g.Hour, false, false).Position;
            // Coming near the chief opens the talk.
            Play.Place(g, chief);
            // One tick is needed after placing the player, because the talk opens during the
            // update and not on placement.
            Play.Tick(w);
            Assert.True(g.IsDialogueOpen);
            Assert.Equal("村长", g.Speaker);
            // Presses the continue button at most six times, each after two seconds of ticking.
            // The loop stops as soon as the dialogue closes, so a shorter dialogue ends early and
            // a longer one fails the next assertion.
            for (int press = 0; press < 6 && g.IsDialogueOpen; press++)
            {
                Play.Tick(w, 2);
                Play.Click(w, Play.Call<Rectangle>(w, "ContinueButton").Location + new Size(5, 5));
            }
            Assert.False(g.IsDialogueOpen);
            Assert.Equal(Quest.Gather, g.Task);
            // bannerText is a private field of the window holding the banner now shown.
            Assert.Equal("任务开启 · 在天黑前点燃篝火", Play.Get<string>(w, "bannerText"));
        }

        [Fact]
        public void ChopATreeForWood()
        {
            // The player stands at (18.5, 18.5), two cells west of the tree at cell (20, 18). The
            // click at (20.5, 18.5) hits that cell's centre.
            GameWindow w = At(18.5f, 18.5f);
            Assert.True(w.Game.Map.HasTree(new Point(20, 18)));
            ClickWorld(w, new PointF(20.5f, 18.5f));
            // One chop yields 5 wood and removes the tree from the map.
            Assert.Equal(5, w.Game.Wood);
            Assert.Equal("获得 5 个木材", w.Game.Message);
            Assert.False(w.Game.Map.HasTree(new Point(20, 18)));
        }

        [Fact]
        public void EatFromAndSortTheBackpack()
        {
            GameWindow w = Play.Window();
            SurvivalGame g = w.Game;
            g.Pack.TryAdd(Item.Ration, 2);
            g.Health = 50;
            // A right-click on slot 1 eats the ration. The backpack stays the open panel
            // afterwards.
            UseSlot(w, 1, MouseButtons.Right);
            Assert.Equal(Overlay.Backpack, Panel(w));
            Assert.Equal("吃下干粮 · 回复 20 点生命", g.Message);
            // Eating the ration raises health from 50 to 70 (+20) and leaves one of the two
            // rations.
            Assert.Equal(70, g.Health);
            Assert.Equal(1, g.Pack.Quantity(Item.Ration));
            // Dragging the ration onto slot 5 moves it there.
            Rectangle frame = Play.Frame(w);
            Point from = Layout("SlotRect", frame, 1).Location + new Size(20, 20), to = Layout("SlotRect", frame, 5).Location + new Size(20, 20);
            // The drag is sent as a separate mouse-down on slot 1 and mouse-up on slot 5, called
            // directly on the window. Play.Click can't do this, because it presses and releases at
            // one point.
            Play.Call<object>(w, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            Play.Call<object>(w, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
            Assert.Equal(Item.Ration, g.Pack[5].Item);
            Assert.Equal("已整理物品。", Play.Get<string>(w, "packNotice"));
        }

        [Fact]
        public void CraftAKitAtTheWorkbench()
        {
            GameWindow w = Play.Window();
            SurvivalGame g = w.Game;
            // With 12 wood, crafting the campfire kit leaves 2, so the kit costs 10 wood.
            g.Pack.TryAdd(Item.Wood, 12);
            Play.Key(w, Keys.B);
            // The (40, 8) offset lands inside workbench row 0, the campfire recipe, clear of the
            // row's edge.
            Play.Click(w, Layout("WorkbenchRow", Play.Frame(w), 0).Location + new Size(40, 8));
            Assert.Equal(1, g.Pack.Quantity(Item.CampfireKit));
            Assert.Equal(2, g.Wood);
            Assert.Equal("已制作篝火，点击背包里的成品可放置。", Play.Get<string>(w, "packNotice"));
        }

        [Fact]
        public void BuildACampfireGateAndStorageChest()
        {
            GameWindow w = At(18.5f, 18.5f);
            SurvivalGame g = w.Game;
            // The campfire goes on cell (16, 18), two cells west of the player.
            PlaceKit(w, Item.CampfireKit, new Point(16, 18));
            Assert.Equal("点燃了篝火。", g.Message);
            Assert.True(g.Map.TryFire(new Point(16, 18), out Campfire fire) && fire.Fuel > 0);
            PlaceKit(w, Item.GateKit, new Point(18, 16));
            // At y 17.6 the player stands in cell 17, next to the gate on cell (18, 16), so E
            // reaches the gate.
            Play.Place(g, new PointF(18.5f, 17.6f));
            Play.Key(w, Keys.E);
            Assert.Equal("打开了营地木门。", g.Message);
            PlaceKit(w, Item.StorageKit, new Point(17, 19));
            Assert.True(g.Map.TryChest(new Point(17, 19), out Backpack chest));
            // This spot is next to the chest on cell (17, 19), so E opens the chest panel rather
            // than the gate.
            Play.Place(g, new PointF(17.5f, 18.4f));
            g.Pack.TryAdd(Item.Stone, 3);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Chest, Panel(w));
            // In the chest panel, a click on pack slot 1 moves that slot's contents into the
            // chest. Slot 1 holds the three stones added just before.
            Play.Click(w, Layout("SlotRect", Play.Frame(w), 1).Location + new Size(20, 20));
            Assert.Equal("物资已存入储物箱。", g.Message);
            Assert.Equal(3, chest.Quantity(Item.Stone));
            // Paints one frame with the campfire, gate and chest in place, so drawing them must
            // not throw. The returned image is disposed.
            Play.Paint(w).Dispose();
        }

        [Fact]
        public void FeedTheCampfire()
        {
            GameWindow w = At(18.5f, 18.5f);
            SurvivalGame g = w.Game;
            PlaceKit(w, Item.CampfireKit, new Point(16, 18));
            g.Map.TryFire(new Point(16, 18), out Campfire fire);
            // The first feed fails because the pack holds no wood. It then takes 2 wood at once: 3
            // added, 2 used, 1 left.
            Play.Key(w, Keys.F);
            Assert.Equal("添柴需要 2 个木材。", g.Message);
            g.Pack.TryAdd(Item.Wood, 3);
            Play.Key(w, Keys.F);
            Assert.Equal("添入 2 个木材 · 火势变旺了。", g.Message);
            Assert.Equal(1, g.Wood);
            // After feeding, fuel rises above 100.
            Assert.True(fire.Fuel > 100);
        }

        [Fact]
        public void CookFishAtTheCampfire()
        {
            GameWindow w = At(18.5f, 18.5f);
            SurvivalGame g = w.Game;
            PlaceKit(w, Item.CampfireKit, new Point(16, 18));
            g.Pack.TryAdd(Item.Fish, 1);
            g.Pack.TryAdd(Item.Wood, 1);
            // C opens the kitchen panel only because a lit campfire is placed nearby.
            Play.Key(w, Keys.C);
            Assert.Equal(Overlay.Kitchen, Panel(w));
            // The kitchen rows share the row layout named RailServiceRow. Row 2 is the
            // grilled-fish recipe, and RowButton gives the button inside it.
            Rectangle row = Play.Call<Rectangle>(typeof(GameWindow), "RailServiceRow", Play.Frame(w), 2);
            Play.Click(w, Layout("RowButton", row).Location + new Size(10, 10));
            Assert.Equal("烤河鱼 +1 · 回复 25 点生命", g.Message);
            Assert.Equal(1, g.Pack.Quantity(Item.GrilledFish));
            // Grilling uses the one fish and the one wood, so the two counts add to 0.
            Assert.Equal(0, g.Pack.Quantity(Item.Fish) + g.Wood);
        }

        [Fact]
        public void ABeastStrikesAtNightAndTheRevolverDrivesItOff()
        {
            GameWindow w = At(2.5f, -23.5f);
            SurvivalGame g = w.Game;
            // Starting at 17.99 and ticking 0.2 crosses hour 18, which raises the night banner.
            g.Hour = 17.99f;
            Play.Tick(w, .2f);
            Assert.Equal("入夜 · 林中出现野兽", Play.Get<string>(w, "bannerText"));
            // The beast is placed 0.8 cells east of the player, close enough to strike within the
            // next two seconds.
            var beast = new SurvivalGame.Beast { Position = new PointF(3.3f, -23.5f) };
            g.Beasts.Add(beast);
            Play.Tick(w, 2);
            // After the strike, health reads 85.
            Assert.Equal(85, g.Health);
            Assert.Equal("野兽扑中了你", g.Message);
            g.Pack.TryAdd(Item.Revolver, 1);
            // Tab opens the weapon panel, and the (100, 100) offset clicks inside weapon slot 1 to
            // take up the revolver.
            Play.Key(w, Keys.Tab);
            Play.Click(w, Layout("WeaponSlot", Play.Frame(w), 1).Location + new Size(100, 100));
            Assert.Equal(Item.Revolver, g.HeldWeapon);
            // One tick passes before the shot, and the click aims at the beast's current position,
            // wherever it has moved.
            Play.Tick(w, 1);
            ClickWorld(w, beast.Position);
            Assert.Equal("击中变异野兽，它暂时退开。", g.Message);
            Assert.True(beast.Retreat > 0);
            Play.Paint(w).Dispose();
        }

        [Fact]
        public void ReadBeastTracks()
        {
            GameWindow w = At(2.5f, -23.5f);
            SurvivalGame g = w.Game;
            Play.Key(w, Keys.R);
            Assert.Equal("附近没有可辨认的兽迹。", g.Message);
            // The track's direction (0.6, −0.8) is reported as north-east, so a negative Y points
            // north.
            g.Tracks.Add(new TrailMark(new PointF(4, -23), new PointF(.6f, -.8f), false));
            Play.Key(w, Keys.R);
            Assert.Equal("野兽足印 · 朝东北方 · 新鲜", g.Message);
        }

        [Fact]
        public void CastWaitForTheBiteAndReelInAFish()
        {
            // This point is at the water's edge, where G casts the line.
            GameWindow w = At(29.9f, 17.6f);
            SurvivalGame g = w.Game;
            Play.Key(w, Keys.G);
            Assert.Equal("已抛线。浮标沉下时再收线。", g.Message);
            // Ticks at most 200 frames waiting for the bite message. The bite comes from the
            // game's own timing, so the loop stops at the first frame that shows it.
            for (int tick = 0; tick < 200 && g.Message != "鱼咬钩了！"; tick++) Play.Tick(w);
            Assert.Equal("鱼咬钩了！", g.Message);
            Play.Key(w, Keys.G);
            Assert.Equal(1, g.Pack.Quantity(Item.Fish));
            Assert.StartsWith("钓到河鱼 × 1", g.Message);
        }

        [Fact]
        public void DigWithTheEarthTool()
        {
            GameWindow w = At(2.5f, -23.5f);
            SurvivalGame g = w.Game;
            Play.Key(w, Keys.F8);
            Assert.Equal(Overlay.Activities, Panel(w));
            Play.Click(w, Play.Call<Rectangle>(w, "ActivityChoice", Play.Frame(w), 0).Location + new Size(10, 10));
            Assert.Equal(EarthMode.Dig, g.EarthTool);
            // The click at (4.5, −23.5) falls in cell (4, −24), because −23.5 floors to −24. That
            // cell becomes a trench.
            ClickWorld(w, new PointF(4.5f, -23.5f));
            Assert.Equal("挖掘完成，获得 1 份土。", g.Message);
            Assert.Equal(EarthTile.Trench, g.Map.EarthAt(new Point(4, -24)));
            // A right-click switches the earth tool off instead of digging.
            ClickWorld(w, new PointF(4.5f, -23.5f), MouseButtons.Right);
            Assert.Equal(EarthMode.Off, g.EarthTool);
        }

        [Fact]
        public void TheClockBringsTheDownpourAndTheNight()
        {
            GameWindow w = Play.Window();
            SurvivalGame g = w.Game;
            // Each clock step starts just before an hour boundary (15, 18, 24), so one 0.2 tick
            // crosses it: 15 brings the downpour and closed fords, 18 the night, and 24 day 2.
            g.Hour = 14.99f;
            Play.Tick(w, .2f);
            Assert.Equal(Weather.Downpour, g.Sky);
            Assert.True(g.Map.FordsClosed);
            Assert.Equal("大雨涨水 · 浅滩需游过，也可从木桥过河。", Play.Get<string>(w, "bannerText"));
            g.Hour = 17.99f;
            Play.Tick(w, .2f);
            Assert.Equal("入夜 · 林中出现野兽", Play.Get<string>(w, "bannerText"));
            g.Hour = 23.99f;
            Play.Tick(w, .2f);
            Assert.Equal(2, g.Day);
        }
    }
}
