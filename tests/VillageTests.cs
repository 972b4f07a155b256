/*
 * Jobs 17 to 25 of jobs.md: the first night for the chief of 红土村, houses and villagers, the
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
    public class VillageTests
    {
        [Fact]
        public void FirstNightForTheChiefEndsAtTheEastCamp()
        {
            var game = new SurvivalGame();
            Play.Place(game, new PointF(14.5f, 16f));
            Play.Run(game, 0.1f);
            Assert.Equal("村长", game.Speaker);
            Close(game);
            Assert.Equal(Quest.Gather, game.Task);
            Play.Place(game, new PointF(18.5f, 18.5f));
            game.Harvest(World.Middle(new Point(20, 18)));
            game.Harvest(World.Middle(new Point(20, 19)));
            Assert.Equal(10, game.Collected);
            Assert.True(game.CraftKit(Construction.Campfire));
            game.BeginPlacement(Item.CampfireKit);
            game.Construct(new Point(18, 20));
            Assert.Equal("营地已点燃 · 守到天亮，再回红土村。", game.Message);
            Play.Run(game, 215f);
            Assert.Equal(Quest.ReturnToChief, game.Task);
            Play.Place(game, new PointF(14.5f, 14.5f));
            game.Interact();
            Close(game);
            Assert.Equal("领取 8 个木材 · 沿东边小路过桥。", game.Message);
            Assert.Equal(8, game.Wood);
            Play.Place(game, World.Middle(VillageMap.EastCamp));
            Play.Run(game, 0.1f);
            Assert.Equal(Quest.Completed, game.Task);
            Assert.Equal("已到达河东营地。可以继续沿小路探索。", game.Message);
        }

        [Fact]
        public void FirstNightFailsWhenDarkFallsBeforeTheCamp()
        {
            var game = new SurvivalGame();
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
            HouseSite store = VillageMap.Houses[2];
            Play.Place(game, VillageLife.Door(store));
            game.Interact();
            Assert.Equal("物资仓库 · 货架间", game.LocationName());
            WalkIn(game, RoomPlan.For(store.Role).Service);
            game.Interact();
            Close(game);
            Assert.Equal("领取营地物资 · +5 木材", game.Message);
            game.Interact();
            Close(game);
            Assert.Equal(5, game.Wood);
            Leave(game);
            Assert.False(game.Indoors);
            Assert.Equal(VillageLife.Door(store), game.Player);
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
            Assert.Equal(TowerTask.Collecting, game.Lookout);
            game.Pack.TryAdd(Item.Stone, 6);
            game.Pack.TryAdd(Item.Rope, 2);
            game.Interact();
            Assert.Equal("瞭望台已修复 · 地图已标出资源点和林间捷径。", game.Message);
            Assert.Equal(TowerTask.Restored, game.Lookout);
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
        }

        [Fact]
        public void TradeBartersAtTheHerbalistAndPaysCashAtTheGrocer()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                Play.Place(game, World.Middle(new Point(20, 16)));
                game.Pack.TryAdd(Item.Wood, 3);
                Play.Key(window, Keys.T);
                Assert.Equal(Overlay.Trade, Panel(window));
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "RowButton", Play.Call<Rectangle>(typeof(GameWindow), "RailServiceRow", Play.Frame(window), 0))));
                Assert.Equal("交换完成 · 物品已收入背包。", Play.Get<string>(window, "packNotice"));
                Assert.Equal(1, game.Pack.Quantity(Item.Herb));
                Play.Key(window, Keys.T);
                Play.Place(game, VillageLife.Door(VillageMap.Houses[34]));
                Play.Key(window, Keys.E);
                Play.Hold(window, 0.8f, Keys.W);
                Play.Key(window, Keys.E);
                Assert.Equal(Overlay.Shop, Panel(window));
                game.Pack.TryAdd(Item.Ration, 1);
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "ShopSell", ShopRow(window, Array.IndexOf(SurvivalGame.TradeGoods, Item.Ration)))));
                Assert.Equal("物品售出，收入 0.85 元。", game.Message);
                Play.Click(window, Middle(Play.Call<Rectangle>(typeof(GameWindow), "ShopBuy", ShopRow(window, 0))));
                Assert.Equal("物资已收入背包。", Play.Get<string>(window, "packNotice"));
                Assert.Equal(1, game.Wood);
                Assert.Equal(85 - 36, game.Cents);
            }
        }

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
                Play.Click(window, Middle(RoadButton(window, 0)));
                Assert.Equal("接下委托 · 移开西林倒木", Play.Get<string>(window, "packNotice"));
                Play.Key(window, Keys.Escape);
                Play.Place(game, new PointF(5.5f, 18.4f));
                Play.Key(window, Keys.E);
                Assert.Equal("西林倒木已移开。回红土村领取赏金。", game.Message);
                Assert.True(game.Map.RoadCleared);
                Play.Place(game, board);
                Play.Key(window, Keys.E);
                Play.Click(window, Middle(RoadButton(window, 0)));
                Assert.Equal("委托完成 · 移开西林倒木。本村的商人补上了新的货品。", game.Message);
                Assert.Equal(2, game.Pack.Quantity(Item.Ration));
                Assert.Equal(4, VillageMarket.All[0].Count(game));
            }
        }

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
                Walk(game, new PointF(57.5f, -13.5f), new PointF(47.5f, -13.5f), World.Middle(SurvivalGame.RestRally));
                Play.Run(game, 2f);
                Assert.Equal(GuideSearch.Complete, game.Rescue);
                Assert.Equal("向导已安全抵达木棉驿站。他在日记里标出了北面的剑麻坡。", game.Message);
            }
        }

        [Fact]
        public void RestHouseIsRepairedAndOpensItsSupplyShop()
        {
            using (GameWindow window = Play.Window())
            {
                SurvivalGame game = window.Game;
                Play.Place(game, VillageLife.Door(VillageMap.Houses[SurvivalGame.RestHouseId]));
                Play.Key(window, Keys.E);
                Play.Hold(window, 0.6f, Keys.A);
                Play.Hold(window, 1.3f, Keys.W);
                Play.Hold(window, 0.6f, Keys.D);
                Play.Key(window, Keys.E);
                Assert.Equal(Overlay.RestHouse, Panel(window));
                game.Pack.TryAdd(Item.Wood, 15);
                game.Pack.TryAdd(Item.Stone, 5);
                game.Pack.TryAdd(Item.Canvas, 1);
                for (int repair = 0; repair < 3; repair++) Play.Click(window, Middle(RoadButton(window, repair)));
                Assert.Equal("木棉旧驿站已修好，可以在这里睡到天亮。", Play.Get<string>(window, "packNotice"));
                Play.Click(window, Middle(Play.Call<Rectangle>(window, "SupplyButton", Play.Frame(window), 0)));
                Assert.Equal("木棉驿站开放寄存和补给交易。", game.Message);
                Play.Click(window, Middle(Play.Call<Rectangle>(window, "SupplyButton", Play.Frame(window), 2)));
                Assert.Equal(Overlay.RestShop, Panel(window));
            }
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// Reads a dialogue to its end, as the player's continue presses do.
        /// </summary>
        static void Close(SurvivalGame game)
        {
            Assert.True(game.IsDialogueOpen);
            while (game.IsDialogueOpen) game.AdvanceDialogue();
        }

        /// <summary>
        /// Walks the avatar indoors toward a room point with the movement input, as far as the
        /// furniture lets it.
        /// </summary>
        static void WalkIn(SurvivalGame game, PointF to)
        {
            for (int step = 0; step < 240 && SurvivalGame.DistanceSquared(game.IndoorPosition, to) > 0.01f; step++)
            {
                float x = to.X - game.IndoorPosition.X, y = to.Y - game.IndoorPosition.Y;
                game.Update(1 / 60f, new PointF(x + y, y - x), p => false);
            }
        }

        static Overlay Panel(GameWindow window) { return Play.Get<Overlay>(window, "overlay"); }

        static Point Middle(Rectangle area) { return new Point(area.X + area.Width / 2, area.Y + area.Height / 2); }

        static Rectangle RoadButton(GameWindow window, int index) { return Play.Call<Rectangle>(typeof(GameWindow), "RoadButton", Play.Frame(window), index); }

        static Rectangle ShopRow(GameWindow window, int index) { return Play.Call<Rectangle>(window, "ShopRow", Play.Frame(window), index); }

        /// <summary>
        /// Walks outdoors through the given points with the movement input.
        /// </summary>
        static void Walk(SurvivalGame game, params PointF[] points)
        {
            foreach (PointF to in points)
                for (int step = 0; step < 900 && SurvivalGame.DistanceSquared(game.Player, to) > 0.04f; step++)
                    game.Update(1 / 60f, SurvivalGame.Normalize(new PointF(to.X - game.Player.X, to.Y - game.Player.Y)), p => false);
        }

        /// <summary>
        /// Walks back to the room's door and leaves the house, if indoors.
        /// </summary>
        static void Leave(SurvivalGame game)
        {
            if (!game.Indoors) return;
            WalkIn(game, RoomPlan.Entrance);
            game.Interact();
        }

        /// <summary>
        /// Enters a house by its door, walks to its service spot and interacts there.
        /// </summary>
        static void Visit(SurvivalGame game, HouseSite house)
        {
            Leave(game);
            Play.Place(game, VillageLife.Door(house));
            game.Interact();
            Assert.Same(house, game.Room);
            WalkIn(game, RoomPlan.For(house.Role).Service);
            game.Interact();
        }
    }
}
