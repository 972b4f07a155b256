/*
 * The frontier facilities of jobs 51 to 58, each opened with the Interact key at its desk and worked
 * through the desk panel's own buttons, then the rules the desks and the driven vehicles rest on.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    public class FrontierTests
    {
        /// <summary>
        /// Play.Window's new expedition in slot 1, but with this class's own empty profile folder,
        /// so a save made by another test never becomes the next test's game.
        /// </summary>
        private static GameWindow Window()
        {
            string folder = Path.Combine(Play.Folder, nameof(FrontierTests));
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            var window = new GameWindow(false, new ProfileStore(folder), null);
            Rectangle row = Play.Call<Rectangle>(typeof(GameWindow), "ProfileRow", Play.Frame(window), 0);
            Play.Click(window, Play.Call<Rectangle>(typeof(GameWindow), "ProfileAction", row, false).Location + new Size(4, 4));
            if (Play.Get<Overlay>(window, "overlay") == Overlay.Tutorial) Play.Key(window, Keys.Escape);
            return window;
        }

        /// <summary>
        /// Walks up to a desk (or any cell) and presses Interact there, closing any open panel first.
        /// </summary>
        private static void Visit(GameWindow window, Point cell)
        {
            if (Play.Get<Overlay>(window, "overlay") != Overlay.None) Play.Key(window, Keys.Escape);
            Play.Place(window.Game, cell);
            Play.Key(window, Keys.E);
        }

        private static void Visit(GameWindow window, FrontierSite desk) { Visit(window, FrontierLocations.Get(desk).At); }

        /// <summary>
        /// Clicks button i of the open panel and returns the line the panel shows afterwards.
        /// </summary>
        private static string Choose(GameWindow window, int i)
        {
            Rectangle r = Play.Call<Rectangle>(window, "ActivityChoice", Play.Frame(window), i);
            Play.Click(window, new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            return Play.Get<string>(window, "packNotice");
        }

        private static string Last(SurvivalGame game) { return game.Journal[game.Journal.Count - 1].Text; }

        private static void Pay(SurvivalGame game, int cents) { Play.Call<object>(game, "Credit", cents); }

        /// <summary>
        /// Drives the vehicle with W held whenever it runs below 3 cells/s, which stays under the
        /// hard-stop speed, until it stops at the end of its run.
        /// </summary>
        private static void Drive(GameWindow window)
        {
            do
            {
                if (window.Game.VehicleSpeed < 3) Play.Hold(window, 1 / 60f, Keys.W);
                else Play.Tick(window);
            } while (window.Game.VehicleSpeed > 0);
        }

        [Fact]
        public void FacilityIndexRoutesToADeskThatOpensWithinReach()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Play.Key(window, Keys.F7);
            Assert.Equal(ActivityKind.FrontierIndex, game.Activity);
            Choose(window, 4);
            Assert.Equal(Overlay.Map, Play.Get<Overlay>(window, "overlay"));
            Point farm = FrontierLocations.Get(FrontierSite.Farm).At;
            Assert.Equal(farm, game.RouteTarget);
            Visit(window, farm);
            Assert.Equal(Overlay.Activities, Play.Get<Overlay>(window, "overlay"));
            Assert.Equal((ActivityKind.FrontierDesk, FrontierSite.Farm), (game.Activity, game.FrontierDesk));
            Assert.Equal("河东农田", Play.Call<string>(window, "ActivityTitle"));
        }

        [Fact]
        public void SettlementIsFoundedBuiltAndSettledAndTheFarmGrows()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Camp);
            Assert.Equal("已选定聚落地点 · 聚落营地。", Choose(window, 0));
            game.Pack.TryAdd(Item.Wood, 4);
            game.Pack.TryAdd(Item.Stone, 4);
            Assert.Equal("聚落建好了水井。", Choose(window, 0));
            Assert.True(game.Map.TryBuilding(SurvivalGame.CampFixture(0, 0), out Construction well) && well == Construction.Well);
            game.Pack.TryAdd(Item.Ration, 1);
            Assert.Equal("园丁已搬来定居。", Choose(window, 3));
            Visit(window, FrontierSite.Farm);
            game.Pack.TryAdd(Item.Berry, 1);
            Assert.Equal("已播种，田边水渠保持湿润。", Choose(window, 0));
            game.Hour += 3.5f;
            Assert.Equal("收获 4 份野浆果。", Choose(window, 0));
            Assert.Equal(4, game.Pack.Quantity(Item.Berry));
        }

        [Fact]
        public void WorkshopOrderIsPaidAndOreIsSmeltedIntoParts()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Workshop);
            Pay(game, 850);
            Assert.Equal("锦河合作工坊已租下。", Choose(window, 0));
            game.Pack.TryAdd(Item.Wood, 5);
            game.Pack.TryAdd(Item.Canvas, 2);
            Assert.Equal("已开始生产，离开车间也会继续。", Choose(window, 1));
            Assert.Equal("在订单窗口查看生产进度。", Choose(window, 0));
            game.Hour += 220 / 60f;
            Assert.Equal("工坊订单完成 · 结算 13.20 元。", Choose(window, 0));
            Assert.Equal(1320, game.Cents);
            Visit(window, FrontierSite.Smelter);
            game.Pack.TryAdd(Item.CopperOre, 1);
            game.Pack.TryAdd(Item.IronOre, 1);
            Assert.Equal("已用背包矿石冶炼，得到 2 零件。", Choose(window, 0));
            Assert.Equal(2, game.Parts);
        }

        [Fact]
        public void FreightTrainIsDrivenToItsYardAndPaysTheFullWage()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Freight);
            game.Pack.TryAdd(Item.Wood, 2);
            Choose(window, 0);
            Assert.True(game.OnFrontierVehicle);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            Assert.StartsWith("货车目标 " + RailDistrict.StationNames[0] + " · 道岔指向 " + RailDistrict.StationNames[0], game.FrontierVehicleStatus);
            Drive(window);
            Assert.Equal("货运到站 · E 卸货", game.FrontierVehicleStatus);
            Play.Key(window, Keys.E);
            Assert.Equal("卸货完成 · 工资 8.20 元。", Last(game));
            Assert.Equal((820, 1, false), (game.Cents, game.FreightRuns, game.OnFrontierVehicle));
        }

        [Fact]
        public void MailRoundIsDeliveredAndPaidAndNeighboursThank()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Post);
            Assert.StartsWith("领取三封待投递信件", Choose(window, 0));
            for (int i = 0; i < 3; i++)
            {
                Visit(window, FrontierLocations.Mail[i]);
                Assert.Equal(FrontierLocations.MailNames[i] + "已经签收。", game.Message);
            }
            Visit(window, FrontierSite.Post);
            Choose(window, 0);
            Assert.Equal("投递完成 · 领取 6.50 元。", Last(game));
            Visit(window, FrontierSite.Neighbors);
            game.Pack.TryAdd(Item.Berry, 6);
            Assert.Equal("关系提升 · 1/3，愿意帮忙代收邮件。", Choose(window, 0));
            Choose(window, 0);
            Assert.Equal("街坊送来答谢，并愿意帮忙代收邮件。", Choose(window, 0));
            Assert.Equal(650 + 340, game.Cents);
        }

        [Fact]
        public void SurveyorIsFoundByHisCluesAndFetchedByTheTeam()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Rescue);
            Assert.StartsWith("测量员没回哨", Choose(window, 0));
            Visit(window, FrontierLocations.Rescue[0]);
            Assert.Equal("看到泥地脚印，向东延伸。", game.Message);
            Visit(window, FrontierLocations.Rescue[1]);
            Assert.StartsWith("捡到沾水的测量记录", game.Message);
            Visit(window, FrontierLocations.Rescue[2]);
            Assert.Equal("发现测量员", Play.Call<string>(window, "ActivityTitle"));
            Choose(window, 2);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            Visit(window, FrontierSite.Rescue);
            Assert.StartsWith("已派人接测量员。", Choose(window, 0));
            Assert.Equal("救援队还在路上。", Choose(window, 0));
            game.Hour += 1.25f;
            Choose(window, 0);
            Assert.Equal("已将测量员安全带回，领取 8.90 元。", Last(game));
            Assert.Equal(890, game.Cents);
        }

        [Fact]
        public void ToolsArePoweredRepairedAndTheClinicHeals()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            game.WearTool(0, 100);
            Visit(window, FrontierSite.Toolsmith);
            Assert.Equal("完成应急维修，恢复 15% 耐久。", Choose(window, 0));
            game.Pack.TryAdd(Item.Stone, 2);
            Assert.Equal("工具已完全修复。", Choose(window, 0));
            Assert.Equal(100, game.ToolHealth(0));
            Visit(window, FrontierSite.Smelter);
            game.Pack.TryAdd(Item.CopperOre, 2);
            game.Pack.TryAdd(Item.IronOre, 2);
            Choose(window, 0);
            Choose(window, 0);
            Visit(window, FrontierSite.Power);
            game.Pack.TryAdd(Item.Wood, 3);
            Assert.StartsWith("发电机已经转动。", Choose(window, 0));
            Assert.Equal("诊所可治疗伤势。", Choose(window, 1));
            Visit(window, FrontierSite.Clinic);
            game.Health = 50;
            Pay(game, 70);
            Assert.Equal("恢复最多 35 点生命。", Choose(window, 0));
            Assert.Equal((85, 0), (game.Health, game.Cents));
        }

        [Fact]
        public void RentedStoreSellsEachHalfHourAndPaysOut()
        {
            GameWindow window = Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Store);
            Pay(game, 960);
            Assert.Equal("南坊店铺已开业。", Choose(window, 0));
            game.Pack.TryAdd(Item.Ration, 1);
            Assert.Equal("已上架干粮。", Choose(window, 0));
            Play.Key(window, Keys.Escape);
            Play.Tick(window, 6);
            Play.Key(window, Keys.E);
            Assert.Equal("已结算 1.80 元。", Choose(window, 2));
            Assert.Equal((0, 180), (game.StoreStock, game.Cents));
        }
    }
}
