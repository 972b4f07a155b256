/*
 * The rules under the field jobs: the backpack, walking and water, camp buildings and fires,
 * earthworks, veins, weather and the day, beasts and the revolver, tracks, fishing and cooking.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Every test builds its own SurvivalGame, Backpack or World, so no state carries from one test
    /// to the next. Most start the player at a fixed point, then drive the game with direct calls
    /// and with Play.Run for the timed parts.
    /// </summary>
    public class FieldRulesTests
    {
        static SurvivalGame At(float x, float y)
        {
            // Positions are in world units where a point such as 18.5 lies inside cell 18. The
            // tests lean on this throughout: harvesting at (13.5, 2.5) empties cell (13, 2).
            var g = new SurvivalGame();
            Play.Place(g, new PointF(x, y));
            return g;
        }

        /// <summary>Places a kit the player holds, as the placement click does.</summary>
        static void Build(SurvivalGame g, Construction kind, Point cell)
        {
            // The kit goes into the pack before BeginPlacement, as in the placement test. The bool
            // results of TryAdd and BeginPlacement are dropped, so a refused placement only shows
            // up through the caller's later asserts.
            Item kit = SurvivalGame.Kit(kind);
            g.Pack.TryAdd(kit, 1);
            g.BeginPlacement(kit);
            g.Construct(cell);
        }

        static Campfire Fire(SurvivalGame g, Point cell)
        {
            Build(g, Construction.Campfire, cell);
            // Asserting the fire record here makes a refused campfire placement fail the calling
            // test at once. Returning the Campfire lets tests set and read Fuel directly.
            Assert.True(g.Map.TryFire(cell, out Campfire fire));
            return fire;
        }

        static int Slot(Backpack pack, Item item)
        {
            // Scans from slot 0 and returns the first slot holding the item, or -1 when none does.
            // Callers pass the result straight to UseBackpackSlot without checking it.
            for (int slot = 0; slot < Backpack.SlotCount; slot++) if (pack[slot].Item == item) return slot;
            return -1;
        }

        // ---------------- backpack ----------------

        [Fact]
        public void PackStacksStopAtTheirLimitsAndSpendFromTheLastSlot()
        {
            var pack = new Backpack();
            // Slot 0 of a new pack holds the axe, which the read and chest tests also treat as
            // slot 0. That is why a second axe can't be added and the axe can't be spent. The
            // other 15 of the 16 slots take 20 wood each, so 300 fits and 301 does not. The count
            // of 16 follows from the stone totals in the next test.
            Assert.True(pack.CanAdd(Item.Wood, 300));
            Assert.False(pack.CanAdd(Item.Wood, 301));
            Assert.False(pack.CanAdd(Item.Axe, 1));
            // Lanterns are held one at a time: two can't be added together, and a second is
            // refused once one is held.
            Assert.False(pack.CanAdd(Item.Lantern, 2));
            Assert.True(pack.TryAdd(Item.Lantern, 1));
            Assert.False(pack.TryAdd(Item.Lantern, 1));
            // With the lantern in slot 1, 25 wood fill slot 2 to 20 and put 5 in slot 3.
            Assert.True(pack.TryAdd(Item.Wood, 25));
            Assert.Equal(20, pack[2].Count);
            // Spending takes from the last stack first: 6 wood empty slot 3's 5 and then take 1
            // from slot 2, leaving 19.
            Assert.True(pack.TrySpend(Item.Wood, 6));
            Assert.Equal(Item.Empty, pack[3].Item);
            Assert.Equal(19, pack[2].Count);
            // Only 19 wood remain, so a spend of 20 is refused whole rather than partly made.
            Assert.False(pack.TrySpend(Item.Wood, 20));
            Assert.False(pack.TrySpend(Item.Axe, 1));
            // Moving a stack onto the same item merges up to the limit; a full target refuses.
            Assert.True(pack.TryAdd(Item.Wood, 13));
            // The 13 added wood top slot 2 up from 19 to 20 and leave 12 in slot 3. Moving slot 3
            // onto the full slot 2 fails. Moving slot 2 onto slot 3 shifts 8, filling slot 3 to 20
            // and leaving 12 behind.
            Assert.False(pack.Move(3, 2));
            Assert.True(pack.Move(2, 3));
            Assert.Equal(12, pack[2].Count);
            Assert.Equal(20, pack[3].Count);
        }

        [Fact]
        public void AFailedExchangeLeavesThePackAsItWas()
        {
            var pack = new Backpack();
            pack.TryAdd(Item.Wood, 4);
            // The 4 wood land in slot 1 and stone fills slots 2 to 15, so the pack has no free
            // slot.
            for (int slot = 2; slot < Backpack.SlotCount; slot++) pack.TryAdd(Item.Stone, 20);
            // Giving up 2 of the 4 wood still leaves slot 1 occupied, so the fish has nowhere to
            // go and the wood count is restored. Giving all 4 frees slot 1, where the fish lands.
            Assert.False(pack.Exchange(Item.Wood, 2, Item.Fish, 1));
            Assert.Equal(4, pack.Quantity(Item.Wood));
            Assert.True(pack.Exchange(Item.Wood, 4, Item.Fish, 1));
            Assert.Equal(Item.Fish, pack[1].Item);
            // Two costs of the same item are counted against one stock.
            Assert.False(pack.TrySpendPair(Item.Stone, 141, Item.Stone, 140));
            // Fourteen stacks of 20 make 280 stone. 141 + 140 = 281 is one too many for the shared
            // stock, while 140 + 140 spends exactly all of it.
            Assert.True(pack.TrySpendPair(Item.Stone, 140, Item.Stone, 140));
            Assert.Equal(0, pack.Quantity(Item.Stone));
        }

        /// <summary>
        /// Lays out a saved pack as SlotCount records, each a one-byte item code followed by a
        /// four-byte int count. Slots past the given tuples are padded with Empty and 0. Only
        /// InvalidDataException counts as a refusal, so any other exception still fails the test.
        /// </summary>
        static bool Reads(bool player, params (Item Item, int Count)[] slots)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            for (int slot = 0; slot < Backpack.SlotCount; slot++)
            {
                writer.Write((byte)(slot < slots.Length ? slots[slot].Item : Item.Empty));
                writer.Write(slot < slots.Length ? slots[slot].Count : 0);
            }
            // The stream is rewound so the reader starts at the first record the writer produced.
            data.Position = 0;
            try { new Backpack(false).Read(new BinaryReader(data), player); return true; }
            catch (InvalidDataException) { return false; }
        }

        [Fact]
        public void ASavedPackIsReadOnlyWithinItsRules()
        {
            // With the player flag set, the pack must start with a single axe. Rations are
            // accepted at 5 and refused at 6. One large wood stack is accepted, but two stacks of
            // 21 are refused. Empty with a nonzero count is refused, and so is the cast item code.
            // Without the flag, an axe or a medicine parcel is refused.
            Assert.True(Reads(true, (Item.Axe, 1), (Item.Wood, 350), (Item.Ration, 5)));
            Assert.False(Reads(true, (Item.Wood, 3)));
            Assert.False(Reads(true, (Item.Axe, 1), (Item.Axe, 1)));
            Assert.False(Reads(false, (Item.Axe, 1)));
            Assert.False(Reads(false, (Item.MedicineParcel, 1)));
            Assert.False(Reads(true, (Item.Axe, 1), (Item.Ration, 6)));
            Assert.False(Reads(true, (Item.Axe, 1), (Item.Wood, 21), (Item.Wood, 21)));
            Assert.False(Reads(true, (Item.Axe, 1), (Item.Empty, 1)));
            Assert.False(Reads(true, (Item.Axe, 1), ((Item)30, 1)));
        }

        [Fact]
        public void FoodAndTeaAreKeptWhenTheyWouldBeWasted()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            // After the axe in slot 0, the herbs take slot 1 and the tea slot 2. At the starting
            // full health and stamina, using either is refused so nothing is wasted.
            g.Pack.TryAdd(Item.Herb, 2);
            g.Pack.TryAdd(Item.Tea, 1);
            g.UseBackpackSlot(1);
            Assert.Equal("生命已满，补给已保留。", g.Message);
            g.UseBackpackSlot(2);
            Assert.Equal("体力已满，热茶已保留。", g.Message);
            // Two herbs plus one tea still add up to 3, which shows neither use consumed anything.
            Assert.Equal(3, g.Pack.Quantity(Item.Herb) + g.Pack.Quantity(Item.Tea));
            // From 90, one herb's 10 points bring health to exactly 100.
            g.Health = 90;
            g.UseBackpackSlot(1);
            Assert.Equal("使用草药 · 回复 10 点生命", g.Message);
            Assert.Equal(100, g.Health);
            g.Pack.TryAdd(Item.Wood, 2);
            // Wood from the pack only goes to a fire. Away from one, its use is refused with a
            // hint to come closer.
            g.UseBackpackSlot(Slot(g.Pack, Item.Wood));
            Assert.Equal("靠近篝火后再添柴。", g.Message);
        }

        // ---------------- walking and water ----------------

        [Fact]
        public void FordsCloseInADownpourAndObstaclesBlockWalkers()
        {
            SurvivalGame g = At(22.5f, -23.5f);
            var ford = new Point(25, -24);
            Assert.False(g.Map.SolidTile(ford, false));
            // The bool argument marks a swimmer, as the comment below reads it. In clear weather
            // the ford isn't solid to walkers, and a swimmer crosses it at cost 15.
            Assert.Equal(15, g.Map.WalkingCost(ford, true));
            // Hour 15.5 on the starting day brings the downpour that closes fords, and
            // RefreshWeather applies it before any update runs. Walkers are then blocked; a
            // swimmer pays 16 while a walker's cost reads 60.
            g.Hour = 15.5f;
            g.RefreshWeather(false);
            Assert.True(g.Map.FordsClosed);
            Assert.True(g.Map.SolidTile(ford, false));
            Assert.False(g.Map.SolidTile(ford, true));
            Assert.Equal(16, g.Map.WalkingCost(ford, true));
            Assert.Equal(60, g.Map.WalkingCost(ford, false));
            // Unloaded ground, trees, resource nodes and the fallen log are solid even to swimmers.
            Assert.True(g.Map.SolidTile(new Point(900, 900), true));
            // Play.Place also takes a whole cell. From (18, 18), the tree at (20, 18) is solid,
            // and its walking cost reads 0 rather than a high number.
            Play.Place(g, new Point(18, 18));
            Assert.True(g.Map.SolidTile(new Point(20, 18), true));
            Assert.Equal(0, g.Map.WalkingCost(new Point(20, 18), true));
            Assert.True(g.Map.SolidTile(new Point(7, 15), true));
            Assert.True(g.Map.SolidTile(RiverDistrict.FallenLog, true));
            // Setting RoadCleared alone is enough to make the fallen log passable.
            g.Map.RoadCleared = true;
            Assert.False(g.Map.SolidTile(RiverDistrict.FallenLog, true));
        }

        [Fact]
        public void AreasLoadAroundTheTravellerAndDropBehind()
        {
            SurvivalGame g = At(31.5f, 18.5f);
            // Events are gathered from this point on, so the AreaEntered check only sees the walk
            // below.
            var events = Play.Events(g);
            Assert.False(g.Map.TryGround(new Point(100, 18), out _));
            // Half a second walking east raises AreaEntered and makes (100, 18) ground.
            Play.Run(g, .5f, new PointF(1, 0));
            Assert.Contains(events, e => e.Type == GameEventType.AreaEntered);
            Assert.True(g.Map.TryGround(new Point(100, 18), out _));
            // After the jump to x 300.5, the cells round (18, 18) are no longer ground and read as
            // solid even to a swimmer.
            Play.Place(g, new PointF(300.5f, 18.5f));
            Assert.False(g.Map.TryGround(new Point(18, 18), out _));
            Assert.True(g.Map.SolidTile(new Point(18, 18), true));
        }

        [Fact]
        public void RainSlowsWalkingUnlessCapedAndBootsSpeedRoads()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            // Day 2 at hour 8 is raining, and base speed 3.5 drops to 3.5 × 0.86 = 3.01. The third
            // Assert.Equal argument is the number of decimal places compared.
            g.Day = 2;
            g.Hour = 8;
            g.RefreshWeather(false);
            Assert.Equal(3.5f * .86f, g.WalkSpeed(), 3);
            g.Pack.TryAdd(Item.RainCape, 1);
            g.UseBackpackSlot(Slot(g.Pack, Item.RainCape));
            Assert.Equal(3.5f, g.WalkSpeed(), 3);
            // The cape cancels the rain cost, giving 3.5. Boots add 15% at the starting spot, 3.5
            // × 1.15 ≈ 4.03, but give nothing at (1.5, -21.5).
            g.Pack.TryAdd(Item.TrailBoots, 1);
            g.UseBackpackSlot(Slot(g.Pack, Item.TrailBoots));
            Assert.Equal(3.5f * 1.15f, g.WalkSpeed(), 3);
            Play.Place(g, new PointF(1.5f, -21.5f));
            Assert.Equal(3.5f, g.WalkSpeed(), 3);
        }

        [Fact]
        public void SprintingTiresTheWalkerAndExhaustionWaitsForThirtyStamina()
        {
            SurvivalGame g = At(-8.5f, -23.5f);
            g.WantsSprint = true;
            // 5.2 seconds of sprinting east drain stamina to exactly 0.
            Play.Run(g, 5.2f, new PointF(1, 0));
            Assert.Equal(0, g.Stamina);
            // One second of rest brings stamina back only into 1 to 29. That is under the 30 the
            // test name gives, so with WantsSprint still set the next step is not a sprint.
            Play.Run(g, 1);
            Assert.InRange(g.Stamina, 1, 29);
            Play.Run(g, .1f, new PointF(1, 0));
            Assert.False(g.Sprinting);
        }

        [Fact]
        public void SwimmingWetsALanternWithoutADryBag()
        {
            SurvivalGame g = At(22.5f, -.5f);
            g.Pack.TryAdd(Item.Lantern, 1);
            // Using the lantern slot lights the lamp once hour 22 is night.
            g.UseBackpackSlot(Slot(g.Pack, Item.Lantern));
            g.Hour = 22;
            Assert.True(g.LampLit);
            // One second east from (22.5, -0.5) takes the player into swimming water, which soaks
            // and puts out the lantern.
            Play.Run(g, 1, new PointF(1, 0));
            Assert.True(g.Swimming);
            Assert.Equal("提灯进水，上岸晾干后恢复。防水袋可以保护提灯。", g.Message);
            Assert.False(g.LampLit);
            Play.Place(g, new PointF(21.5f, -.5f));
            // With the hour still at 22, a little over 12 seconds on the bank at (21.5, -0.5) dry
            // the lantern enough for it to light again.
            Play.Run(g, 12.1f);
            Assert.True(g.LampLit);
        }

        // ---------------- trees and resources ----------------

        [Fact]
        public void ANodeGivesItsResourceOnceAndStaysWhenThePackIsFull()
        {
            SurvivalGame g = At(14.5f, 2.5f);
            // Twenty wood in each of slots 1 to 15 leave no room for the stone, so the harvest is
            // refused and the node at (13, 2) stays.
            for (int slot = 1; slot < Backpack.SlotCount; slot++) g.Pack.TryAdd(Item.Wood, 20);
            g.Harvest(new PointF(13.5f, 2.5f));
            Assert.Equal("背包空间不足。", g.Message);
            Assert.True(g.Map.TryResource(new Point(13, 2), out _));
            // Spending 60 wood frees the last three slots. The pick is added before the second
            // harvest, which yields 4 stone, removes the node and frees the tile for walkers.
            g.Pack.TrySpend(Item.Wood, 60);
            g.Pack.TryAdd(Item.Pick, 1);
            g.Harvest(new PointF(13.5f, 2.5f));
            Assert.Equal("采集完成 · +4 石料", g.Message);
            Assert.False(g.Map.TryResource(new Point(13, 2), out _));
            Assert.False(g.Map.SolidTile(new Point(13, 2), false));
            // Once the node is gone, clicking the same cell gets the general aiming hint instead.
            g.Harvest(new PointF(13.5f, 2.5f));
            Assert.Equal("靠近树木，再沿无遮挡的方向点击采集。", g.Message);
        }

        // ---------------- camp: placement, gates, chests ----------------

        [Fact]
        public void PlacementKeepsOffLanesFordsAndFarCells()
        {
            SurvivalGame g = At(22.5f, 21.5f);
            g.Pack.TryAdd(Item.CampfireKit, 1);
            Assert.True(g.BeginPlacement(Item.CampfireKit));
            // From (22.5, 21.5), cell (27, 21) is refused as too far, while (25, 21) is close
            // enough but occupied.
            g.Construct(new Point(27, 21));
            Assert.Equal("离放置位置太远。", g.Message);
            g.Construct(new Point(25, 21));
            Assert.Equal("这里被占用或有遮挡，请换一块空地。", g.Message);
            Play.Place(g, new PointF(3.5f, -22.5f));
            // A lane cell next to the road is refused. After all three failures, placement mode
            // stays on and the kit is still in the pack.
            g.Construct(new Point(4, -24));
            Assert.Equal("车道需要留空，请在路肩外放置。", g.Message);
            Assert.True(g.Placing);
            Assert.Equal(1, g.Pack.Quantity(Item.CampfireKit));
        }

        [Fact]
        public void AGateWillNotCloseOnSomeoneInTheDoorway()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            var gate = new Point(18, 16);
            Build(g, Construction.Gate, gate);
            // A closed gate is solid even to swimmers.
            Assert.True(g.Map.SolidTile(gate, true));
            // The point (18.5, 17.6) is in cell row 17, beside the gate's row 16; interacting from
            // there opens it.
            Play.Place(g, new PointF(18.5f, 17.6f));
            g.Interact();
            Assert.False(g.Map.SolidTile(gate, true));
            // Standing at the middle of the gate cell blocks closing, and a beast placed there
            // blocks it the same way.
            Play.Place(g, World.Middle(gate));
            g.Interact();
            Assert.Equal("门口有东西挡着。", g.Message);
            Play.Place(g, new PointF(18.5f, 17.6f));
            g.Beasts.Add(new SurvivalGame.Beast { Position = World.Middle(gate) });
            g.Interact();
            Assert.Equal("门口有东西挡着。", g.Message);
            g.Beasts.Clear();
            g.Interact();
            // With the doorway clear, the gate closes and is solid again.
            Assert.Equal("关上了营地木门。", g.Message);
            Assert.True(g.Map.SolidTile(gate, true));
        }

        [Fact]
        public void AChestTakesNeitherWornGearNorTheAxe()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            Build(g, Construction.Storage, new Point(17, 19));
            // The point (17.5, 18.4) is in cell (17, 18), next to the chest at (17, 19), and
            // interacting opens that chest.
            Play.Place(g, new PointF(17.5f, 18.4f));
            g.Interact();
            Assert.Equal(new Point(17, 19), g.OpenChestCell);
            g.Pack.TryAdd(Item.Lantern, 1);
            // Using the lantern in slot 1 wears it, and a worn item can't be stored. The axe in
            // slot 0 is refused too. Using slot 1 again takes the lantern off. True then moves
            // pack slot 1 into the chest, and false with 0 brings chest slot 0 back.
            g.UseBackpackSlot(1);
            Assert.False(g.TransferStorage(1, true));
            Assert.Equal("卸下装备后才能存入储物箱。", g.Message);
            Assert.False(g.TransferStorage(0, true));
            g.UseBackpackSlot(1);
            Assert.True(g.TransferStorage(1, true));
            Assert.True(g.TransferStorage(0, false));
            Assert.Equal("物资已取回背包。", g.Message);
            Assert.Equal(1, g.Pack.Quantity(Item.Lantern));
        }

        [Fact]
        public void CraftingWantsTheBlueprintEnoughWoodAndRoom()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            // The storage blueprint is locked until a quest is finished. Nine wood is one short of
            // the campfire's 10.
            Assert.False(g.CraftKit(Construction.Storage));
            Assert.Equal("完成雨夜送药后解锁储物箱图纸。", g.Message);
            g.Pack.TryAdd(Item.Wood, 9);
            Assert.False(g.CraftKit(Construction.Campfire));
            Assert.Equal("木材不足，需要 10 个木材。", g.Message);
            // Stone fills slots 2 to 15, so only wood's slot 1 is not stone. Crafting still
            // succeeds because the campfire spends all 10 wood. That leaves none for the gate's 5.
            for (int slot = 2; slot < Backpack.SlotCount; slot++) g.Pack.TryAdd(Item.Stone, 20);
            g.Pack.TryAdd(Item.Wood, 1);
            Assert.True(g.CraftKit(Construction.Campfire));
            Assert.False(g.CraftKit(Construction.Gate));
            Assert.Equal("木材不足，需要 5 个木材。", g.Message);
        }

        [Fact]
        public void EveryKitIsNamedAndExplainedInThePack()
        {
            // Covers these five kinds. Each kit's pack name must equal its BuildName. Its
            // description, reached by name through Play.Call, must be the shared text for finished
            // kits.
            foreach (Construction kind in new[] { Construction.Campfire, Construction.Wall, Construction.Storage, Construction.Gate, Construction.Shelter })
            {
                Assert.Equal(SurvivalGame.BuildName(kind), GameWindow.ItemName(SurvivalGame.Kit(kind)));
                Assert.Equal("已加工的成品。点选后在室外空地左键放置，右键取消。", Play.Call<string>(typeof(GameWindow), "ItemDescription", SurvivalGame.Kit(kind)));
            }
        }

        // ---------------- fires ----------------

        static float Burn(SurvivalGame g, Campfire fire, float seconds)
        {
            // Returns the fuel used over the run. It only holds when nothing feeds the fire
            // meanwhile, since feeding raises Fuel.
            float fuel = fire.Fuel;
            Play.Run(g, seconds);
            return fuel - fire.Fuel;
        }

        [Fact]
        public void FiresBurnFasterAtNightAndInRainButNotUnderAShelter()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            Campfire fire = Fire(g, new Point(16, 18));
            // Checked to one decimal place. By day a fire burns 1 unit in 4 seconds, and at hour
            // 22 it burns 4, four times as fast.
            Assert.Equal(1, Burn(g, fire, 4), 1);
            g.Hour = 22;
            Assert.Equal(4, Burn(g, fire, 4), 1);
            // Rain on day 2 at hour 8 raises the 4-second use to 1.3.
            g.Day = 2;
            g.Hour = 8;
            Assert.Equal(1.3f, Burn(g, fire, 4), 1);
            // A shelter at (16, 19), next to the fire at (16, 18), brings the rainy use back to
            // the daytime 1.
            Build(g, Construction.Shelter, new Point(16, 19));
            Assert.Equal(1, Burn(g, fire, 4), 1);
        }

        [Fact]
        public void ABurntOutFireStaysDarkUntilFed()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            Campfire fire = Fire(g, new Point(16, 18));
            var events = Play.Events(g);
            // With 0.1 fuel at night, one second burns the fire out. Fuel stops at 0 rather than
            // going negative, and FireOut is raised exactly once.
            fire.Fuel = .1f;
            g.Hour = 22;
            Play.Run(g, 1);
            Assert.Equal(0, fire.Fuel);
            Assert.Single(events, e => e.Type == GameEventType.FireOut);
            Assert.Equal("篝火熄灭了 · 添柴可以重新点燃。", g.Message);
            // The dark fire no longer protects the player standing at (18.5, 18.5).
            Assert.Null(g.Map.ProtectionAt(g.Player));
            g.Pack.TryAdd(Item.Wood, 8);
            // The first feed relights the fire straight to Refill. Two more reach MaxFuel, and the
            // three feeds take 6 of the 8 wood, leaving 2.
            g.FeedFire();
            Assert.Equal("篝火重新点燃 · 野兽退回黑暗。", g.Message);
            Assert.Equal(Campfire.Refill, fire.Fuel);
            g.FeedFire();
            g.FeedFire();
            Assert.Equal(Campfire.MaxFuel, fire.Fuel);
            Assert.Equal(2, g.Wood);
            // Feeding a full fire is refused and spends nothing.
            g.FeedFire();
            Assert.Equal("这堆篝火的燃料已经充足。", g.Message);
        }

        [Fact]
        public void FirelightShieldsThePlayerAndDrivesBeastsOut()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            Campfire fire = Fire(g, new Point(16, 18));
            g.Hour = 22;
            var beast = new SurvivalGame.Beast { Position = new PointF(18f, 19f), Age = 1 };
            g.Beasts.Add(beast);
            // At hour 22, the beast at (18, 19) starts inside this fire's protection.
            Assert.Same(fire, g.Map.ProtectionAt(beast.Position));
            // Two seconds later, the player's health is still 100 and the beast's position lies
            // outside the protected area.
            Play.Run(g, 2);
            Assert.Equal(100, g.Health);
            Assert.Null(g.Map.ProtectionAt(beast.Position));
        }

        // ---------------- earthworks ----------------

        [Fact]
        public void EarthToolsNeedANearFreeCellInClearSight()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            g.SetEarthTool(EarthMode.Dig);
            // From (18.5, 18.5), dig requests are checked in turn. Cell (23, 18) is too far. The
            // first board cell belongs to a building, transport or quest point. Cell (20, 18)
            // holds a tree, and (21, 18) lies behind it. Cell (17, 19) is free, shown by the null
            // reason.
            Assert.Equal("请靠近目标格。", g.EarthReason(new Point(23, 18)));
            Assert.Equal("这格属于建筑、交通设施或任务点。", g.EarthReason(RiverDistrict.Boards[0]));
            Assert.Equal("先清理树木、资源或建造物。", g.EarthReason(new Point(20, 18)));
            Assert.Equal("中间有遮挡。", g.EarthReason(new Point(21, 18)));
            Assert.Null(g.EarthReason(new Point(17, 19)));
            // At (25.5, 0.5) the player is swimming, and no earthwork is allowed until standing on
            // ground.
            Play.Place(g, new PointF(25.5f, .5f));
            Assert.True(g.Swimming);
            Assert.Equal("请在地面站稳后施工。", g.EarthReason(new Point(22, 0)));
        }

        [Fact]
        public void TrenchesTakeRiverWaterUntilFilledAndBlocksStandOnDryGround()
        {
            SurvivalGame g = At(21.9f, 1.5f);
            // The player stands in (21, 1). Near is beside the river at (23, 1), and far is one
            // step further from it. Fill needs loose soil, and the river can't be dug lower.
            Point river = new Point(23, 1), near = new Point(22, 2), far = new Point(21, 2);
            g.SetEarthTool(EarthMode.Fill);
            Assert.Equal("没有土方，先挖一格地面。", g.EarthReason(far));
            g.SetEarthTool(EarthMode.Dig);
            Assert.Equal("这格已经挖低，或原本就是深水。", g.EarthReason(river));
            // Digging far alone gives 1 soil and stays dry, since it has no link to the river.
            g.ApplyEarthTool(far);
            Assert.Equal("挖掘完成，获得 1 份土。", g.Message);
            Assert.False(g.Map.SwimmingWater(World.Middle(far)));
            // Digging near joins far to the river, and both become swimming water.
            g.ApplyEarthTool(near);
            Assert.Equal("河水已流入这段沟渠。", g.Message);
            Assert.True(g.Map.SwimmingWater(World.Middle(far)));
            g.SetEarthTool(EarthMode.Fill);
            // Filling near uses the soil and returns it to Base. The channel is then worked out
            // again, so far is cut off and dry.
            g.ApplyEarthTool(near);
            Assert.Equal("地面已填平，连通水渠已重新计算。", g.Message);
            Assert.False(g.Map.SwimmingWater(World.Middle(far)));
            Assert.Equal(EarthTile.Base, g.Map.EarthAt(near));
            g.ApplyEarthTool(near);
            Assert.Equal("这格已经填平。", g.EarthReason(near));
            g.SetEarthTool(EarthMode.Block);
            // Block mode refuses the river cell, an empty stone supply and the cell under the
            // player.
            Assert.Equal("先填平水格，再放方块。", g.EarthReason(river));
            Assert.Equal("背包里没有石料。", g.EarthReason(far));
            Assert.Equal("不能把方块放在脚下。", g.EarthReason(new Point(21, 1)));
            g.Pack.TryAdd(Item.Stone, 1);
            // One stone makes a block that is solid even to swimmers.
            g.ApplyEarthTool(far);
            Assert.Equal("石方块已放置。", g.Message);
            Assert.True(g.Map.SolidTile(far, true));
            Assert.Equal("先挖掉已有方块。", g.EarthReason(far));
            g.SetEarthTool(EarthMode.Dig);
            // Wood in slots 1 to 15 fills the pack, so digging the block is refused because the
            // returned stone would not fit. Spending 20 wood frees a slot. The block then comes
            // out, returning 1 stone and leaving far a Trench.
            for (int slot = 1; slot < Backpack.SlotCount; slot++) g.Pack.TryAdd(Item.Wood, 20);
            Assert.Equal("背包放不下回收的石料。", g.EarthReason(far));
            g.Pack.TrySpend(Item.Wood, 20);
            g.ApplyEarthTool(far);
            Assert.Equal("已拆除方块，回收 1 石料。", g.Message);
            Assert.Equal(EarthTile.Trench, g.Map.EarthAt(far));
        }

        // ---------------- veins ----------------

        [Fact]
        public void ABrokenVeinGrowsBackTheNextDayUnlessThePlayerStandsInIt()
        {
            var map = new SurvivalGame().Map;
            // Item1 is the vein's cell and Item3 the number of strikes it takes. Striking that
            // many times on day 3 removes it.
            var vein = World.Veins[0];
            for (int strike = 0; strike < vein.Item3; strike++)
            {
                Assert.True(map.TryVein(vein.Item1, out int index));
                map.StrikeVein(index, 3);
            }
            Assert.False(map.TryVein(vein.Item1, out _));
            map.SyncVeins(3, PointF.Empty);
            // On day 4, a player standing at the vein's middle keeps it from coming back. Synced
            // again from another point, it returns with its damage reset to 0.
            map.SyncVeins(4, World.Middle(vein.Item1));
            Assert.False(map.TryVein(vein.Item1, out _));
            map.SyncVeins(4, PointF.Empty);
            Assert.True(map.TryVein(vein.Item1, out _));
            Assert.Equal(0, map.VeinDamage(0));
        }

        // ---------------- saves of the camp ----------------

        [Fact]
        public void TheCampAndTheEarthworksComeBackFromTheSave()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            Campfire fire = Fire(g, new Point(16, 18));
            // Each change made here is checked after loading. The fire keeps 40 fuel and the gate
            // opened from row 17 stays open. The chest keeps 4 stone and the tree at (20, 18)
            // stays cut. The trench at (19, 17) remains with its 1 loose soil, and the node at
            // (13, 2) stays harvested.
            fire.Fuel = 40;
            Build(g, Construction.Gate, new Point(18, 16));
            Build(g, Construction.Storage, new Point(17, 19));
            g.Harvest(new PointF(20.5f, 18.5f));
            Play.Place(g, new PointF(18.5f, 17.6f));
            g.Interact();
            Play.Place(g, new PointF(17.5f, 18.4f));
            g.Pack.TryAdd(Item.Stone, 4);
            g.Interact();
            // The chest was opened by the Interact call above, so Slot finds the stone's pack slot
            // to move in.
            g.TransferStorage(Slot(g.Pack, Item.Stone), true);
            g.SetEarthTool(EarthMode.Dig);
            g.ApplyEarthTool(new Point(19, 17));
            Play.Place(g, new PointF(14.5f, 2.5f));
            g.Harvest(new PointF(13.5f, 2.5f));
            string path = Path.Combine(Play.SaveFolder, "camp-test.sav");
            // SaveStore.Write reports success as a bool, and Load reports an unreadable file
            // through its out flag.
            Assert.True(SaveStore.Write(path, g));
            SurvivalGame loaded = SaveStore.Load(path, out bool unreadable);
            Assert.False(unreadable);
            Assert.True(loaded.Map.TryFire(new Point(16, 18), out Campfire again) && again.Fuel == 40);
            Assert.True(loaded.Map.GateOpen(new Point(18, 16)));
            Assert.True(loaded.Map.TryChest(new Point(17, 19), out Backpack chest) && chest.Quantity(Item.Stone) == 4);
            Assert.False(loaded.Map.HasTree(new Point(20, 18)));
            Assert.Equal(EarthTile.Trench, loaded.Map.EarthAt(new Point(19, 17)));
            Assert.Equal(1, loaded.LooseSoil);
            Assert.False(loaded.Map.TryResource(new Point(13, 2), out _));
        }

        [Fact]
        public void CampRecordsThatBreakTheirRulesAreRejected()
        {
            var map = new World();
            // Only InvalidDataException counts as a refusal, so any other exception still fails
            // the test.
            Func<Action<BinaryWriter>, Action<BinaryReader>, bool> reads = (write, read) =>
            {
                var data = new MemoryStream();
                write(new BinaryWriter(data));
                data.Position = 0;
                try { read(new BinaryReader(data)); return true; } catch (InvalidDataException) { return false; }
            };
            // An earth record is written as an int count, then an int x, an int y and a flag byte
            // per cell. Trench and Fill together are refused, and so is a byte with no flags.
            Assert.False(reads(w => { w.Write(1); w.Write(3); w.Write(4); w.Write((byte)(EarthTile.Trench | EarthTile.Fill)); }, map.ReadEarth));
            Assert.False(reads(w => { w.Write(1); w.Write(3); w.Write(4); w.Write((byte)0); }, map.ReadEarth));
            // Terrain changes are written as a leading int, a count, then x, y and a Construction
            // byte per record, with fuel after a campfire. Two records for cell (3, 4) are
            // refused, and so is a campfire record whose fuel is one above MaxFuel.
            Assert.False(reads(w => { w.Write(0); w.Write(2); for (int i = 0; i < 2; i++) { w.Write(3); w.Write(4); w.Write((byte)Construction.Wall); } },
                r => map.ReadTerrainChanges(r, new PointF(3, 4))));
            Assert.False(reads(w => { w.Write(0); w.Write(1); w.Write(3); w.Write(4); w.Write((byte)Construction.Campfire); w.Write(Campfire.MaxFuel + 1); },
                r => map.ReadTerrainChanges(r, new PointF(3, 4))));
        }

        // ---------------- weather and the day ----------------

        [Fact]
        public void TheThreeDayWeatherCycle()
        {
            var g = new SurvivalGame();
            // Each step sets the hour just short of a change and runs 0.2 seconds past it. At 6.99
            // on day 2, rain begins.
            g.Day = 2;
            g.Hour = 6.99f;
            Play.Run(g, .2f);
            Assert.Equal(Weather.Rain, g.Sky);
            Assert.Equal("开始下雨 · 露天篝火消耗更快。", g.Message);
            g.Day = 3;
            // At 13.59 on day 3 the downpour starts and closes the fords. At 15.39 the sky clears
            // and they open again.
            g.Hour = 13.59f;
            Play.Run(g, .2f);
            Assert.Equal(Weather.Downpour, g.Sky);
            Assert.True(g.Map.FordsClosed);
            g.Hour = 15.39f;
            Play.Run(g, .2f);
            Assert.Equal(Weather.Clear, g.Sky);
            Assert.Equal("雨停了 · 浅滩可以通过。", g.Message);
            Assert.False(g.Map.FordsClosed);
        }

        [Fact]
        public void DuskFailsAnUnfinishedGatherAndDawnEndsTheNight()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            int checkpoints = 0;
            // The counter shows how many times DawnCheckpoint is raised during the test.
            g.DawnCheckpoint += () => checkpoints++;
            g.Task = Quest.Gather;
            // A gather quest still running as hour 17.99 passes into dusk fails.
            g.Hour = 17.99f;
            Play.Run(g, .2f);
            Assert.Equal(Quest.Failed, g.Task);
            Assert.Equal("天黑了。留意林子边缘。", g.Message);
            g.Task = Quest.SurviveNight;
            g.Beasts.Add(new SurvivalGame.Beast { Position = new PointF(12.5f, -23.5f) });
            // Passing hour 5.99 into dawn clears the beasts, moves the quest to ReturnToChief and
            // raises DawnCheckpoint exactly once.
            g.Hour = 5.99f;
            Play.Run(g, .2f);
            Assert.Empty(g.Beasts);
            Assert.Equal(Quest.ReturnToChief, g.Task);
            Assert.Equal(1, checkpoints);
        }

        // ---------------- beasts and the revolver ----------------

        [Fact]
        public void BeastsSpawnOnlyAtNightOffVillageGround()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            // Update is driven directly at 60 ticks a second, with a predicate that always returns
            // true. Ten seconds of day spawn nothing.
            for (int tick = 0; tick < 600; tick++) g.Update(1 / 60f, PointF.Empty, p => true);
            Assert.Empty(g.Beasts);
            g.Hour = 22;
            // Twenty seconds at hour 22 spawn between 1 and 4 beasts, while ten seconds on village
            // ground at (18, 18) spawn none.
            for (int tick = 0; tick < 1200; tick++) g.Update(1 / 60f, PointF.Empty, p => true);
            Assert.InRange(g.Beasts.Count, 1, 4);
            g.Beasts.Clear();
            Play.Place(g, new Point(18, 18));
            for (int tick = 0; tick < 600; tick++) g.Update(1 / 60f, PointF.Empty, p => true);
            Assert.Empty(g.Beasts);
        }

        [Fact]
        public void SneakingShortensABeastsSight()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            g.Hour = 22;
            var events = Play.Events(g);
            // The beast stands 5 units east. A tenth of a second of sneaking raises no alert, but
            // the same time without sneaking does.
            g.Beasts.Add(new SurvivalGame.Beast { Position = new PointF(7.5f, -23.5f), Age = 1 });
            g.Sneaking = true;
            Play.Run(g, .1f);
            Assert.DoesNotContain(events, e => e.Type == GameEventType.BeastAlerted);
            g.Sneaking = false;
            Play.Run(g, .1f);
            Assert.Contains(events, e => e.Type == GameEventType.BeastAlerted);
        }

        [Fact]
        public void ALastStrikeDownsThePlayer()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            g.Hour = 22;
            g.Health = 10;
            var events = Play.Events(g);
            // A beast 0.8 units away at night takes the last 10 health within 1.5 seconds, setting
            // the death message and raising PlayerDown.
            g.Beasts.Add(new SurvivalGame.Beast { Position = new PointF(3.3f, -23.5f), Age = 1 });
            Play.Run(g, 1.5f);
            Assert.Equal(0, g.Health);
            Assert.Equal("你倒下了", g.Message);
            Assert.Contains(events, e => e.Type == GameEventType.PlayerDown);
        }

        [Fact]
        public void TheRevolverMissesWaitsAndSendsATwiceHitBeastAway()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            // Selecting the revolver fails with a shop hint until one is in the pack.
            g.SelectWeapon(Item.Revolver);
            Assert.Equal("背包里还没有左轮。可以到新和枪械铺购买。", g.Message);
            g.Pack.TryAdd(Item.Revolver, 1);
            g.SelectWeapon(Item.Revolver);
            var beast = new SurvivalGame.Beast { Position = new PointF(6.5f, -23.5f), Age = 1 };
            g.Beasts.Add(beast);
            // A shot 3 units north misses the beast 4 units east. A second shot straight after is
            // also reported as a miss, since no time has passed since the first.
            g.UseRevolver(new PointF(2.5f, -26.5f));
            Assert.Equal("没有击中野兽。", g.Message);
            g.UseRevolver(beast.Position);
            Assert.Equal("没有击中野兽。", g.Message);
            // After 0.7 seconds, a hit makes the beast retreat for a while.
            Play.Run(g, .7f);
            g.UseRevolver(beast.Position);
            Assert.Equal("击中变异野兽，它暂时退开。", g.Message);
            Play.Run(g, .7f);
            // Retreat is zeroed so the second hit is tested alone. It drives the beast off and
            // sets Retreat to 9.
            beast.Retreat = 0;
            g.UseRevolver(beast.Position);
            Assert.Equal("变异野兽被击退，逃向林中。", g.Message);
            Assert.Equal(9, beast.Retreat);
            // At cell (14, 16), inside the village, the revolver is put away instead of fired.
            Play.Place(g, new Point(14, 16));
            Play.Run(g, .7f);
            g.UseRevolver(new PointF(20, 16));
            Assert.Equal("村庄和城市内收起武器。", g.Message);
        }

        // ---------------- tracks, fishing, cooking ----------------

        [Fact]
        public void RainWashesTracksAwayFaster()
        {
            SurvivalGame g = At(2.5f, -23.5f);
            var mark = new TrailMark(new PointF(3, -23), new PointF(1, 0), false);
            g.Tracks.Add(mark);
            // Ten seconds in the starting weather age the mark by about 10.
            Play.Run(g, 10);
            Assert.InRange(mark.Age, 9.9f, 10.3f);
            // At hour 16, five seconds add about 20, four times the earlier rate.
            g.Hour = 16;
            Play.Run(g, 5);
            Assert.InRange(mark.Age, 29.8f, 30.6f);
            // The mark's direction (1, 0) is read as heading east and its age as fading. Four more
            // seconds remove it.
            g.InspectTracks();
            Assert.Equal("野兽足印 · 朝东方 · 痕迹变浅", g.Message);
            Play.Run(g, 4);
            Assert.Empty(g.Tracks);
        }

        [Fact]
        public void AFishGetsAwayFromTooEarlyTooLateOrAWalkAway()
        {
            SurvivalGame g = At(29.9f, 17.6f);
            // Casting and reeling in at once comes too early. The 0.7-second waits come before
            // each new cast.
            g.ToggleFishing();
            g.ToggleFishing();
            Assert.Equal("提竿太早了，等鱼咬钩再收线。", g.Message);
            Play.Run(g, .7f);
            g.ToggleFishing();
            // Left alone for 4.2 seconds, the fish breaks free and FishingSpot is cleared.
            Play.Run(g, 4.2f);
            Assert.Equal("鱼挣脱了。", g.Message);
            Assert.Null(g.FishingSpot);
            Play.Run(g, .7f);
            g.ToggleFishing();
            // Walking south for 0.3 seconds while the line is out reels it in.
            Play.Run(g, .3f, new PointF(0, 1));
            Assert.Equal("你走开了，鱼线已收回。", g.Message);
            // In a downpour the spot at the ford is under water.
            Play.Place(g, new PointF(24.5f, 21.6f));
            // At the ford spot during the hour 15.5 downpour, the cast is refused with a hint to
            // find a bank flag.
            g.Hour = 15.5f;
            Play.Run(g, .7f);
            g.ToggleFishing();
            Assert.Equal("找岸边的钓点旗。暴雨涨水时避开浅滩。", g.Message);
        }

        [Fact]
        public void CookingNeedsABurningFireAndTheIngredients()
        {
            SurvivalGame g = At(18.5f, 18.5f);
            g.Pack.TryAdd(Item.Berry, 3);
            // With no fire near, cooking is refused; soup also lacks its ingredients.
            g.Cook(Meal.Ration);
            Assert.Equal("靠近正在燃烧的篝火才能烹饪。", g.Message);
            Campfire fire = Fire(g, new Point(16, 18));
            g.Cook(Meal.Soup);
            Assert.Equal("烹饪材料不足。", g.Message);
            // A ration takes all 3 berries and gives 2 rations.
            g.Cook(Meal.Ration);
            Assert.Equal(2, g.Pack.Quantity(Item.Ration));
            Assert.Equal(0, g.Pack.Quantity(Item.Berry));
            g.Pack.TryAdd(Item.Fish, 1);
            // A wall at (17, 18), between the player at (18.5, 18.5) and the fire at (16, 18),
            // blocks cooking.
            Build(g, Construction.Wall, new Point(17, 18));
            g.Cook(Meal.GrilledFish);
            Assert.Equal("靠近正在燃烧的篝火才能烹饪。", g.Message);
            Play.Place(g, new PointF(16.5f, 19.6f));
            // Standing at (16.5, 19.6) beside a fire with 0 fuel, cooking is still refused. The
            // wood in the pack does not relight it.
            fire.Fuel = 0;
            g.Pack.TryAdd(Item.Wood, 1);
            g.Cook(Meal.GrilledFish);
            Assert.Equal("靠近正在燃烧的篝火才能烹饪。", g.Message);
        }
    }
}
