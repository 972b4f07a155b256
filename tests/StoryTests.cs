/*
 * The two story chapters and the expansion jobs (mine shortcut, ore,
 * beast den, North Fork bridge), each played through the window as the player does, and then
 * the rules they rest on: the story branches and their money and prices, the mine's layout,
 * the bridge and flood overlays, the site table and the den's spawn slowdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Each test builds its own window or game. The helpers at the end move the player, press keys
    /// and pick panel rows the way the window does, and FinishChapter1 jumps to the end of chapter
    /// 1 by setting its step fields.
    /// </summary>
    public class StoryTests
    {
        // ---- played through the window ----

        [Fact]
        public void Chapter1_RedClayCase_RunsFromTheNoticeToTheArchive()
        {
            var w = Play.Window(); var g = w.Game;
            // Reading the notice starts chapter 1 at step 1, tracks the chapter and routes to the
            // wreck.
            Visit(w, StoryTrail.Notice);
            Assert.Equal(1, g.FieldStep);
            Assert.Equal(TrackedJob.Chapter, g.Tracked);
            Assert.Equal(StoryTrail.Wreck, g.RouteTarget);
            Visit(w, StoryTrail.Wreck);
            // R is the track key; at the first print it reveals the trail to the old camp.
            Play.Place(g, StoryTrail.FirstPrint); Play.Key(w, Keys.R);
            Assert.Equal("深泥里只剩一串人的脚印，往西南旧营地。", g.Message);
            Visit(w, StoryTrail.Camp);
            Assert.Equal(Overlay.FieldDecision, Panel(w));
            // Paints one frame with the decision panel open, so drawing the panel is exercised
            // before a choice is made.
            Play.Paint(w).Dispose();
            Choose(w, 0);
            Visit(w, StoryTrail.Ridge);
            Visit(w, StoryTrail.Shelter); Choose(w, 0);
            Assert.True(g.CourierVisible);
            // Step 6 is the escort: Walk follows the route until the courier's arrival moves the
            // step on.
            Walk(w, () => g.FieldStep != 6);
            Assert.True(Noted(g, "艾达已到北岔。他说断掉的渡索和藏货棚可能有关，让你到上游渡口查一查。"));
            Visit(w, StoryTrail.RiverWest); Visit(w, StoryTrail.RiverEast);
            Visit(w, StoryTrail.Relay);
            // At the relay, a wrong light order (0 then 2) resets the lights and keeps the panel
            // open; the order 0, 1, 2 lights all three and closes it.
            Choose(w, 0); Choose(w, 2);
            Assert.Equal("灯号错了，信号台熄灯复位。", g.Message);
            Assert.Equal(Overlay.FieldDecision, Panel(w));
            Choose(w, 0); Choose(w, 1); Choose(w, 2);
            Assert.Equal(3, g.SignalLights);
            Assert.Equal(Overlay.None, Panel(w));
            Visit(w, StoryTrail.Rear); Choose(w, 1);
            Visit(w, StoryTrail.Lookout); Visit(w, StoryTrail.Staging);
            Assert.Equal(13, g.FieldStep);
            // House 21 holds the archive counter; choice 0 there pays 840 cents, finishes the
            // chapter and switches tracking to the shutdown job.
            Enter(w, 21); int before = g.Cents; Press(w);
            Assert.Equal(Overlay.FieldDecision, Panel(w));
            Choose(w, 0);
            Assert.True(g.ChapterFinished);
            Assert.Equal(840, g.Cents - before);
            Assert.True(Noted(g, "档案员收到完整账本，安排公开复核。第一章完成。"));
            Assert.Equal(TrackedJob.Shutdown, g.Tracked);
        }

        [Fact]
        public void Chapter2_JinheShutdown_RunsFromTheArchiveToTheHearing()
        {
            var w = Play.Window(); var g = w.Game;
            // With chapter 1 set as finished, the weir cell is still a bridge; once the cannery
            // stops at step 1, it turns to water.
            FinishChapter1(g);
            Assert.Equal(Terrain.Bridge, Ground(g, Weir));
            Enter(w, 21); Press(w);
            Assert.Equal(1, g.CityStep);
            Assert.True(g.CanneryStopped);
            Assert.Equal(Terrain.Water, Ground(g, Weir));
            // House 29 and house 25 give the other two statements.
            Visit(w, CityStory.Picketers);
            Enter(w, 29); Press(w);
            Enter(w, 25); Press(w);
            Assert.True(Noted(g, "三份口供都对上了。维修工可能困在泄洪渠，先把人找回来。"));
            Visit(w, CityStory.Spillway);
            // Going to the east gate before the west one is refused with a hint. The west gate
            // opens the weir crossing but floods the ditch, and the east gate then drains the
            // ditch to grass.
            Visit(w, CityStory.EastGate);
            Assert.Equal("先西后东，沿泄洪渠检查闸柄。", g.Message);
            Visit(w, CityStory.WestGate);
            Assert.Equal(Terrain.Bridge, Ground(g, Weir));
            Assert.Equal(Terrain.Water, Ground(g, Ditch));
            Visit(w, CityStory.EastGate);
            Assert.Equal(Terrain.Grass, Ground(g, Ditch));
            Visit(w, CityStory.Spillway);
            // Step 4 is the escort of the repair worker back from the spillway.
            Walk(w, () => g.CityStep != 4);
            Assert.True(Noted(g, "阿芒已安全抵达。他说备件的原封条在河港，官方货单有人动过。"));
            Visit(w, CityStory.NightDock);
            Assert.Equal(Overlay.CityDecision, Panel(w));
            Play.Paint(w).Dispose();
            // Choice 1 at the night dock is refused while the patrol is near; after the panel is
            // left, approaching again with sneak held lets the same choice move the story to step
            // 6.
            Choose(w, 1);
            Assert.Equal("港口巡工还在。退出面板，压低身子再靠近。", g.Message);
            Play.Key(w, Keys.Escape);
            Sneak(w, () => Press(w));
            Choose(w, 1);
            Assert.Equal(6, g.CityStep);
            Visit(w, CityStory.Relief); Choose(w, 0);
            // Fish price and money are read before the hearing; choice 1 there pays 2200 cents,
            // reopens the cannery and raises fish by 80 cents.
            int fish = g.ShopPrice(Item.Fish), before = g.Cents;
            Enter(w, 21); Press(w);
            Assert.Equal(Overlay.CityDecision, Panel(w));
            Choose(w, 1);
            Assert.Equal(2200, g.Cents - before);
            Assert.False(g.CanneryStopped);
            Assert.Equal(fish + 80, g.ShopPrice(Item.Fish));
            Assert.True(Noted(g, "罐头厂按限期协议开工，证人名单封存，设备每班检查。"));
        }

        [Fact]
        public void MineShortcut_ValveSwimWinchAndLiftJoinTheMineToTheCity()
        {
            var w = Play.Window(); var g = w.Game;
            // Going in at the mine gate puts the player at the gallery entrance and tracks the
            // mine job.
            Play.Place(g, ExpansionSites.MineGate); Press(w);
            Assert.Equal(World.Middle(ExpansionSites.Gallery), g.Player);
            Assert.Equal("旧矿里光线很暗，背包里的提灯可以照明。", g.Message);
            Assert.Equal(TrackedJob.Mine, g.Tracked);
            // Turning the valve routes to the winch, which Walk must reach by swimming; the winch
            // then needs two ropes and uses both.
            Play.Place(g, ExpansionSites.Valve); Press(w);
            Assert.Equal(ExpansionSites.Winch, g.RouteTarget);
            Assert.True(Walk(w, () => SurvivalGame.DistanceSquared(g.Player, World.Middle(ExpansionSites.Winch)) < 1f));
            Press(w);
            Assert.Equal("绞盘需要两捆绳索。可回矿口准备，也可打开背包制作。", g.Message);
            g.Pack.TryAdd(Item.Rope, 2); Press(w);
            Assert.Equal("绞盘升起来了，前方升降台可以出井。", g.Message);
            Assert.Equal(0, g.Pack.Quantity(Item.Rope));
            // The tunnel exit lift leads to the city grate and clears the route, and each further
            // press rides the lift the other way.
            Play.Place(g, ExpansionSites.TunnelExit); Press(w);
            Assert.Equal(World.Middle(ExpansionSites.CityGrate), g.Player);
            Assert.True(Noted(g, "矿区和锦河之间的捷径开放。东侧矿巷还可以采铜矿和铁矿。"));
            Assert.Null(g.RouteTarget);
            Press(w);
            Assert.Equal(World.Middle(ExpansionSites.TunnelExit), g.Player);
            Press(w);
            Assert.Equal(World.Middle(ExpansionSites.CityGrate), g.Player);
            // The first press enters the mine, and the second, at the gallery entrance, leads back
            // above ground.
            Play.Place(g, ExpansionSites.MineGate); Press(w); Press(w);
            Assert.Equal(World.Middle(ExpansionSites.MineGate), g.Player);
            Assert.False(g.Underground);
        }

        [Fact]
        public void MineOre_GalleriesOpenAndVeinsBreakAndGrowBack()
        {
            var w = Play.Window(); var g = w.Game;
            // The copper gate needs a pick; with a pick and 10 wood it opens and uses 4 wood,
            // leaving 6.
            Play.Place(g, ExpansionSites.CopperGate); Press(w);
            Assert.Equal("先带上工匠石镐，再清理封住的矿道。", g.Message);
            g.Pack.TryAdd(Item.Pick, 1); g.Pack.TryAdd(Item.Wood, 10); Press(w);
            Assert.Equal("支架已加固，赭石铜矿道开放。", g.Message);
            Assert.Equal(6, g.Pack.Quantity(Item.Wood));
            Point copper = World.Veins[2].Item1;
            // Veins[2] is copper and takes five strikes: the first four show progress out of 5,
            // and the fifth yields one ore.
            for (int i = 1; i <= 4; i++) Strike(w, copper, 2);
            Assert.Equal("铜矿 · 4/5", g.Message);
            Strike(w, copper, 2);
            Assert.Equal("+1 铜矿", g.Message);
            Assert.Equal(1, g.Pack.Quantity(Item.CopperOre));
            Play.Place(g, ExpansionSites.IronGate); Press(w);
            Assert.Equal("支架已加固，深层铁矿道开放。", g.Message);
            Point iron = World.Veins[4].Item1;
            Strike(w, iron, 2);
            Assert.Equal("铁矿 · 1/6", g.Message);
            // Half a second from hour 23.99 passes midnight. On the new day, the iron vein's one
            // hit is gone and the broken copper vein is whole again, so both show their first
            // strike.
            g.Hour = 23.99f; int day = g.Day;
            Play.Tick(w, 0.5f);
            Assert.Equal(day + 1, g.Day);
            Strike(w, iron, 2);
            Assert.Equal("铁矿 · 1/6", g.Message);
            Strike(w, copper, 2);
            Assert.Equal("铜矿 · 1/5", g.Message);
        }

        [Fact]
        public void BeastDen_TracksLeadToTheDenAndTheReportPays()
        {
            var w = Play.Window(); var g = w.Game;
            // The sighting starts the hunt and routes to the first track, and R at each track
            // follows the trail.
            Play.Place(g, ExpansionSites.Sighting); Press(w);
            Assert.Equal("巡林人发现几串兽迹。到北边第一处痕迹旁按追踪键。", g.Message);
            Assert.Equal(ExpansionSites.Tracks[0], g.RouteTarget);
            foreach (Point mark in ExpansionSites.Tracks) { Play.Place(g, mark); Play.Key(w, Keys.R); }
            Play.Tick(w);
            Assert.Equal("兽迹钻进了北坡巢穴。到入口旁观察。", g.Message);
            Assert.Equal(ExpansionSites.Den, g.RouteTarget);
            // At hour 22 the den is guarded: a plain look spawns one beast within 2 cells of the
            // den, and only a look with sneak held records the den.
            g.Hour = 22;
            Play.Place(g, ExpansionSites.Den); Press(w);
            Assert.Equal("巢穴里有动静。白天回来，或按住潜行键再观察。", g.Message);
            Assert.Single(g.Beasts, beast => SurvivalGame.DistanceSquared(beast.Position, World.Middle(ExpansionSites.Den)) < 4);
            Sneak(w, () => Press(w));
            Assert.Equal("记下巢穴的位置。回去向北岔巡林人报告。", g.Message);
            int before = g.Cents;
            Play.Place(g, ExpansionSites.Sighting); Press(w);
            // The report pays 425 cents and clears the route.
            Assert.Equal(425, g.Cents - before);
            Assert.Equal("巢穴位置已报告，巡林人将绕开北坡，夜间减少野兽靠近渡口。", g.Message);
            Assert.Null(g.RouteTarget);
        }

        [Fact]
        public void NorthForkBridge_IsRebuiltAndTheCoachCrossesIt()
        {
            var w = Play.Window(); var g = w.Game;
            Play.Place(g, CoachRoutes.Stop(CoachStop.NorthFork)); Press(w);
            // Before the repair, the coach offers no route over the new bridge.
            Assert.DoesNotContain(Rows(w), row => row.StartsWith("走新渡桥"));
            Play.Key(w, Keys.Escape);
            Play.Place(g, ExpansionSites.BridgeBoard); Press(w);
            Assert.Equal("北岔工匠托你修复旧渡桥。需要 6 木材、2 绳索。", g.Message);
            // Pressing again without materials names what is still missing.
            Press(w);
            Assert.Equal("还需要 6 木材和 2 绳索。", g.Message);
            g.Pack.TryAdd(Item.Wood, 6); g.Pack.TryAdd(Item.Rope, 2);
            int before = g.Cents; Press(w);
            Assert.Equal("北岔旧渡桥已通。村民改走新桥，工匠给了三元六角。", g.Message);
            Assert.Equal(360, g.Cents - before);
            // Cell (25, -4) lies on the bridge row and is now decked.
            Assert.Equal(Terrain.Bridge, Ground(g, new Point(25, -4)));
            Play.Place(g, CoachRoutes.Stop(CoachStop.NorthFork)); Press(w);
            // The new route costs 100 cents (shown as 1.00), so once the coach has arrived, within
            // at most 20 seconds of ticks, the net gain is 360 - 100 = 260 cents.
            int row = Rows(w).FindIndex(text => text == "走新渡桥 · 前往木棉湿地 · 1.00 元");
            Row(w, row);
            Assert.Equal("阿洛扬鞭出发 · 北岔新渡桥 · 已付 1.00 元", g.Message);
            Assert.Equal(Overlay.None, Panel(w));
            for (int i = 0; i < 40 && g.Journey != JourneyKind.None; i++) Play.Tick(w, 0.5f);
            Assert.True(Noted(g, "马车到站 · 木棉湿地"));
            Assert.Equal(260, g.Cents - before);
        }

        // ---- rules: story branches ----

        [Fact]
        public void FieldBranches_RiverLeadAndShelterNeedWhatTheyName()
        {
            var w = Play.Window(); var g = w.Game;
            // Camp choice 2 leads the chapter by the river; after a tick the route points to the
            // west river site, and the mail bag found there points to the shelter.
            RunChapter(w, 4, camp: 2);
            Play.Tick(w);
            Assert.Equal(StoryTrail.RiverWest, g.RouteTarget);
            Play.Place(g, StoryTrail.RiverWest);
            Assert.Equal(StoryTrail.RiverWest, g.NearbyFieldSite());
            Press(w);
            Assert.Equal("捡到泡水邮袋，内页写着北岔避风棚。", g.Message);
            Visit(w, StoryTrail.Shelter);
            // Choice 1 needs two wood and choice 2 needs herbs, and both refusals keep step 5 with
            // the panel open. With three wood, choice 1 goes ahead and uses two, leaving 1.
            Choose(w, 1);
            Assert.Equal("需要两根木材。也能撬松横木。", g.Message);
            Choose(w, 2);
            Assert.Equal("需要一份草药。也能先打开出口。", g.Message);
            Assert.Equal(5, g.FieldStep);
            Assert.Equal(Overlay.FieldDecision, Panel(w));
            g.Pack.TryAdd(Item.Wood, 3); Choose(w, 1);
            Assert.Equal(6, g.FieldStep);
            Assert.Equal(1, g.Pack.Quantity(Item.Wood));
        }

        [Fact]
        public void FieldBranches_LedgerNeedsRationOrRearWindowOrWakesTheBeast()
        {
            var w = Play.Window(); var g = w.Game;
            RunChapter(w, 10);
            Visit(w, StoryTrail.Cache);
            // Choice 0 needs a ration and choice 1 needs a visit to the rear window first, so both
            // leave the step at 10. Choice 2 moves on but wakes a story beast.
            Choose(w, 0);
            Assert.Equal("背包里没有口粮，可以从后窗接近。", g.Message);
            Choose(w, 1);
            Assert.Equal("先从棚北绕到后窗，再动手。", g.Message);
            Assert.Equal(10, g.FieldStep);
            Choose(w, 2);
            Assert.Equal(11, g.FieldStep);
            Assert.Contains(g.Beasts, beast => beast.StoryBeast);
        }

        [Fact]
        public void FieldBranches_ArchivePaysLessWithoutTheStitchingAndOffersTwoChoices()
        {
            var w = Play.Window(); var g = w.Game;
            RunChapter(w, 13, camp: 1);
            // Camp choice 1 leaves no third option at the archive: its text is empty and choosing
            // it fails. Choice 1 pays 720 cents, 120 less than the 840 that choice 0 pays in the
            // full run.
            Enter(w, 21); Press(w);
            Assert.Equal("", g.FieldPrompt().third);
            Assert.False(g.ChooseFieldAction(2));
            int before = g.Cents;
            Choose(w, 1);
            Assert.Equal(720, g.Cents - before);
            Assert.True(Noted(g, "档案员会核对副本，并保护提供消息的人。第一章完成。"));
        }

        [Fact]
        public void CityBranches_SlipColdStoreAndJointHearingSetPayAndPrices()
        {
            var w = Play.Window(); var g = w.Game;
            FinishChapter1(g);
            RunCity(w, 5);
            // Choice 2 at the night dock sends the player to the counter of house 29 for the slip,
            // and collecting it moves the story to step 6.
            Visit(w, CityStory.NightDock); Choose(w, 2);
            Assert.Equal("到装卸仓柜台调取存单。", g.Message);
            Assert.Equal(VillageMap.Houses[29].Cell, g.RouteTarget);
            Enter(w, 29); Press(w);
            Assert.Equal(6, g.CityStep);
            // After relief choice 2, choice 0 is no longer accepted.
            Visit(w, CityStory.Relief); Choose(w, 2);
            Assert.False(g.ChooseCityAction(0));
            int wood = g.ShopBuyPrice(Item.Wood, true), before = g.Cents;
            // Hearing choice 2 pays 1850 cents, sets fish to 155 and cuts the wood buy price to 80
            // percent with integer division, for example 130 to 104.
            Enter(w, 21); Press(w); Choose(w, 2);
            Assert.Equal(1850, g.Cents - before);
            Assert.Equal(155, g.ShopPrice(Item.Fish));
            Assert.Equal(wood * 80 / 100, g.ShopBuyPrice(Item.Wood, true));
        }

        [Fact]
        public void FieldEscort_IsSavedAndReadBackMidWay()
        {
            var w = Play.Window(); var g = w.Game;
            RunChapter(w, 6);
            int ticks = 0;
            // done is checked before each tick, so ++ticks first exceeds 90 on its 91st call and
            // exactly 90 ticks run, enough for the courier to leave the shelter.
            Walk(w, () => ++ticks > 90);
            Assert.NotEqual(World.Middle(StoryTrail.Shelter), g.CourierPosition);
            // The save keeps the escort visible and the courier at the same mid-way point.
            SurvivalGame loaded = Reload(g);
            Assert.True(loaded.CourierVisible);
            Assert.Equal(g.CourierPosition, loaded.CourierPosition);
        }

        // ---- rules: overlays ----

        [Fact]
        public void CityFlood_FollowsTheGatesAndIsRestoredOnLoad()
        {
            var w = Play.Window(); var g = w.Game;
            FinishChapter1(g);
            // At step 3 both gates are shut, so the weir is water and solid to a walker.
            RunCity(w, 3);
            Assert.Equal(Terrain.Water, Ground(g, Weir));
            Assert.True(g.Map.SolidTile(Weir, false));
            Visit(w, CityStory.WestGate);
            Assert.Equal(Terrain.Bridge, Ground(g, Weir));
            Assert.Equal(Terrain.Water, Ground(g, Ditch));
            SurvivalGame loaded = Reload(g);
            Assert.Equal(Terrain.Bridge, Ground(loaded, Weir));
            Assert.Equal(Terrain.Water, Ground(loaded, Ditch));
            // On this loaded map, SetCityFlood(2) leaves the terrain revision unchanged, while
            // level 0 drains the ditch and keeps the weir bridge.
            int revision = loaded.Map.TerrainRevision;
            loaded.Map.SetCityFlood(2);
            Assert.Equal(revision, loaded.Map.TerrainRevision);
            loaded.Map.SetCityFlood(0);
            Assert.Equal(Terrain.Grass, Ground(loaded, Ditch));
            Assert.Equal(Terrain.Bridge, Ground(loaded, Weir));
        }

        [Fact]
        public void VillageBridge_DecksEveryRiverCellOfItsRowAndSurvivesReload()
        {
            var g = new SurvivalGame();
            List<Point> river = new List<Point>();
            // Collects every water cell of row -4 between columns 15 and 38; each must be a bridge
            // cell, while the job board beside them is not.
            for (int x = 15; x <= 38; x++)
            {
                Terrain t;
                if (World.TrySurveyTerrain(new Point(x, -4), out t) && t == Terrain.Water) river.Add(new Point(x, -4));
            }
            Assert.NotEmpty(river);
            Assert.All(river, cell => Assert.True(ExpansionSites.Bridge(cell)));
            Assert.False(ExpansionSites.Bridge(ExpansionSites.BridgeBoard));
            // Before the repair, the board is walkable and every river cell is solid to a walker.
            Assert.False(g.Map.SolidTile(ExpansionSites.BridgeBoard, false));
            Assert.All(river, cell => Assert.True(g.Map.SolidTile(cell, false)));
            // The first Interact takes the job, and with 6 wood and 2 rope the second builds the
            // bridge.
            Play.Place(g, ExpansionSites.BridgeBoard); g.Interact();
            g.Pack.TryAdd(Item.Wood, 6); g.Pack.TryAdd(Item.Rope, 2); g.Interact();
            Assert.All(river, cell => Assert.Equal(Terrain.Bridge, Ground(g, cell)));
            Assert.All(river, cell => Assert.False(g.Map.SolidTile(cell, false)));
            SurvivalGame loaded = Reload(g);
            Assert.All(river, cell => Assert.Equal(Terrain.Bridge, Ground(loaded, cell)));
            // Rebuilding the bridge again after loading does not raise the terrain revision.
            int revision = loaded.Map.TerrainRevision;
            loaded.Map.RebuildVillageBridge();
            Assert.Equal(revision, loaded.Map.TerrainRevision);
        }

        // ---- rules: the mine ----

        [Fact]
        public void MineLayout_WinchNeedsASwimAndGalleriesStayShutUntilOpened()
        {
            var g = new SurvivalGame();
            Play.Place(g, ExpansionSites.Gallery);
            // Every mine site is floor.
            Point[] sites = { ExpansionSites.Gallery, ExpansionSites.Valve, ExpansionSites.Winch, ExpansionSites.TunnelExit, ExpansionSites.CopperGate, ExpansionSites.IronGate };
            Assert.All(sites, cell => Assert.False(g.Map.SolidTile(cell, false)));
            // The winch lies beyond water: reach on foot misses it and reach with swimming finds
            // it, while the tunnel exit can be reached on foot.
            Assert.DoesNotContain(ExpansionSites.Winch, Reach(g, false));
            Assert.Contains(ExpansionSites.Winch, Reach(g, true));
            Assert.Contains(ExpansionSites.TunnelExit, Reach(g, false));
            // No gallery cell can be reached before a gallery is opened; OpenGallery(1) exposes
            // gallery 1 only, and OpenGallery(2) then exposes gallery 2.
            Assert.DoesNotContain(Reach(g, true), cell => ExpansionSites.GalleryAt(cell) != 0);
            g.Map.OpenGallery(1);
            HashSet<Point> open = Reach(g, true);
            Assert.Contains(open, cell => ExpansionSites.GalleryAt(cell) == 1);
            Assert.DoesNotContain(open, cell => ExpansionSites.GalleryAt(cell) == 2);
            g.Map.OpenGallery(2);
            Assert.Contains(Reach(g, true), cell => ExpansionSites.GalleryAt(cell) == 2);
        }

        [Fact]
        public void MineVeins_LieInTheirGalleriesRegrowAroundThePlayerAndKeepTheirStrikesOnLoad()
        {
            var g = new SurvivalGame();
            Play.Place(g, ExpansionSites.Gallery);
            // 3 opens both galleries here, as the loop below needs floor next to the veins of
            // galleries 1 and 2.
            g.Map.OpenGallery(3);
            HashSet<Point> floor = Reach(g, true);
            for (int i = 0; i < World.Veins.Length; i++)
            {
                var vein = World.Veins[i];
                // Copper veins lie in gallery 1 and the rest in gallery 2. Each vein is off the
                // wall, is found by TryVein at its own index, and has a floor cell one step away.
                Assert.Equal(vein.Item2 == Item.CopperOre ? 1 : 2, ExpansionSites.GalleryAt(vein.Item1));
                Assert.False(ExpansionSites.MineWall(vein.Item1));
                Assert.True(g.Map.TryVein(vein.Item1, out int index) && index == i);
                Assert.Contains(floor, cell => Math.Abs(cell.X - vein.Item1.X) + Math.Abs(cell.Y - vein.Item1.Y) == 1);
            }
            Point cell0 = World.Veins[0].Item1;
            // Item3 strikes on day 4 break vein 0 and leave its cell walkable.
            for (int i = 0; i < World.Veins[0].Item3; i++) g.Map.StrikeVein(0, 4);
            Assert.False(g.Map.SolidTile(cell0, false));
            // On day 5 the vein does not grow back while the player stands on its cell; synced
            // with the player at the gallery entrance, it returns and blocks again.
            g.Map.SyncVeins(5, World.Middle(cell0));
            Assert.False(g.Map.TryVein(cell0, out _));
            g.Map.SyncVeins(5, World.Middle(ExpansionSites.Gallery));
            Assert.True(g.Map.TryVein(cell0, out _));
            Assert.True(g.Map.SolidTile(cell0, false));
            // Two strikes on vein 1 and the three open galleries come back unchanged from a save.
            g.Map.StrikeVein(1, g.Day); g.Map.StrikeVein(1, g.Day);
            SurvivalGame loaded = Reload(g);
            Assert.Equal(2, loaded.Map.VeinDamage(1));
            Assert.Equal(3, loaded.Map.MineGalleries);
        }

        // ---- rules: the site table and the den ----

        [Fact]
        public void ExpansionSites_MineIsWalledAndEachSiteAnswersItsOwnInteraction()
        {
            Rectangle mine = ExpansionSites.Mine;
            // The top and last rows of the mine rectangle are wall and the row just below it is
            // not; the first and last columns are wall on every row.
            for (int x = mine.Left; x < mine.Right; x++)
            {
                Assert.True(ExpansionSites.MineWall(new Point(x, mine.Top)));
                Assert.True(ExpansionSites.MineWall(new Point(x, mine.Bottom - 1)));
                Assert.False(ExpansionSites.MineWall(new Point(x, mine.Bottom)));
            }
            for (int y = mine.Top; y < mine.Bottom; y++)
                Assert.True(ExpansionSites.MineWall(new Point(mine.Left, y)) && ExpansionSites.MineWall(new Point(mine.Right - 1, y)));
            // The gates themselves and a cell outside the mine belong to no gallery.
            Assert.Equal(0, ExpansionSites.GalleryAt(ExpansionSites.CopperGate));
            Assert.Equal(0, ExpansionSites.GalleryAt(new Point(310, 10)));
            // The gate prompts (reach 1.5) go first, so no lift or gallery portal may lie in it.
            foreach (Point gate in new[] { ExpansionSites.CopperGate, ExpansionSites.IronGate })
                foreach (Point site in new[] { ExpansionSites.TunnelExit, ExpansionSites.Gallery, ExpansionSites.Valve, ExpansionSites.Winch })
                    Assert.True(SurvivalGame.DistanceSquared(World.Middle(gate), World.Middle(site)) > 1.5f * 1.5f, site + " near " + gate);
            // Sighting, three tracks and den each lie north of the one before (smaller Y) and at
            // least 4 cells from it (squared distance 16), all west of column 28, north of row 0
            // and off the story trail.
            Point[] hunt = { ExpansionSites.Sighting, ExpansionSites.Tracks[0], ExpansionSites.Tracks[1], ExpansionSites.Tracks[2], ExpansionSites.Den };
            for (int i = 1; i < hunt.Length; i++)
            {
                Assert.True(hunt[i].Y < hunt[i - 1].Y);
                Assert.True(SurvivalGame.DistanceSquared(World.Middle(hunt[i]), World.Middle(hunt[i - 1])) >= 16);
            }
            Assert.All(hunt, cell => Assert.True(cell.X < 28 && cell.Y < 0 && !StoryTrail.IsStorySite(cell)));
        }

        [Fact]
        public void BeastDen_NightObservationSpawnsOneGuardAndDayNeedsNoSneaking()
        {
            var g = new SurvivalGame();
            // Puts the hunt at the den; hour 21 is night.
            TrackToDen(g);
            g.Hour = 21;
            // Two plain looks at night leave progress at 3 with a single guard near the den; the
            // first look in daylight at hour 7 then advances to 4 without sneaking.
            g.Interact(); g.Interact();
            Assert.Single(g.Beasts, beast => SurvivalGame.DistanceSquared(beast.Position, World.Middle(ExpansionSites.Den)) < 4);
            Assert.Equal(3, g.DenProgress);
            g.Hour = 7;
            g.Interact();
            Assert.Equal(4, g.DenProgress);
        }

        [Fact]
        public void BeastDen_ReportedDenSlowsNightSpawnsOnTheNorthSlopeOnly()
        {
            var g = new SurvivalGame();
            TrackToDen(g);
            // A daytime observation and the report take progress to 5.
            g.Hour = 10; g.Interact();
            Play.Place(g, ExpansionSites.Sighting); g.Interact();
            Assert.Equal(5, g.DenProgress);
            // With the player by the last track on the north slope, the clock is set just before
            // 18 so night falls during the run, and events are collected as they happen.
            Play.Place(g, ExpansionSites.Tracks[2]);
            g.Hour = 17.99f;
            var events = Play.Events(g);
            Night(g, 9);
            int slope = events.Count(e => e.Type == GameEventType.BeastSpawned);
            // Beasts and events are cleared before a 14-second run far to the east; the slope
            // allows at most one spawn and the east at least two, with the east run the longer of
            // the two (14 against 9 seconds).
            g.Beasts.Clear(); events.Clear();
            Play.Place(g, new Point(40, -30));
            Night(g, 14);
            int east = events.Count(e => e.Type == GameEventType.BeastSpawned);
            Assert.True(slope <= 1 && east >= 2, slope + " / " + east);
        }

        // ---- helpers ----

        static readonly Point Weir = new Point(58, 13), Ditch = new Point(54, 8);

        static Overlay Panel(GameWindow w) { return Play.Get<Overlay>(w, "overlay"); }

        /// <summary>
        /// Charted terrain of a cell, which reflects overlays such as the flood and the rebuilt
        /// bridge.
        /// </summary>
        static Terrain Ground(SurvivalGame g, Point cell) { Terrain t; g.Map.ChartTerrain(cell, out t); return t; }

        /// <summary>
        /// True when any journal entry's text equals the given text exactly.
        /// </summary>
        static bool Noted(SurvivalGame g, string text) { return g.Journal.Exists(entry => entry.Text == text); }

        /// <summary>
        /// Interact, then the same key until any dialogue it opened is read to the end.
        /// </summary>
        static void Press(GameWindow w)
        {
            // At most 20 extra presses page through the dialogue, and a final tick lets the game
            // apply the result.
            Play.Key(w, Keys.E);
            for (int i = 0; i < 20 && w.Game.IsDialogueOpen; i++) Play.Key(w, Keys.E);
            Play.Tick(w);
        }

        static void Visit(GameWindow w, Point site)
        {
            // A site outdoors can be reached only after leaving the current house.
            if (w.Game.Indoors) Leave(w);
            Play.Place(w.Game, site); Press(w);
        }

        static void Row(GameWindow w, int row)
        {
            // Clicks 6 pixels inside the top-left corner of the given route row; decision and
            // coach panels share this row layout.
            Play.Click(w, Play.Call<Rectangle>(w, "RouteRow", Play.Frame(w), row).Location + new Size(6, 6));
        }

        /// <summary>
        /// Panel choices begin at row 2, so choice 0 is row 2.
        /// </summary>
        static void Choose(GameWindow w, int choice) { Row(w, choice + 2); }

        static List<string> Rows(GameWindow w)
        {
            // Text of each coach choice, taken from the window's CoachChoices list.
            return Play.Call<IEnumerable<Tuple<string, Action>>>(w, "CoachChoices").Select(row => row.Item1).ToList();
        }

        static void Sneak(GameWindow w, Action act)
        {
            // Control is the default sneak key; a short tick after pressing it lets the held key
            // take effect before the action runs.
            Play.Call<object>(w, "OnKeyDown", new KeyEventArgs(Keys.ControlKey));
            Play.Tick(w, 0.05f);
            act();
            Play.Call<object>(w, "OnKeyUp", new KeyEventArgs(Keys.ControlKey));
        }

        static void WalkInside(SurvivalGame g, PointF to, float near)
        {
            // Takes steps of 1/60 s, up to 120, until the player is within squared distance near
            // of the target, so near 3 means about 1.73 units. The world offset is turned into
            // input space as ((dx+dy)/2, (dy-dx)/2); a target straight along +X gives (0.5, -0.5)
            // before normalising.
            for (int i = 0; i < 120 && SurvivalGame.DistanceSquared(g.IndoorPosition, to) > near; i++)
            {
                float dx = to.X - g.IndoorPosition.X, dy = to.Y - g.IndoorPosition.Y;
                Play.Run(g, 1 / 60f, SurvivalGame.Normalize(new PointF((dx + dy) / 2, (dy - dx) / 2)));
            }
        }

        /// <summary>
        /// Goes in at the house door and walks to its counter.
        /// </summary>
        static void Enter(GameWindow w, int house)
        {
            if (w.Game.Indoors) Leave(w);
            Play.Place(w.Game, VillageLife.Door(VillageMap.Houses[house])); Press(w);
            // Service is the counter point of the room's plan, and walking to within squared
            // distance 3 of it brings the counter within reach.
            WalkInside(w.Game, RoomPlan.For(w.Game.Room.Role).Service, 3f);
        }

        /// <summary>
        /// Walks back to the room entrance and presses to go out.
        /// </summary>
        static void Leave(GameWindow w) { WalkInside(w.Game, RoomPlan.Entrance, 1f); Press(w); }

        /// <summary>
        /// Holds the move keys along the planned route, one tick at a time, until done; true when
        /// the player swam on the way.
        /// </summary>
        static bool Walk(GameWindow w, Func<bool> done)
        {
            var g = w.Game; bool swam = false;
            // Runs at most 1800 ticks of 1/60 s, 30 seconds of play; with no trail, no keys are
            // held but time still passes.
            for (int tick = 0; tick < 1800 && !done(); tick++)
            {
                Keys[] keys = { };
                if (g.Trail != null)
                {
                    // Route steps are along the axes: line up across the step, then go along it.
                    Point from = g.Trail[g.TrailIndex], to = g.Trail[Math.Min(g.TrailIndex + 1, g.Trail.Count - 1)];
                    float dx = to.X + .5f - g.Player.X, dy = to.Y + .5f - g.Player.Y;
                    // For a step along X, the player first lines up on Y and then moves; for a
                    // step along Y, the player first lines up on X. For example, for a step from
                    // (3,5) to (4,5) with the player at y 5.8, W and D are held until y is within
                    // 0.1 of 5.5.
                    bool alongY = to.X != from.X ? Math.Abs(dy) > .1f : Math.Abs(dx) <= .1f;
                    // The key pairs are the view's diagonals: S+A moves +Y, W+D -Y, D+S +X and A+W
                    // -X.
                    if (alongY ? Math.Abs(dy) > .1f : Math.Abs(dx) > .1f)
                        keys = alongY ? dy > 0 ? new[] { Keys.S, Keys.A } : new[] { Keys.W, Keys.D } : dx > 0 ? new[] { Keys.D, Keys.S } : new[] { Keys.A, Keys.W };
                }
                Play.Hold(w, 1 / 60f, keys);
                swam |= g.Swimming;
            }
            return swam;
        }

        /// <summary>
        /// Plays chapter 1 until the given step: the site of each step, its panel choice (camp
        /// choice as given, then the first that works) and the escort.
        /// </summary>
        static void RunChapter(GameWindow w, int until, int camp = 0)
        {
            var g = w.Game;
            // Each pass performs the action for the current step and must advance it, so a stuck
            // step fails at once rather than looping.
            while (g.FieldStep < until)
            {
                int step = g.FieldStep;
                // Step 2 is the track at the first print, step 6 the escort and step 13 the
                // archive with choice 0; step 10 visits the rear window instead of the route
                // target.
                if (step == 2) { Play.Place(g, StoryTrail.FirstPrint); Play.Key(w, Keys.R); }
                else if (step == 6) Walk(w, () => g.FieldStep != 6);
                else if (step == 13) { Enter(w, 21); Press(w); Choose(w, 0); }
                else Visit(w, step == 10 ? StoryTrail.Rear : g.ChapterRouteTarget);
                // Panel choices that steps 3, 5, 9 and 10 need after their visit; for step 9 they
                // are the relay's light order.
                if (step == 3) Choose(w, camp);
                if (step == 5 || step == 10) Choose(w, step == 5 ? 0 : 1);
                if (step == 9) { Choose(w, 0); Choose(w, 1); Choose(w, 2); }
                Assert.True(g.FieldStep > step, "stuck at step " + step);
            }
        }

        /// <summary>
        /// The end of chapter 1 as the archive choice leaves it.
        /// </summary>
        static void FinishChapter1(SurvivalGame g) { Play.Set(g, "FieldStep", 14); Play.Set(g, "ChapterStep", 9); }

        /// <summary>
        /// Plays chapter 2 up to the given step in the same way: step 0 the archive, step 1 the
        /// three statements, step 3 both gates in order, step 4 the escort, and the city target for
        /// the other steps.
        /// </summary>
        static void RunCity(GameWindow w, int until)
        {
            var g = w.Game;
            while (g.CityStep < until)
            {
                int step = g.CityStep;
                if (step == 0) { Enter(w, 21); Press(w); }
                else if (step == 1) { Visit(w, CityStory.Picketers); Enter(w, 29); Press(w); Enter(w, 25); Press(w); }
                else if (step == 3) { Visit(w, CityStory.WestGate); Visit(w, CityStory.EastGate); }
                else if (step == 4) { Visit(w, CityStory.Spillway); Walk(w, () => g.CityStep != 4); }
                else Visit(w, g.CityTarget);
                Assert.True(g.CityStep > step, "stuck at step " + step);
            }
        }

        static SurvivalGame Reload(SurvivalGame g)
        {
            // Round trip through a unique file under Play.Folder; the load must report the file as
            // readable.
            string path = Path.Combine(Play.Folder, Guid.NewGuid().ToString("N") + ".sav");
            Assert.True(SaveStore.Write(path, g));
            bool unreadable;
            SurvivalGame loaded = SaveStore.Load(path, out unreadable);
            Assert.False(unreadable);
            return loaded;
        }

        /// <summary>
        /// The mine floor reachable from the gallery entrance over cells that are not solid.
        /// </summary>
        static HashSet<Point> Reach(SurvivalGame g, bool swim)
        {
            // Breadth-first search over the four neighbours. swim decides whether water counts as
            // solid, and the start cell is always in the result.
            var seen = new HashSet<Point> { ExpansionSites.Gallery };
            var queue = new Queue<Point>(seen);
            while (queue.Count > 0)
            {
                Point cell = queue.Dequeue();
                foreach (Size step in new[] { new Size(1, 0), new Size(-1, 0), new Size(0, 1), new Size(0, -1) })
                    if (!g.Map.SolidTile(cell + step, swim) && seen.Add(cell + step)) queue.Enqueue(cell + step);
            }
            return seen;
        }

        static void Strike(GameWindow w, Point vein, float distance)
        {
            // Stands distance cells south of the vein's centre, or north when that spot is solid,
            // then clicks the vein's projected screen point; the 0.3 s tick lets the strike land.
            Play.Place(w.Game, new PointF(vein.X + .5f, vein.Y + .5f + distance));
            if (w.Game.Map.SolidTile(World.Cell(w.Game.Player), false)) Play.Place(w.Game, new PointF(vein.X + .5f, vein.Y + .5f - distance));
            Play.Click(w, Point.Round(Play.Call<PointF>(w, "Project", World.Middle(vein))));
            Play.Tick(w, .3f);
        }

        static void TrackToDen(SurvivalGame g)
        {
            // The same hunt as the played test, run on the model: the sighting, each track
            // inspected, then standing at the den without looking.
            Play.Place(g, ExpansionSites.Sighting); g.Interact();
            foreach (Point mark in ExpansionSites.Tracks) { Play.Place(g, mark); g.InspectTracks(); }
            Play.Place(g, ExpansionSites.Den);
        }

        /// <summary>
        /// Runs the model for a time with every spawn point counted as off screen.
        /// </summary>
        static void Night(SurvivalGame g, float seconds)
        {
            // No move input is given; for example, 9 seconds make about 540 updates.
            for (float t = 0; t < seconds; t += 1 / 60f) g.Update(1 / 60f, PointF.Empty, p => true);
        }
    }
}
