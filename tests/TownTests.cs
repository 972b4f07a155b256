/*
 * The town activities, each started at its site with the Interact key and worked
 * through the activity panel's own buttons, then the rules those activities rest on.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Each test drives a real GameWindow through Play, so keys, clicks and ticks go through the
    /// same paths as in play, and the asserts read back game state and the notice shown in the
    /// panel.
    /// </summary>
    public class TownTests
    {
        /// <summary>
        /// A new window with the player standing on a cell and Interact pressed there.
        /// </summary>
        private static GameWindow Open(Point cell, out SurvivalGame game)
        {
            // Play.Place sets the player on the cell before E is pressed, because the E key opens
            // a site's panel only from its own cell.
            GameWindow window = Play.Window();
            game = window.Game;
            Play.Place(game, cell);
            Play.Key(window, Keys.E);
            return window;
        }

        /// <summary>
        /// Integer division rounds the centre down, so a row at X 10 with Width 5 gives X 12; this
        /// is still inside the row, so the click lands on it.
        /// </summary>
        private static Point Middle(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        /// <summary>
        /// The row's rectangle comes from the window's own ActivityChoice, looked up by name with
        /// the current frame, so the tests click where the panel actually lays out row i.
        /// </summary>
        private static Rectangle Row(GameWindow window, int i) { return Play.Call<Rectangle>(window, "ActivityChoice", Play.Frame(window), i); }

        private static void Choose(GameWindow window, int i) { Play.Click(window, Middle(Row(window, i))); }

        /// <summary>
        /// packNotice is read by name; panel buttons report success or refusal there, while walking
        /// and world events report through game.Message.
        /// </summary>
        private static string Notice(GameWindow window) { return Play.Get<string>(window, "packNotice"); }

        [Fact]
        public void LabourMarketTakesAnOrderAndPaysItOncePerDay()
        {
            // The player starts with no money, so the 420 asserted after settling is exactly the
            // wage for order 0.
            GameWindow window = Open(SouthDistrict.WorkOffice, out SurvivalGame game);
            Assert.Equal(Overlay.Activities, Play.Get<Overlay>(window, "overlay"));
            Assert.Equal(ActivityKind.Work, game.Activity);
            Choose(window, 0);
            Assert.Equal("接下工作 · 南站开仓清点", game.Message);
            Assert.Equal(SurvivalGame.WorkOrders[0].Item2, game.RouteTarget);
            // Escape closes the panel so the next E acts on the order's site and not on the board.
            Play.Key(window, Keys.Escape);
            Play.Place(game, SurvivalGame.WorkOrders[0].Item2);
            Play.Key(window, Keys.E);
            Assert.StartsWith("工作完成。", game.Message);
            Play.Place(game, SouthDistrict.WorkOffice);
            Play.Key(window, Keys.E);
            Choose(window, 0);
            Assert.Equal("人力市场已结算工资。", Notice(window));
            Assert.Equal(420, game.Cents);
            // Row 1 is clicked after the wage is paid, and the notice shows that the once-a-day
            // rule blocks any settlement, not only a repeat of row 0.
            Choose(window, 1);
            Assert.Equal("今天的临工已经结算，明天再来。", Notice(window));
        }

        [Fact]
        public void RailwayStallSellsShelvedGoodsAndPaysOut()
        {
            GameWindow window = Open(ActivitySites.All[1].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Stall, game.Activity);
            // Only one of the two fish is shelved here. The later test also shelves one unit per
            // click of row 0.
            game.Pack.TryAdd(Item.Fish, 2);
            Choose(window, 0);
            Assert.Equal("已上架，等乘客来买。", Notice(window));
            Play.Key(window, Keys.Escape);
            // Six ticks at the stall cell during the day are enough for one sale; the nearby and
            // by-day test shows that standing away or a late hour stops sales.
            Play.Tick(window, 6);
            Assert.Equal("铁路摊位有乘客买走了一件货。", game.Message);
            // One sale earns the fish's shop price plus 45 cents, and with an empty wallet the
            // whole sum is collected.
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
            // Credit is called by name to add cents. Worked number: 1000 cents, minus the
            // bargained 5.75, leaves the 425 asserted below.
            Play.Call<object>(game, "Credit", 1000);
            Rectangle row = Row(window, 0);
            // MarketBid and MarketBuy give the bid and buy buttons inside a market row, so both
            // are derived from row 0's rectangle.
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
            // Rent is 8.50, as the rent test shows, so 900 cents leaves 50 after renting.
            Play.Call<object>(game, "Credit", 900);
            Choose(window, 0);
            Assert.StartsWith("铁路小屋已租下", Notice(window));
            Play.Key(window, Keys.Escape);
            // A second E at the site enters the lodge room. Holding W for one second walks the
            // player to where E opens the lodge panel again.
            Play.Key(window, Keys.E);
            Assert.Equal(SurvivalGame.AlbumLimit, game.Room.Id);
            Play.Hold(window, 1f, Keys.W);
            Play.Key(window, Keys.E);
            Assert.Equal(ActivityKind.Lodge, game.Activity);
            // Four wood is enough for the furniture in row 0. Sleeping in row 3 is refused until
            // that furniture is installed.
            game.Pack.TryAdd(Item.Wood, 4);
            Choose(window, 0);
            Assert.Equal("家具已装好。", Notice(window));
            int day = game.Day;
            Choose(window, 3);
            Assert.Equal("在自己的铁路小屋休息到天亮。", game.Journal[game.Journal.Count - 1].Text);
            // Sleeping moves the clock to 6 on the next day, so day and hour are compared as one
            // tuple.
            Assert.Equal((day + 1, 6f), (game.Day, game.Hour));
        }

        [Fact]
        public void RaftDriftsPastACrateToTheLanding()
        {
            GameWindow window = Open(ActivitySites.RaftLaunch, out SurvivalGame game);
            Assert.Equal(ActivityKind.Raft, game.Activity);
            // Launching uses 4 wood and 1 rope, so the pack is left with no wood before the crate
            // is salvaged.
            game.Pack.TryAdd(Item.Wood, 4);
            game.Pack.TryAdd(Item.Rope, 1);
            Choose(window, 0);
            Assert.True(game.RaftActive);
            // While the raft drifts, the panel is closed and ticks move the player down the river.
            // The loop below runs until the player is half a cell past the first crate's row.
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            while (game.Player.Y < ActivitySites.Crates[0].Y + 0.5f) Play.Tick(window);
            Play.Key(window, Keys.E);
            Assert.StartsWith("打捞到漂浮货箱", game.Message);
            // The crate gives 2 wood and 95 cents. Wood goes from 4, to 0 after the launch, to 2.
            Assert.Equal((2, 95), (game.Pack.Quantity(Item.Wood), game.Cents));
            Play.Tick(window, 20);
            Assert.False(game.RaftActive);
            // After about 20 more ticks the raft lands, and the player is set to the middle of the
            // landing cell, not just somewhere near it.
            Assert.Equal(World.Middle(ActivitySites.RaftLand), game.Player);
            Assert.Equal("木筏抵达下游登陆点。", game.Journal[game.Journal.Count - 1].Text);
        }

        [Fact]
        public void LetterIsPostedAndItsReplyCollectedTwoDaysLater()
        {
            GameWindow window = Open(ActivitySites.All[8].Cell, out SurvivalGame game);
            Assert.Equal(ActivityKind.Mail, game.Activity);
            // Postage is 35 cents, so 100 leaves the 65 asserted after posting.
            Play.Call<object>(game, "Credit", 100);
            Choose(window, 0);
            Assert.Equal("信已发给旧考察站记录员。两天后到邮局取回信。", Notice(window));
            Assert.Equal(65, game.Cents);
            Choose(window, 3);
            Assert.Equal("今天没有新的回信。", Notice(window));
            // The reply is tied to the day count, so moving Day forward by two is enough to
            // collect it without running the clock. The reply adds one canvas to the pack.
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
            // Row 0 switched the panel to cards, so the deal and stand buttons come from
            // ActivityNav slots 0 and 1 instead of activity rows.
            Point deal = Middle(Play.Call<Rectangle>(window, "ActivityNav", f, 0)), stand = Middle(Play.Call<Rectangle>(window, "ActivityNav", f, 1));
            int wins = 0;
            // Hands are random, so the loop plays up to 200 hands until it has two wins. The final
            // tuple assert fails if fewer than two wins come up.
            for (int hand = 0; hand < 200 && wins < 2; hand++)
            {
                var cards = Play.Get<FestivalCards>(window, "cards");
                while (!cards.Finished && FestivalCards.Total(cards.Hand) < 17) Play.Click(window, deal);
                if (!cards.Finished) Play.Click(window, stand);
                // Only the first win pays the 145-cent prize. A later win on the same day shows
                // the already-claimed notice and adds no money.
                if (cards.Result == 1 && ++wins == 1)
                {
                    Assert.Equal("赢得节日二十一点，领取 1.45 元奖品。", Notice(window));
                    Assert.Equal(145, game.Cents);
                }
                else if (cards.Result == 1) Assert.Equal("今天已领过本桌奖品。", Notice(window));
                // Clicking deal after a finished hand starts the next one.
                Play.Click(window, deal);
            }
            Assert.Equal((2, 145), (wins, game.Cents));
        }

        [Fact]
        public void ActivitySitesAreStandableReachableAndOpenTheirPanels()
        {
            var game = new SurvivalGame();
            foreach (var site in ActivitySites.All)
            {
                if (site.Kind == ActivityKind.Festival)
                    while (game.FestivalLocation != site.Cell) game.Day++;
                Play.Place(game, site.Cell);
                // Each site cell must hold a player of radius 0.22 at its middle. The title labels
                // the failing site.
                Assert.True(Play.Call<bool>(game, "CanStand", World.Middle(site.Cell), 0.22f, false), site.Title);
                game.Interact();
                Assert.Equal(site.Kind, game.Activity);
                Play.Place(game, new PointF(18.5f, 18.5f));
                game.SetRoute(site.Cell);
                // Route planning runs in steps. Up to 5000 UpdateRoute calls are allowed while the
                // status is still the planning text, and a missing Trail afterwards means the site
                // could not be reached from (18.5, 18.5).
                for (int i = 0; i < 5000 && game.TrailStatus == "正在规划前往目的地"; i++) game.UpdateRoute();
                Assert.True(game.Trail != null, site.Title + " " + game.TrailStatus);
            }
            foreach (Point crate in ActivitySites.Crates)
                Assert.True(crate.X >= 120 && crate.X <= 122 && crate.Y > 46 && crate.Y < 86);
            Play.Place(game, ActivitySites.RaftLand);
            Assert.True(Play.Call<bool>(game, "CanStand", World.Middle(ActivitySites.RaftLand), 0.22f, false));
        }

        [Fact]
        public void LabourMarketRoomOpensTheBoardAndOrdersNeedTheirGoods()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            // The labour market also has an indoor board. The player enters house 65 from its
            // door, walks in with W and opens the board with E.
            Play.Place(game, VillageLife.Door(VillageMap.Houses[65]));
            Play.Key(window, Keys.E);
            Play.Hold(window, 1f, Keys.W);
            Play.Key(window, Keys.E);
            Assert.Equal((65, Overlay.Activities, ActivityKind.Work), (game.Room.Id, Play.Get<Overlay>(window, "overlay"), game.Activity));
            Choose(window, 1);
            // Once order 1 is taken, settling is refused until the job is done.
            Choose(window, 2);
            Assert.Equal("先完成当前工作，再回来结算。", Notice(window));
            Play.Key(window, Keys.Escape);
            Play.Hold(window, 1f, Keys.S);
            Play.Key(window, Keys.E);
            Play.Place(game, SurvivalGame.WorkOrders[1].Item2);
            Play.Key(window, Keys.E);
            // Order 1 needs 4 goods the pack lacks, so the site only reports the shortfall and
            // WorkStage stays at 0.
            Assert.Equal("还需要 4 件委托材料。", game.Message);
            Assert.Equal(0, game.WorkStage);
        }

        [Fact]
        public void FestivalOpensOnlyAtTodaysVenueAndByDay()
        {
            GameWindow window = Open(ActivitySites.All[5].Cell, out SurvivalGame game);
            // Away from today's venue, E opens no panel. It sets the route target to the venue
            // instead.
            Assert.Equal("今天的节日活动在别处，已在地图上标出会场。", game.Message);
            Assert.Equal(game.FestivalLocation, game.RouteTarget);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            // At 21.5 the venue still opens its panel, but row 0 leaves the activity at Festival
            // instead of switching to Cards, so card play is for daytime only.
            game.Hour = 21.5f;
            Play.Place(game, game.FestivalLocation);
            Play.Key(window, Keys.E);
            Choose(window, 0);
            Assert.Equal(ActivityKind.Festival, game.Activity);
        }

        [Fact]
        public void StallShelvesOneKindUpToTwelve()
        {
            GameWindow window = Open(ActivitySites.All[1].Cell, out SurvivalGame game);
            Choose(window, 1);
            Assert.Equal("背包里没有这件货物。", Notice(window));
            game.Pack.TryAdd(Item.Fish, 13);
            game.Pack.TryAdd(Item.Ration, 1);
            Choose(window, 0);
            // Row 1 offers a second kind of goods. It is refused while fish from row 0 are on the
            // shelf.
            Choose(window, 1);
            Assert.Equal("先售完当前摊位上的物资。", Notice(window));
            // One fish is already shelved, so eleven clicks fill the shelf to 12 and the twelfth
            // is refused. Of 13 fish, 1 stays in the pack.
            for (int i = 0; i < 12; i++) Choose(window, 0);
            Assert.Equal("摊位只摆得下 12 件货。", Notice(window));
            Assert.Equal((12, 1, 1), (game.StallStock, game.Pack.Quantity(Item.Fish), game.Pack.Quantity(Item.Ration)));
        }

        [Fact]
        public void StallSellsOnlyNearbyByDayAndPaysWhatTheWalletHolds()
        {
            GameWindow window = Open(ActivitySites.All[1].Cell, out SurvivalGame game);
            game.Pack.TryAdd(Item.Fish, 3);
            Choose(window, 0);
            Choose(window, 0);
            Play.Key(window, Keys.Escape);
            // Six cells south of the stall is too far away, so six ticks sell nothing and stock
            // stays at 2.
            Play.Place(game, new Point(ActivitySites.All[1].Cell.X, ActivitySites.All[1].Cell.Y + 6));
            Play.Tick(window, 6);
            Assert.Equal(2, game.StallStock);
            Play.Place(game, ActivitySites.All[1].Cell);
            Play.Tick(window, 6);
            Assert.Equal(1, game.StallStock);
            // At hour 20 twelve ticks sell nothing, so sales stop by evening.
            game.Hour = 20f;
            Play.Tick(window, 12);
            Assert.Equal(1, game.StallStock);
            // The wallet is filled to 10 cents below WalletCap, so collecting takes only 0.10. The
            // stall keeps the remaining ShopPrice + 45 − 10 = ShopPrice + 35.
            Play.Call<object>(game, "Credit", SurvivalGame.WalletCap - 10);
            Play.Key(window, Keys.E);
            Choose(window, 3);
            Assert.Equal("收取摊位收入 0.10 元。", Notice(window));
            Choose(window, 3);
            Assert.Equal("钱包已满，收入留在摊位。", Notice(window));
            Assert.Equal(game.ShopPrice(Item.Fish) + 35, game.StallCash);
        }

        [Fact]
        public void MarketBargainsToItsDailyFloorAndSellsOnlyWhatIsPaidFor()
        {
            GameWindow window = Open(ActivitySites.All[2].Cell, out SurvivalGame game);
            Rectangle row = Row(window, 2);
            Point bid = Middle(Play.Call<Rectangle>(window, "MarketBid", row)), buy = Middle(Play.Call<Rectangle>(window, "MarketBuy", row));
            // Two bids bring row 2 to 2.10, and the third hits the day's floor.
            Play.Click(window, bid);
            Play.Click(window, bid);
            Assert.Equal("谈成了新价格 2.10 元。", Notice(window));
            Play.Click(window, bid);
            Assert.Equal("老板摇头，这已经是今天的底价。", Notice(window));
            Play.Click(window, buy);
            Assert.Equal("余额不足。", Notice(window));
            Play.Call<object>(game, "Credit", 210);
            // The pack is filled with stone until TryAdd fails, so buying is refused for space.
            // Spending 30 stone makes room again.
            while (game.Pack.TryAdd(Item.Stone, 1)) { }
            Play.Click(window, buy);
            Assert.Equal("背包空间不足。", Notice(window));
            game.Pack.TrySpend(Item.Stone, 30);
            Play.Click(window, buy);
            Play.Click(window, buy);
            Assert.Equal("这件今天已经卖出，明日补货。", Notice(window));
            // 210 cents pays exactly 2.10, and the second buy is refused because the item is sold
            // for the day.
            Assert.Equal((0, 1), (game.Cents, game.Pack.Quantity(Item.Canvas)));
            game.Day++;
            // On the next day the item is back in stock at 280, without the previous day's
            // bargaining.
            Assert.Equal((true, 280), (game.MarketAvailable(2), game.MarketPrice(2)));
        }

        [Fact]
        public void LodgeRentNeedsTheMoneyAndItsFurnitureComesFirst()
        {
            GameWindow window = Open(ActivitySites.All[3].Cell, out SurvivalGame game);
            Choose(window, 0);
            Assert.Equal("租用铁路小屋需要 8.50 元。", Notice(window));
            // 850 cents is exactly the rent, so the rent succeeds with nothing left over.
            Play.Call<object>(game, "Credit", 850);
            Choose(window, 0);
            Play.Key(window, Keys.Escape);
            Play.Key(window, Keys.E);
            Play.Hold(window, 1f, Keys.W);
            Play.Key(window, Keys.E);
            Choose(window, 3);
            Assert.Equal("先安装对应家具。", Notice(window));
            game.Pack.TryAdd(Item.Wood, 5);
            // The first click on row 1 installs the furniture and the second is refused as already
            // done.
            Choose(window, 1);
            Choose(window, 1);
            Assert.Equal("这件家具已经装好了。", Notice(window));
            // Row 4 opens the lodge chest as the chest overlay and sets LodgeChestOpen.
            Choose(window, 4);
            Assert.Equal(Overlay.Chest, Play.Get<Overlay>(window, "overlay"));
            Assert.True(game.LodgeChestOpen);
        }

        [Fact]
        public void RaftNeedsWoodAndRopeAndEachCratePaysOnceADay()
        {
            GameWindow window = Open(ActivitySites.RaftLaunch, out SurvivalGame game);
            Choose(window, 0);
            Assert.Equal("下水需要 4 木材和 1 绳索。", Notice(window));
            // Two rides use 8 wood and 2 rope. Wood goes 8 − 4 + 2 − 4 = 2, and cents stay at 95
            // because the crate pays only once a day.
            game.Pack.TryAdd(Item.Wood, 8);
            game.Pack.TryAdd(Item.Rope, 2);
            string salvage = null;
            for (int ride = 0; ride < 2; ride++)
            {
                Choose(window, 0);
                while (game.Player.Y < ActivitySites.Crates[0].Y + 0.5f) Play.Tick(window);
                Play.Key(window, Keys.E);
                // Only the message from the second ride is kept. On that ride the crate has
                // already been salvaged, so it answers with the prompt to paddle next to the
                // crate.
                salvage = game.Message;
                Play.Tick(window, 20);
                // After landing, the player is moved back to the launch cell and E opens the raft
                // panel for the next ride.
                Play.Place(game, ActivitySites.RaftLaunch);
                Play.Key(window, Keys.E);
            }
            Assert.Equal("把木筏划到漂浮箱旁再打捞。", salvage);
            Assert.Equal((95, 2), (game.Cents, game.Pack.Quantity(Item.Wood)));
        }

        [Fact]
        public void OnlyOneLetterIsOutAtATimeAndItNeedsPostage()
        {
            GameWindow window = Open(ActivitySites.All[8].Cell, out SurvivalGame game);
            Choose(window, 1);
            Assert.Equal("寄信需要 0.35 元邮资。", Notice(window));
            Play.Call<object>(game, "Credit", 70);
            // Row 1 posts to recipient 1 and takes 35 of the 70 cents. Row 2 is then refused while
            // that reply is on its way.
            Choose(window, 1);
            Choose(window, 2);
            Assert.Equal("上一封信的回信还在路上。", Notice(window));
            Assert.Equal((1, 35), (game.LetterRecipient, game.Cents));
        }

        [Fact]
        public void ActivitiesComeBackFromASaveMidRaftRide()
        {
            var game = new SurvivalGame();
            Play.Call<object>(game, "Credit", 5000);
            game.Pack.TryAdd(Item.Wood, 20);
            game.Pack.TryAdd(Item.Rope, 1);
            game.Pack.TryAdd(Item.Fish, 2);
            // The game methods are called directly without a window, to set state in every
            // activity before saving.
            game.WorkAction(2);
            Play.Place(game, ActivitySites.All[1].Cell);
            game.StockStall(0);
            game.MarketAction(3, true);
            game.PostLetter(1);
            Play.Place(game, ActivitySites.All[3].Cell);
            game.LodgeAction(0);
            game.FestivalPrize(false);
            Play.Place(game, ActivitySites.RaftLaunch);
            game.LaunchRaft();
            // One run step leaves the raft still drifting, so the save is taken mid-ride.
            Play.Run(game, 1);
            SurvivalGame loaded = Play.ReadBack(game);
            // ReadBack gives a separate game read from the save. Its raft, position, work order,
            // stall stock, letter and market price must match what was set before.
            Assert.Equal((true, game.Player, 2, 1, 1, 535), (loaded.RaftActive, loaded.Player, loaded.WorkOrder, loaded.StallStock, loaded.LetterRecipient, loaded.MarketPrice(3)));
            // The loaded game must go on to finish the ride, which shows the raft state read back
            // can still run.
            Play.Run(loaded, 20);
            Assert.False(loaded.RaftActive);
        }
    }
}
