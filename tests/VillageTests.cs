/*
 * Village life: the first night for the chief of 红土村, houses and villagers, the
 * medicine delivery, the North Fork lookout, the survey notes, trade, the village job boards, the
 * rainy-night guide search and the old rest house.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Each test builds its own SurvivalGame, or a GameWindow and drives that window's Game, and
    /// steers it through the static Play helpers. Placement uses world points, and World.Middle
    /// turns a map cell into the point at its center.
    /// </summary>
    public class VillageTests
    {
        /// <summary>
        /// Follows the chief's opening quest from start to finish: talk, gather, craft and place a
        /// campfire, wait, return for the reward, then reach the east camp. Each Quest stage
        /// asserted here must be reached before the next step can act.
        /// </summary>
        [Fact]
        public void FirstNightForTheChiefEndsAtTheEastCamp()
        {
            var game = new SurvivalGame();
            // Standing just below the chief and ticking a tenth of a second is enough to open the
            // chief's dialogue; no Interact call is made.
            Play.Place(game, new PointF(14.5f, 16f));
            Play.Run(game, 0.1f);
            Assert.Equal("村长", game.Speaker);
            Close(game);
            Assert.Equal(Quest.Gather, game.Task);
            Play.Place(game, new PointF(14.5f, 20.5f));
            // The two harvests together are expected to give a Collected count of 10, so a change
            // to the yield of either cell breaks the next assert.
            game.Harvest(World.Middle(new Point(14, 22)));
            game.Harvest(World.Middle(new Point(15, 22)));
            Assert.Equal(10, game.Collected);
            Play.Place(game, new PointF(18.5f, 18.5f));
            // CraftKit returns true only when the pack holds the campfire's materials, and here
            // they come from the two harvests above.
            Assert.True(game.CraftKit(Construction.Campfire));
            // Construct needs placement mode with the kit chosen first, so BeginPlacement must
            // come before it.
            game.BeginPlacement(Item.CampfireKit);
            game.Construct(new Point(18, 20));
            Assert.Equal("营地已点燃 · 守到天亮，再回红土村。", game.Message);
            // 215 seconds of game time is expected to carry the quest through its waiting stage to
            // ReturnToChief.
            Play.Run(game, 215f);
            Assert.Equal(Quest.ReturnToChief, game.Task);
            Play.Place(game, new PointF(14.5f, 14.5f));
            game.Interact();
            Close(game);
            Assert.Equal("领取 8 个木材 · 沿东边小路过桥。", game.Message);
            Assert.Equal(8, game.Wood);
            // Arriving at the center of the east camp cell and ticking once completes the quest;
            // no interaction is needed there.
            Play.Place(game, World.Middle(VillageMap.EastCamp));
            Play.Run(game, 0.1f);
            Assert.Equal(Quest.Completed, game.Task);
            Assert.Equal("已到达河东营地。可以继续沿小路探索。", game.Message);
        }

        /// <summary>
        /// Takes the same start as above but builds nothing, and 91 seconds in the gather stage
        /// must end the quest as Failed and raise a QuestFailed event.
        /// </summary>
        [Fact]
        public void FirstNightFailsWhenDarkFallsBeforeTheCamp()
        {
            var game = new SurvivalGame();
            // Play.Events is attached before any step, so the list holds every event raised during
            // the test.
            var events = Play.Events(game);
            Play.Place(game, new PointF(14.5f, 16f));
            Play.Run(game, 0.1f);
            Close(game);
            Assert.Equal(Quest.Gather, game.Task);
            Play.Run(game, 91f);
            Assert.Equal(Quest.Failed, game.Task);
            Assert.Contains(events, e => e.Type == GameEventType.QuestFailed);
        }

        [Fact]
        public void HouseServiceIsGivenOnceAndTheDoorLeadsOut()
        {
            var game = new SurvivalGame();
            var events = Play.Events(game);
            // Houses[2] is the store. Its Role picks the room plan, and with it the service spot
            // the test walks to.
            HouseSite store = VillageMap.Houses[2];
            Play.Place(game, VillageLife.Door(store));
            game.Interact();
            Assert.Equal("物资仓库 · 货架间", game.LocationName());
            // The second Interact at the service spot must not pay again: Wood stays at the 5 from
            // the first visit.
            WalkIn(game, RoomPlan.For(store.Role).Service);
            game.Interact();
            Close(game);
            Assert.Equal("领取营地物资 · +5 木材", game.Message);
            game.Interact();
            Close(game);
            Assert.Equal(5, game.Wood);
            // Leaving puts the player back on the exact door point used to enter, not merely near
            // it.
            Leave(game);
            Assert.False(game.Indoors);
            Assert.Equal(VillageLife.Door(store), game.Player);
            // The half second of ticks at the village center must raise exactly one discovery
            // event for 北岔村; Assert.Single also fails on duplicates.
            Play.Place(game, World.Middle(VillageMap.Villages[2].Center));
            Play.Run(game, 0.5f);
            Assert.Single(events, e => e.Type == GameEventType.VillageDiscovered && e.Text == "北岔村");
        }

        [Fact]
        public void MedicineGoesFromTheHerbalistToTheInn()
        {
            var game = new SurvivalGame();
            Visit(game, VillageMap.Houses[3]);
            Assert.Equal("红土草药师", game.Speaker);
            Close(game);
            Assert.Equal("雨夜送药 · 药包已装入背包。", game.Message);
            Assert.Equal(1, game.Pack.Quantity(Item.MedicineParcel));
            Visit(game, VillageMap.Houses[11]);
            Close(game);
            Assert.Equal("药包已交付 · 学会建造储物箱。", game.Message);
            Assert.Equal(0, game.Pack.Quantity(Item.MedicineParcel));
            // Without the delivery this CraftKit call is expected to fail even with the 8 wood
            // added.
            game.Pack.TryAdd(Item.Wood, 8);
            Assert.True(game.CraftKit(Construction.Storage));
        }

        [Fact]
        public void LookoutIsRestoredWithStoneAndRope()
        {
            var game = new SurvivalGame();
            Play.Place(game, World.Middle(VillageMap.Tower));
            game.Interact();
            Assert.Equal("北岔向导", game.Speaker);
            Close(game);
            game.Interact();
            Assert.Equal("修复需要 6 石料和 2 绳索。背包工作台可以结绳。", game.Message);
            game.Pack.TryAdd(Item.Stone, 6);
            game.Pack.TryAdd(Item.Rope, 2);
            game.Interact();
            Assert.Equal("瞭望台已修复 · 地图已标出资源点和林间捷径。", game.Message);
            Assert.Equal(TowerTask.Restored, game.Lookout);
            // Exactly the required amounts were added, so a full charge leaves both counts at
            // zero.
            Assert.Equal(0, game.Pack.Quantity(Item.Stone) + game.Pack.Quantity(Item.Rope));
        }

        [Fact]
        public void SurveyNotesAreFoundAtBothMarks()
        {
            var game = new SurvivalGame();
            Visit(game, VillageMap.Houses[14]);
            Assert.Equal("旧测绘图", game.Speaker);
            Close(game);
            Leave(game);
            foreach (Point cache in VillageMap.RelicCaches)
            {
                Play.Place(game, World.Middle(cache));
                game.Interact();
                Assert.Equal("找到一段测绘记录 · 已收入旅行日记。", game.Message);
            }
            Assert.EndsWith("两处记录已拼合。", game.Journal.Last().Text);
            // The player still stands on the last cache, so this Interact hits a mark that has
            // already been recorded.
            game.Interact();
            Assert.Equal("这里的测绘记录已收录。", game.Message);
        }

        [Fact]
        public void TradeBartersAtTheHerbalistAndPaysCashAtTheGrocer()
        {
            // The window is created through Play.Window and disposed by the using block. Keys and
            // clicks go through the window, so its overlay field can be checked.
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                // Cell (20,16) is within reach of the herbalist trader, and the markets test below
                // uses the same cell.
                Play.Place(game, World.Middle(new Point(20, 16)));
                game.Pack.TryAdd(Item.Wood, 3);
                Play.Key(window, Keys.T);
                Assert.Equal(Overlay.Trade, Panel(window));
                // The click point is worked out by calling GameWindow's layout methods with the
                // window frame: the first service row, then its button. That puts the click where
                // the panel draws that button.
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "RowButton", Play.Call<Rectangle>(typeof(GameWindow), "RailServiceRow", Play.Frame(window), 0))));
                Assert.Equal("交换完成 · 物品已收入背包。", Play.Get<string>(window, "packNotice"));
                Assert.Equal(1, game.Pack.Quantity(Item.Herb));
                // The second T press closes the trade panel before the player moves off.
                Play.Key(window, Keys.T);
                Play.Place(game, VillageLife.Door(VillageMap.Houses[34]));
                Play.Key(window, Keys.E);
                // Holding W for 0.8 seconds walks from the entrance to the grocer's counter, so
                // the next E opens the shop.
                Play.Hold(window, 0.8f, Keys.W);
                Play.Key(window, Keys.E);
                Assert.Equal(Overlay.Shop, Panel(window));
                game.Pack.TryAdd(Item.Ration, 1);
                // The sell row index is the position of Ration in SurvivalGame.TradeGoods, so shop
                // rows are taken to follow that array's order.
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "ShopSell", ShopRow(window, Array.IndexOf(SurvivalGame.TradeGoods, Item.Ration)))));
                Assert.Equal("物品售出，收入 0.85 元。", game.Message);
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "ShopBuy", ShopRow(window, 0))));
                Assert.Equal("物资已收入背包。", Play.Get<string>(window, "packNotice"));
                Assert.Equal(1, game.Wood);
                // The sale paid 0.85 元, which is 85 cents, and the row-0 purchase is expected to
                // cost 36, leaving 49.
                Assert.Equal(85 - 36, game.Cents);
            }
        }

        /// <summary>
        /// Road board job 0 is taken at the board, the log is cleared in the west wood, and the
        /// same board button is clicked again to claim the reward.
        /// </summary>
        [Fact]
        public void BoardJobClearsTheFallenLogForRations()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                PointF board = new PointF(16.5f, 17.5f);
                Play.Place(game, board);
                Play.Key(window, Keys.E);
                Assert.Equal(Overlay.RoadBoard, Panel(window));
                // RoadButton(window, 0) places the click on the first job's button. The same
                // button later turns in the finished job.
                Play.Click(window, Middle(RoadButton(window, 0)));
                Assert.Equal("接下委托 · 移开西林倒木", Play.Get<string>(window, "packNotice"));
                Play.Key(window, Keys.Escape);
                Play.Place(game, new PointF(5.5f, 18.4f));
                Play.Key(window, Keys.E);
                Assert.Equal("西林倒木已移开。回红土村领取赏金。", game.Message);
                // Clearing the log sets Map.RoadCleared, which other tests show keeps the log cell
                // blocked until then.
                Assert.True(game.Map.RoadCleared);
                Play.Place(game, board);
                Play.Key(window, Keys.E);
                Play.Click(window, Middle(RoadButton(window, 0)));
                Assert.Equal("委托完成 · 移开西林倒木。本村的商人补上了新的货品。", game.Message);
                Assert.Equal(2, game.Pack.Quantity(Item.Ration));
                // Finishing the job restocks the village merchants, so the first market's count
                // for this game is expected to be 4.
                Assert.Equal(4, VillageMarket.All[0].Count(game));
            }
        }

        /// <summary>
        /// The rescue is taken from board 1 in the river district. The clues are inspected in
        /// order, the guide is found, and he is walked to the rest house rally point.
        /// </summary>
        [Fact]
        public void RainyNightSearchBringsTheGuideToTheRestHouse()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                Play.Place(game, World.Middle(RiverDistrict.Boards[1]));
                Play.Key(window, Keys.E);
                Play.Click(window, Middle(RoadButton(window, 1)));
                Assert.Equal("雨夜搜救 · 前往木棉湿地找向导的踪迹", game.ExpeditionObjective);
                Play.Key(window, Keys.Escape);
                // R inspects tracks at each clue in GuideTrail order, and the message after the
                // last clue names the next lead.
                foreach (Point clue in RiverDistrict.GuideTrail)
                {
                    Play.Place(game, World.Middle(clue));
                    Play.Key(window, Keys.R);
                }
                Assert.Equal("第二串鞋印通往湿地东北侧高地。", game.Message);
                Play.Place(game, World.Middle(RiverDistrict.LostGuide));
                Play.Key(window, Keys.E);
                Assert.Equal("找到向导了。沿原路把他带到木棉旧驿站的门前。", game.Message);
                Close(game);
                // Walk moves in straight lines between points, so the two waypoints decide the
                // route to RestRally.
                Walk(game, new PointF(57.5f, -13.5f), new PointF(47.5f, -13.5f), World.Middle(SurvivalGame.RestRally));
                // Two more seconds of ticks let the game register the guide's arrival before
                // Rescue is checked.
                Play.Run(game, 2f);
                Assert.Equal(GuideSearch.Complete, game.Rescue);
                Assert.Equal("向导已安全抵达木棉驿站。他在日记里标出了北面的剑麻坡。", game.Message);
            }
        }

        /// <summary>
        /// Inside the rest house the test steers to the service spot with held keys, pays three
        /// repairs through the panel buttons, then opens the supply point and its shop.
        /// </summary>
        [Fact]
        public void RestHouseIsRepairedAndOpensItsSupplyShop()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                Play.Place(game, VillageLife.Door(VillageMap.Houses[SurvivalGame.RestHouseId]));
                Play.Key(window, Keys.E);
                // The timed A, W and D holds trace the route from the entrance to the service
                // spot, and the E that follows opens the RestHouse overlay.
                Play.Hold(window, 0.6f, Keys.A);
                Play.Hold(window, 1.3f, Keys.W);
                Play.Hold(window, 0.6f, Keys.D);
                Play.Key(window, Keys.E);
                Assert.Equal(Overlay.RestHouse, Panel(window));
                game.Pack.TryAdd(Item.Wood, 15);
                game.Pack.TryAdd(Item.Stone, 5);
                game.Pack.TryAdd(Item.Canvas, 1);
                // The three repair buttons are clicked in order, each paid from the 15 wood, 5
                // stone and 1 canvas added just before.
                for (int repair = 0; repair < 3; repair++) Play.Click(window, Middle(RoadButton(window, repair)));
                Assert.Equal("木棉旧驿站已修好，可以在这里睡到天亮。", Play.Get<string>(window, "packNotice"));
                // SupplyButton is called on the window instance, unlike the static RoadButton.
                // Button 0 opens the supply point and button 2 opens its shop.
                Play.Click(window, Middle(Play.Call<Rectangle>(window, "SupplyButton", Play.Frame(window), 0)));
                Assert.Equal("木棉驿站开放寄存和补给交易。", game.Message);
                Play.Click(window, Middle(Play.Call<Rectangle>(window, "SupplyButton", Play.Frame(window), 2)));
                Assert.Equal(Overlay.RestShop, Panel(window));
            }
        }

        // ---------------- rules: the first night ----------------

        [Fact]
        public void IntroductionAtNightWaitsForDawnToGather()
        {
            // 105 seconds puts the clock at night, so the chief's talk ends in WaitForDawn, not
            // Gather. 110 more seconds bring dawn and start the gather stage.
            var game = new SurvivalGame();
            var events = Play.Events(game);
            Play.Run(game, 105f);
            Visit(game, VillageMap.Houses[0]);
            Close(game);
            Assert.Equal(Quest.WaitForDawn, game.Task);
            Assert.Contains(events, e => e.Type == GameEventType.QuestWaiting);
            Play.Run(game, 110f);
            Assert.Equal(Quest.Gather, game.Task);
        }

        // ---------------- rules: houses and villagers ----------------

        [Fact]
        public void EveryDoorLeadsIntoItsOwnHouseAndBackOut()
        {
            var game = new SurvivalGame();
            // For every house, HouseAt at its cell center must return that same house. All houses
            // but the one whose Id equals SurvivalGame.AlbumLimit are also entered and left.
            foreach (HouseSite house in VillageMap.Houses)
            {
                Assert.Same(house, VillageMap.HouseAt(World.Middle(house.Cell)));
                if (house.Id == SurvivalGame.AlbumLimit) continue;
                Play.Place(game, VillageLife.Door(house));
                game.Interact();
                Assert.Same(house, game.Room);
                // An Interact straight after entering, still at the entrance, leaves again and
                // lands on the door point.
                game.Interact();
                Assert.Equal(VillageLife.Door(house), game.Player);
            }
        }

        [Fact]
        public void SupplyWoodWaitsForRoomInThePack()
        {
            var game = new SurvivalGame();
            // Fifteen stacks of 8 canvas are expected to fill the pack. Spending one stack frees a
            // slot, and the wood that was held back is then handed out in full.
            for (int slot = 1; slot < 16; slot++) game.Pack.TryAdd(Item.Canvas, 8);
            Visit(game, VillageMap.Houses[2]);
            Close(game);
            Assert.Equal("背包空间不足。", game.Message);
            game.Pack.TrySpend(Item.Canvas, 8);
            game.Interact();
            Close(game);
            Assert.Equal(5, game.Wood);
        }

        [Fact]
        public void KitchenSoupHealsOnlyTheHurtAndOnlyOnce()
        {
            // Visit interacts at full health first. Only after Health drops to 50 does the soup
            // heal, by 20 to 70, and a further Interact must not add more.
            var game = new SurvivalGame();
            Visit(game, VillageMap.Houses[12]);
            Close(game);
            game.Health = 50;
            game.Interact();
            Close(game);
            Assert.Equal("恢复体力 · +20 生命", game.Message);
            game.Interact();
            Close(game);
            Assert.Equal(70, game.Health);
        }

        /// <summary>
        /// Before the carpenter's advice 3 wood is not enough for a wall, and afterwards the same 3
        /// wood is.
        /// </summary>
        [Fact]
        public void CarpenterAdviceCutsTheWallToThreeWood()
        {
            var game = new SurvivalGame();
            game.Pack.TryAdd(Item.Wood, 3);
            Assert.False(game.CraftKit(Construction.Wall));
            Visit(game, VillageMap.Houses[1]);
            Close(game);
            Assert.True(game.CraftKit(Construction.Wall));
        }

        /// <summary>
        /// After 100 seconds it is night. Indoors the resting villager gives only a message, and
        /// the one outside at (16.5, 10.2) answers with a closed notice and no dialogue.
        /// </summary>
        [Fact]
        public void VillagersRestAtNightIndoorsAndOut()
        {
            var game = new SurvivalGame();
            Play.Run(game, 100f);
            Visit(game, VillageMap.Houses[1]);
            Assert.Equal("屋内的人正在休息。这里可以躲雨和避开野兽。", game.Message);
            Leave(game);
            Play.Place(game, new PointF(16.5f, 10.2f));
            game.Interact();
            Assert.Equal("工匠屋 · 村民已休息，06:00 后再来。", game.Message);
            Assert.False(game.IsDialogueOpen);
        }

        /// <summary>
        /// The bed point is in indoor room coordinates. Before repair the avatar can reach it,
        /// within a squared distance of 0.02 or about 0.14 units.
        /// </summary>
        [Fact]
        public void RestHouseBedStandsInTheWayOnlyOnceMade()
        {
            var game = new SurvivalGame();
            var bed = new PointF(1.8f, 2.5f);
            Play.Place(game, VillageLife.Door(VillageMap.Houses[SurvivalGame.RestHouseId]));
            game.Interact();
            WalkIn(game, bed);
            Assert.True(SurvivalGame.DistanceSquared(game.IndoorPosition, bed) < 0.02f);
            // RepairRest(1) with no materials fails, and after 4 wood is added it builds the bed.
            // Walking toward the bed then stops the avatar beyond X = 3.
            WalkIn(game, RoomPlan.For(HouseRole.RestStop).Service);
            game.RepairRest(1);
            Assert.Equal("材料不足。先从林中采集修缮材料。", game.Message);
            game.Pack.TryAdd(Item.Wood, 4);
            game.RepairRest(1);
            WalkIn(game, bed);
            Assert.True(game.IndoorPosition.X > 3f);
        }

        // ---------------- rules: markets ----------------

        [Fact]
        public void TradeNeedsTheGoodsAndATraderStillInReach()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                Play.Place(game, World.Middle(new Point(20, 16)));
                Play.Key(window, Keys.T);
                // The swap button point is computed once and reused after the player moves, since
                // the panel layout depends only on the window frame.
                Point swap = Middle(Play.Call<Rectangle>(typeof(GameWindow), "RowButton", Play.Call<Rectangle>(typeof(GameWindow), "RailServiceRow", Play.Frame(window), 0)));
                Play.Click(window, swap);
                Assert.Equal("物资不足，或背包没有可用格位。", Play.Get<string>(window, "packNotice"));
                game.Pack.TryAdd(Item.Wood, 3);
                // At (24.5, 16.5) the trader is out of reach. The panel stays open, but the click
                // is refused and the 3 wood is kept.
                Play.Place(game, new PointF(24.5f, 16.5f));
                Play.Click(window, swap);
                Assert.Equal("商人已收摊或不在附近。", Play.Get<string>(window, "packNotice"));
                Assert.Equal(3, game.Wood);
            }
        }

        [Fact]
        public void MarketsCloseAtFive()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                // 80 seconds is past 17:00, so T opens no overlay and only sets the hours message.
                Play.Run(game, 80f);
                Play.Place(game, World.Middle(new Point(20, 16)));
                Play.Key(window, Keys.T);
                Assert.Equal(Overlay.None, Panel(window));
                Assert.Equal("交易时段为 08:00–17:00。", game.Message);
            }
        }

        [Fact]
        public void ShopRunsOutOfAGoodForTheDay()
        {
            var game = new SurvivalGame();
            game.Pack.TryAdd(Item.Canvas, 1);
            // In ShopDeal the second argument picks buy (true) or sell (false), as the asserts
            // show. The shop in Houses[87] holds one sisal fiber for the day, so the second buy
            // finds it sold out.
            Visit(game, VillageMap.Houses[87]);
            game.ShopDeal(Item.Canvas, false, false);
            Assert.Equal("物品售出，收入 2.10 元。", game.Message);
            game.ShopDeal(Item.SisalFiber, true, false);
            Assert.Equal(1, game.Pack.Quantity(Item.SisalFiber));
            game.ShopDeal(Item.SisalFiber, true, false);
            Assert.Equal("今天已经缺货。可以按收购单帮店家补货。", game.Message);
        }

        // ---------------- rules: road jobs ----------------

        [Fact]
        public void FallenLogStaysUntilTheJobIsTaken()
        {
            // Before the job is taken, interacting at the log only points to the board, and
            // walking at the log cell never enters it.
            var game = new SurvivalGame();
            Play.Place(game, new PointF(5.5f, 18.4f));
            game.Interact();
            Assert.Equal("红土村委托板上有清理这段路的委托。", game.Message);
            Walk(game, World.Middle(RiverDistrict.FallenLog));
            Assert.NotEqual(RiverDistrict.FallenLog, World.Cell(game.Player));
        }

        [Fact]
        public void WorkshopMaterialsAreCountedThenTraded()
        {
            // The first ActOnJob takes workshop job 1. Each later call checks the materials: 6
            // wood and 1 stone fail, 6 and 2 complete the job, use them all up and give one
            // canvas.
            var game = new SurvivalGame();
            Play.Place(game, World.Middle(RiverDistrict.Boards[1]));
            game.Interact();
            game.ActOnJob();
            game.Pack.TryAdd(Item.Wood, 6);
            game.Pack.TryAdd(Item.Stone, 1);
            game.ActOnJob();
            Assert.Equal("需要 6 木材和 2 石料。", game.Message);
            game.Pack.TryAdd(Item.Stone, 1);
            game.ActOnJob();
            Assert.Equal(RoadJob.Complete, game.RoadJobs[1]);
            Assert.Equal(1, game.Pack.Quantity(Item.Canvas));
            Assert.Equal(0, game.Wood + game.Pack.Quantity(Item.Stone));
        }

        [Fact]
        public void CarpenterFollowsToTheWorkshopForHerbs()
        {
            // After the escort job is taken at board 2, the carpenter is met at EscortStart and
            // walked to EscortEnd. A second's tick records the arrival, and the board pays 2
            // herbs.
            var game = new SurvivalGame();
            Play.Place(game, World.Middle(RiverDistrict.Boards[2]));
            game.Interact();
            game.ActOnJob();
            Play.Place(game, World.Middle(RiverDistrict.EscortStart));
            game.Interact();
            Walk(game, World.Middle(RiverDistrict.EscortEnd));
            Play.Run(game, 1f);
            Assert.Equal("木匠已到作坊。回河东驿村的委托板领取酬劳。", game.Message);
            Play.Place(game, World.Middle(RiverDistrict.Boards[2]));
            game.Interact();
            game.ActOnJob();
            Assert.Equal(2, game.Pack.Quantity(Item.Herb));
        }

        [Fact]
        public void DownpourWashesTheTracksSoTheWitnessAndClothLead()
        {
            // After 65 seconds the downpour has washed out the trail, so InspectTracks at the
            // first clue gives the rain message. The witness at cell (15, -9) and the cloth set
            // the new objective.
            var game = new SurvivalGame();
            Play.Run(game, 65f);
            Play.Place(game, World.Middle(RiverDistrict.Boards[1]));
            game.Interact();
            game.TakeRescue();
            Play.Place(game, World.Middle(RiverDistrict.GuideTrail[0]));
            game.InspectTracks();
            Assert.Equal("大雨冲掉了足迹。问北岔向导，或留意湿地树上的橙色布条。", game.Message);
            Play.Place(game, World.Middle(new Point(15, -9)));
            game.Interact();
            Assert.Equal("北岔向导", game.Speaker);
            Close(game);
            Play.Place(game, World.Middle(RiverDistrict.Cloth));
            game.Interact();
            Assert.Equal("雨夜搜救 · 到湿地东北侧寻找向导", game.ExpeditionObjective);
        }

        // ---------------- rules: the rest house ----------------

        [Fact]
        public void RestHouseSleepsOnlyAtNightTillSixNextDay()
        {
            // Ten wood and five stone cover the three repairs. RestUntilDawn refuses during the
            // day, and after 110 seconds it sleeps to day 2 at 06:00 and heals 50 to 85.
            var game = new SurvivalGame();
            game.Pack.TryAdd(Item.Wood, 10);
            game.Pack.TryAdd(Item.Stone, 5);
            Visit(game, VillageMap.Houses[SurvivalGame.RestHouseId]);
            for (int repair = 0; repair < 3; repair++) game.RepairRest(repair);
            Assert.False(game.RestUntilDawn());
            Assert.Equal("晚上 18:00 后可以在这里睡到清晨。", game.Message);
            Play.Run(game, 110f);
            game.Health = 50;
            Assert.True(game.RestUntilDawn());
            Assert.Equal(2, game.Day);
            Assert.Equal(6f, game.Hour);
            Assert.Equal(85, game.Health);
        }

        [Fact]
        public void SupplyPointSellsAtTripleUntilExpanded()
        {
            // Cents start at zero. Selling three rations and buying one brings them back to 0, so
            // one buy costs three sales. After expansion two sales pay for one buy.
            var game = new SurvivalGame();
            game.Pack.TryAdd(Item.Wood, 18);
            game.Pack.TryAdd(Item.Stone, 5);
            game.Pack.TryAdd(Item.Canvas, 1);
            game.Pack.TryAdd(Item.Rope, 2);
            game.Pack.TryAdd(Item.Ration, 5);
            Visit(game, VillageMap.Houses[SurvivalGame.RestHouseId]);
            for (int repair = 0; repair < 3; repair++) game.RepairRest(repair);
            // The first BuildRestSupply opens the point. The second, after trading, is the
            // expansion that lowers the buy price.
            game.BuildRestSupply();
            for (int sale = 0; sale < 3; sale++) game.ShopDeal(Item.Ration, false, true);
            game.ShopDeal(Item.Ration, true, true);
            Assert.Equal(0, game.Cents);
            game.BuildRestSupply();
            Assert.Equal("补给点扩建完成，新增提灯、草药，进货价格下降。", game.Message);
            for (int sale = 0; sale < 2; sale++) game.ShopDeal(Item.Ration, false, true);
            game.ShopDeal(Item.Ration, true, true);
            Assert.Equal(0, game.Cents);
        }

        // ---------------- rules: the district table ----------------

        [Fact]
        public void KitsStayOffJobBoards()
        {
            // The campfire kit is refused on the board cell and accepted on the free cell (17, 17)
            // next to it.
            var game = new SurvivalGame();
            game.Pack.TryAdd(Item.Wood, 10);
            game.CraftKit(Construction.Campfire);
            Play.Place(game, new PointF(16.5f, 17.5f));
            game.BeginPlacement(Item.CampfireKit);
            game.Construct(RiverDistrict.Boards[0]);
            Assert.Equal("这里被占用或有遮挡，请换一块空地。", game.Message);
            game.Construct(new Point(17, 17));
            Assert.Equal("点燃了篝火。", game.Message);
        }

        [Fact]
        public void PlaceNamesFollowTheCityStreetsAndTheLongBridge()
        {
            // Names are looked up from the player's point alone. Two points in the same column,
            // two units apart, fall on the long bridge and on the wooden bridge.
            var game = new SurvivalGame();
            Play.Place(game, new PointF(58.5f, 15.5f));
            Assert.Equal("锦河长桥", game.LocationName());
            Play.Place(game, new PointF(58.5f, 13.5f));
            Assert.Equal("河上木桥", game.LocationName());
            Play.Place(game, new PointF(76.5f, 24.5f));
            Assert.Equal("锦河城 · 工人街", game.LocationName());
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// Reads a dialogue to its end, as the player's continue presses do.
        /// </summary>
        static void Close(SurvivalGame game)
        {
            // The assert makes a test fail when the expected dialogue never opened, instead of
            // passing silently.
            Assert.True(game.IsDialogueOpen);
            while (game.IsDialogueOpen) game.AdvanceDialogue();
        }

        /// <summary>
        /// Walks the avatar indoors toward a room point with the movement input, as far as the
        /// furniture lets it.
        /// </summary>
        static void WalkIn(SurvivalGame game, PointF to)
        {
            // At most 240 steps of 1/60 s, four seconds of game time, so a walk blocked by
            // furniture still ends. It stops inside a squared distance of 0.01, that is 0.1 units.
            for (int step = 0; step < 240 && SurvivalGame.DistanceSquared(game.IndoorPosition, to) > 0.01f; step++)
            {
                float x = to.X - game.IndoorPosition.X, y = to.Y - game.IndoorPosition.Y;
                // The input is the offset turned 45 degrees and scaled by √2, so an offset of (1,
                // 0) is sent as (1, -1). The helper relies on Update's indoor movement turning it
                // back. The predicate passed returns false for every argument.
                game.Update(1 / 60f, new PointF(x + y, y - x), p => false);
            }
        }

        /// <summary>
        /// Reads the window's private overlay field through Play.Get.
        /// </summary>
        static Overlay Panel(GameWindow window) { return Play.Get<Overlay>(window, "overlay"); }

        /// <summary>
        /// Integer halves: a rectangle at (10, 20) sized 31 by 7 gives (25, 23).
        /// </summary>
        static Point Middle(Rectangle area) { return new Point(area.X + area.Width / 2, area.Y + area.Height / 2); }

        /// <summary>
        /// RoadButton is called as a static GameWindow method, with the frame and the row index.
        /// </summary>
        static Rectangle RoadButton(GameWindow window, int index) { return Play.Call<Rectangle>(typeof(GameWindow), "RoadButton", Play.Frame(window), index); }

        /// <summary>
        /// ShopRow is called on the window instance, with the frame and the row index.
        /// </summary>
        static Rectangle ShopRow(GameWindow window, int index) { return Play.Call<Rectangle>(window, "ShopRow", Play.Frame(window), index); }

        /// <summary>
        /// Walks outdoors through the given points with the movement input.
        /// </summary>
        static void Walk(SurvivalGame game, params PointF[] points)
        {
            // Each point gets up to 900 steps, fifteen seconds, with a normalized direction. A
            // point is reached within a squared distance of 0.04, that is 0.2 units, then the next
            // one is taken.
            foreach (PointF to in points)
                for (int step = 0; step < 900 && SurvivalGame.DistanceSquared(game.Player, to) > 0.04f; step++)
                    game.Update(1 / 60f, SurvivalGame.Normalize(new PointF(to.X - game.Player.X, to.Y - game.Player.Y)), p => false);
        }

        /// <summary>
        /// Walks back to the room's door and leaves the house, if indoors.
        /// </summary>
        static void Leave(SurvivalGame game)
        {
            // Outdoors it returns at once, so Visit can call it whether or not the player is
            // inside.
            if (!game.Indoors) return;
            WalkIn(game, RoomPlan.Entrance);
            game.Interact();
        }

        /// <summary>
        /// Enters a house by its door, walks to its service spot and interacts there.
        /// </summary>
        static void Visit(SurvivalGame game, HouseSite house)
        {
            // Leaving first lets a test visit one house straight after another. The Room assert
            // checks that the door led into the intended house.
            Leave(game);
            Play.Place(game, VillageLife.Door(house));
            game.Interact();
            Assert.Same(house, game.Room);
            WalkIn(game, RoomPlan.For(house.Role).Service);
            game.Interact();
        }
    }
}
