/*
 * The town activities of jobs 44 to 50, each started at its site with the Interact key and worked
 * through the activity panel's own buttons, then the rules those activities rest on.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    public class TownTests
    {
        /// <summary>
        /// A new window with the player standing on a cell and Interact pressed there.
        /// </summary>
        private static GameWindow Open(Point cell, out SurvivalGame game)
        {
            GameWindow window = Window();
            game = window.Game;
            Play.Place(game, cell);
            Play.Key(window, Keys.E);
            return window;
        }

        /// <summary>
        /// Play.Window's new expedition in slot 1, but with this class's own empty profile folder,
        /// so a save made by another test never becomes the next test's game.
        /// </summary>
        private static GameWindow Window()
        {
            string folder = Path.Combine(Play.Folder, nameof(TownTests));
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            var window = new GameWindow(false, new ProfileStore(folder), null);
            Rectangle row = Play.Call<Rectangle>(typeof(GameWindow), "ProfileRow", Play.Frame(window), 0);
            Play.Click(window, Play.Call<Rectangle>(typeof(GameWindow), "ProfileAction", row, false).Location + new Size(4, 4));
            if (Play.Get<Overlay>(window, "overlay") == Overlay.Tutorial) Play.Key(window, Keys.Escape);
            return window;
        }

        private static Point Middle(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        private static Rectangle Row(GameWindow window, int i) { return Play.Call<Rectangle>(window, "ActivityChoice", Play.Frame(window), i); }

        private static void Choose(GameWindow window, int i) { Play.Click(window, Middle(Row(window, i))); }

        private static string Notice(GameWindow window) { return Play.Get<string>(window, "packNotice"); }

        [Fact]
        public void LabourMarketTakesAnOrderAndPaysItOncePerDay()
        {
            GameWindow window = Open(SouthDistrict.WorkOffice, out SurvivalGame game);
            Assert.Equal(Overlay.Activities, Play.Get<Overlay>(window, "overlay"));
            Assert.Equal(ActivityKind.Work, game.Activity);
            Choose(window, 0);
            Assert.Equal("接下工作 · 南站开仓清点", game.Message);
            Assert.Equal(SurvivalGame.WorkOrders[0].Item2, game.RouteTarget);
            Play.Key(window, Keys.Escape);
            Play.Place(game, SurvivalGame.WorkOrders[0].Item2);
            Play.Key(window, Keys.E);
            Assert.StartsWith("工作完成。", game.Message);
            Play.Place(game, SouthDistrict.WorkOffice);
            Play.Key(window, Keys.E);
            Choose(window, 0);
            Assert.Equal("人力市场已结算工资。", Notice(window));
            Assert.Equal(420, game.Cents);
            Choose(window, 1);
            Assert.Equal("今天的临工已经结算，明天再来。", Notice(window));
        }

        [Fact]
        public void RailwayStallSellsShelvedGoodsAndPaysOut()
        {
            GameWindow window = Open(ActivitySites.All[1].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Stall, game.Activity);
            game.Pack.TryAdd(Item.Fish, 2);
            Choose(window, 0);
            Assert.Equal("已上架，等乘客来买。", Notice(window));
            Play.Key(window, Keys.Escape);
            Play.Tick(window, 6);
            Assert.Equal("铁路摊位有乘客买走了一件货。", game.Message);
            int price = game.ShopPrice(Item.Fish) + 45;
            Play.Key(window, Keys.E);
            Choose(window, 3);
            Assert.Equal("收取摊位收入 " + SurvivalGame.MoneyText(price) + "。", Notice(window));
            Assert.Equal(price, game.Cents);
        }

        [Fact]
        public void SecondHandMarketBargainsThenSells()
        {
            GameWindow window = Open(ActivitySites.All[2].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Market, game.Activity);
            Play.Call<object>(game, "Credit", 1000);
            Rectangle row = Row(window, 0);
            Play.Click(window, Middle(Play.Call<Rectangle>(window, "MarketBid", row)));
            Assert.Equal("谈成了新价格 5.75 元。", Notice(window));
            Play.Click(window, Middle(Play.Call<Rectangle>(window, "MarketBuy", row)));
            Assert.Equal("二手集市成交，东西已放进背包。", Notice(window));
            Assert.Equal(1, game.Pack.Quantity(Item.Lantern));
            Assert.Equal(425, game.Cents);
        }

        [Fact]
        public void RailwayLodgeIsRentedFurnishedAndSleptIn()
        {
            GameWindow window = Open(ActivitySites.All[3].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Lodge, game.Activity);
            Play.Call<object>(game, "Credit", 900);
            Choose(window, 0);
            Assert.StartsWith("铁路小屋已租下", Notice(window));
            Play.Key(window, Keys.Escape);
            Play.Key(window, Keys.E);
            Assert.Equal(SurvivalGame.AlbumLimit, game.Room.Id);
            Play.Hold(window, 1f, Keys.W);
            Play.Key(window, Keys.E);
            Assert.Equal(ActivityKind.Lodge, game.Activity);
            game.Pack.TryAdd(Item.Wood, 4);
            Choose(window, 0);
            Assert.Equal("家具已装好。", Notice(window));
            int day = game.Day;
            Choose(window, 3);
            Assert.Equal("在自己的铁路小屋休息到天亮。", game.Journal[game.Journal.Count - 1].Text);
            Assert.Equal((day + 1, 6f), (game.Day, game.Hour));
        }

        [Fact]
        public void RaftDriftsPastACrateToTheLanding()
        {
            GameWindow window = Open(ActivitySites.RaftLaunch, out SurvivalGame game);
            Assert.Equal(ActivityKind.Raft, game.Activity);
            game.Pack.TryAdd(Item.Wood, 4);
            game.Pack.TryAdd(Item.Rope, 1);
            Choose(window, 0);
            Assert.True(game.RaftActive);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            while (game.Player.Y < ActivitySites.Crates[0].Y + 0.5f) Play.Tick(window);
            Play.Key(window, Keys.E);
            Assert.StartsWith("打捞到漂浮货箱", game.Message);
            Assert.Equal((2, 95), (game.Pack.Quantity(Item.Wood), game.Cents));
            Play.Tick(window, 20);
            Assert.False(game.RaftActive);
            Assert.Equal(World.Middle(ActivitySites.RaftLand), game.Player);
            Assert.Equal("木筏抵达下游登陆点。", game.Journal[game.Journal.Count - 1].Text);
        }

        [Fact]
        public void LetterIsPostedAndItsReplyCollectedTwoDaysLater()
        {
            GameWindow window = Open(ActivitySites.All[8].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Mail, game.Activity);
            Play.Call<object>(game, "Credit", 100);
            Choose(window, 0);
            Assert.Equal("信已发给旧考察站记录员。两天后到邮局取回信。", Notice(window));
            Assert.Equal(65, game.Cents);
            Choose(window, 3);
            Assert.Equal("今天没有新的回信。", Notice(window));
            game.Day += 2;
            Choose(window, 3);
            Assert.StartsWith("记录员回信", Notice(window));
            Assert.Equal(1, game.Pack.Quantity(Item.Canvas));
        }

        [Fact]
        public void FestivalCardsPayTheirPrizeOnceADay()
        {
            GameWindow window = Open(ActivitySites.All[6].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Festival, game.Activity);
            Choose(window, 0);
            Assert.Equal(ActivityKind.Cards, game.Activity);
            Rectangle f = Play.Frame(window);
            Point deal = Middle(Play.Call<Rectangle>(window, "ActivityNav", f, 0)), stand = Middle(Play.Call<Rectangle>(window, "ActivityNav", f, 1));
            int wins = 0;
            for (int hand = 0; hand < 200 && wins < 2; hand++)
            {
                var cards = Play.Get<FestivalCards>(window, "cards");
                while (!cards.Finished && FestivalCards.Total(cards.Hand) < 17) Play.Click(window, deal);
                if (!cards.Finished) Play.Click(window, stand);
                if (cards.Result == 1 && ++wins == 1)
                {
                    Assert.Equal("赢得节日二十一点，领取 1.45 元奖品。", Notice(window));
                    Assert.Equal(145, game.Cents);
                }
                else if (cards.Result == 1) Assert.Equal("今天已领过本桌奖品。", Notice(window));
                Play.Click(window, deal);
            }
            Assert.Equal((2, 145), (wins, game.Cents));
        }
    }
}
