/*
 * The frontier facilities, each opened with the Interact key at its desk and worked
 * through the desk panel's own buttons, then the rules the desks and the driven vehicles rest on.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    public class FrontierTests
    {
        /// <summary>
        /// Walks up to a desk (or any cell) and presses Interact there, closing any open panel first.
        /// </summary>
        private static void Visit(GameWindow window, Point cell)
        {
            // Closes any open panel with Escape first, so the E press goes to the world and not to
            // a panel.
            if (Play.Get<Overlay>(window, "overlay") != Overlay.None) Play.Key(window, Keys.Escape);
            Play.Place(window.Game, cell);
            Play.Key(window, Keys.E);
        }

        /// <summary>
        /// Looks up the desk's cell and visits it like any other cell.
        /// </summary>
        private static void Visit(GameWindow window, FrontierSite desk) { Visit(window, FrontierLocations.Get(desk).At); }

        /// <summary>
        /// Clicks button i of the open panel and returns the line the panel shows afterwards.
        /// </summary>
        private static string Choose(GameWindow window, int i)
        {
            // Clicks the centre of choice button i, so rounding in the layout can't move the click
            // off the button.
            Rectangle r = Play.Call<Rectangle>(window, "ActivityChoice", Play.Frame(window), i);
            Play.Click(window, new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            // packNotice is the private field where the open panel writes the result of its last
            // action. Reading it right after the click gives that action's reply.
            return Play.Get<string>(window, "packNotice");
        }

        /// <summary>
        /// Returns the text of the newest journal entry. Some desks write their payout there
        /// instead of only in the message line.
        /// </summary>
        private static string Last(SurvivalGame game) { return game.Journal[game.Journal.Count - 1].Text; }

        /// <summary>
        /// Adds money through the game's private Credit method. Amounts are in cents, so 850 is
        /// 8.50.
        /// </summary>
        private static void Pay(SurvivalGame game, int cents) { Play.Call<object>(game, "Credit", cents); }

        /// <summary>
        /// Drives the vehicle with W held whenever it runs below the speed (3 cells/s stays under the
        /// hard-stop speed) until it stops at the end of its run.
        /// </summary>
        private static void Drive(GameWindow window, float speed = 3)
        {
            // Each step runs one frame: W is held for 1/60 s while the vehicle is below the given
            // speed, and the frame is just ticked otherwise. The do-while makes the first step
            // happen even though the vehicle starts at rest. The loop ends when the vehicle has
            // stopped at the end of its run.
            do
            {
                if (window.Game.VehicleSpeed < speed) Play.Hold(window, 1 / 60f, Keys.W);
                else Play.Tick(window);
            } while (window.Game.VehicleSpeed > 0);
        }

        [Fact]
        public void FacilityIndexRoutesToADeskThatOpensWithinReach()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            // F7 opens the facility index. Choice 4 switches to the map overlay and sets the route
            // target to the farm's cell.
            Play.Key(window, Keys.F7);
            Assert.Equal(ActivityKind.FrontierIndex, game.Activity);
            Choose(window, 4);
            Assert.Equal(Overlay.Map, Play.Get<Overlay>(window, "overlay"));
            Point farm = FrontierLocations.Get(FrontierSite.Farm).At;
            Assert.Equal(farm, game.RouteTarget);
            // Walking onto the routed cell and pressing E opens that desk, so the index and the
            // desk agree on the cell.
            Visit(window, farm);
            Assert.Equal(Overlay.Activities, Play.Get<Overlay>(window, "overlay"));
            Assert.Equal((ActivityKind.FrontierDesk, FrontierSite.Farm), (game.Activity, game.FrontierDesk));
            Assert.Equal("河东农田", Play.Call<string>(window, "ActivityTitle"));
        }

        [Fact]
        public void SettlementIsFoundedBuiltAndSettledAndTheFarmGrows()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Camp);
            // Choice 0 founds the settlement at the camp. With 4 wood and 4 stone, the next choice
            // 0 builds the well on the camp's first fixture cell.
            Assert.Equal("已选定聚落地点 · 聚落营地。", Choose(window, 0));
            game.Pack.TryAdd(Item.Wood, 4);
            game.Pack.TryAdd(Item.Stone, 4);
            Assert.Equal("聚落建好了水井。", Choose(window, 0));
            Assert.True(game.Map.TryBuilding(SurvivalGame.CampFixture(0, 0), out Construction well) && well == Construction.Well);
            game.Pack.TryAdd(Item.Ration, 1);
            // Choice 3 settles the gardener using the ration just added.
            Assert.Equal("园丁已搬来定居。", Choose(window, 3));
            Visit(window, FrontierSite.Farm);
            game.Pack.TryAdd(Item.Berry, 1);
            Assert.Equal("已播种，田边水渠保持湿润。", Choose(window, 0));
            // Moving the clock on by 3.5 hours is enough for the sown berries to ripen. Harvesting
            // then yields 4 berries.
            game.Hour += 3.5f;
            Assert.Equal("收获 4 份野浆果。", Choose(window, 0));
            Assert.Equal(4, game.Pack.Quantity(Item.Berry));
        }

        [Fact]
        public void WorkshopOrderIsPaidAndOreIsSmeltedIntoParts()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Workshop);
            // 850 cents pays exactly the workshop rent. The balance after the order therefore
            // equals the 13.20 payout, 1320 cents.
            Pay(game, 850);
            Assert.Equal("锦河合作工坊已租下。", Choose(window, 0));
            game.Pack.TryAdd(Item.Wood, 5);
            game.Pack.TryAdd(Item.Canvas, 2);
            Assert.Equal("已开始生产，离开车间也会继续。", Choose(window, 1));
            Assert.Equal("在订单窗口查看生产进度。", Choose(window, 0));
            // 220/60 hours, that is 220 minutes of game time, lets the order finish while the
            // player stays at the desk.
            game.Hour += 220 / 60f;
            Assert.Equal("工坊订单完成 · 结算 13.20 元。", Choose(window, 0));
            Assert.Equal(1320, game.Cents);
            Visit(window, FrontierSite.Smelter);
            game.Pack.TryAdd(Item.CopperOre, 1);
            game.Pack.TryAdd(Item.IronOre, 1);
            // One copper ore and one iron ore smelt into 2 parts.
            Assert.Equal("已用背包矿石冶炼，得到 2 零件。", Choose(window, 0));
            Assert.Equal(2, game.Parts);
        }

        [Fact]
        public void FreightTrainIsDrivenToItsYardAndPaysTheFullWage()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Freight);
            game.Pack.TryAdd(Item.Wood, 2);
            Choose(window, 0);
            // Starting the run puts the player on the train and closes the panel.
            Assert.True(game.OnFrontierVehicle);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            // The status line shows the target yard and the switch position. Here both name
            // station 0, so the run goes to the right yard.
            Assert.StartsWith("货车目标 " + RailDistrict.StationNames[0] + " · 道岔指向 " + RailDistrict.StationNames[0], game.FrontierVehicleStatus);
            Drive(window);
            Assert.Equal("货运到站 · E 卸货", game.FrontierVehicleStatus);
            Play.Key(window, Keys.E);
            // A full freight run pays 8.20, which becomes the 820 cents asserted next.
            Assert.Equal("卸货完成 · 工资 8.20 元。", Last(game));
            Assert.Equal((820, 1, false), (game.Cents, game.FreightRuns, game.OnFrontierVehicle));
        }

        [Fact]
        public void MailRoundIsDeliveredAndPaidAndNeighboursThank()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Post);
            Assert.StartsWith("领取三封待投递信件", Choose(window, 0));
            // Visits each of the three mail points in the order the list gives them. Each one
            // signs for its letter.
            for (int i = 0; i < 3; i++)
            {
                Visit(window, FrontierLocations.Mail[i]);
                Assert.Equal(FrontierLocations.MailNames[i] + "已经签收。", game.Message);
            }
            Visit(window, FrontierSite.Post);
            // Back at the post, choice 0 closes the round and pays 6.50.
            Choose(window, 0);
            Assert.Equal("投递完成 · 领取 6.50 元。", Last(game));
            Visit(window, FrontierSite.Neighbors);
            game.Pack.TryAdd(Item.Berry, 6);
            // Each neighbour choice 0 raises the relation one step. The first reports 1/3, and the
            // third brings the thank-you gift.
            Assert.Equal("关系提升 · 1/3，愿意帮忙代收邮件。", Choose(window, 0));
            Choose(window, 0);
            Assert.Equal("街坊送来答谢，并愿意帮忙代收邮件。", Choose(window, 0));
            // The final balance is 650 from the mail plus 340 from the neighbours' thanks.
            Assert.Equal(650 + 340, game.Cents);
        }

        [Fact]
        public void SurveyorIsFoundByHisCluesAndFetchedByTheTeam()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Rescue);
            Assert.StartsWith("测量员没回哨", Choose(window, 0));
            // The clues are visited in list order. The third opens the panel about the found
            // surveyor.
            Visit(window, FrontierLocations.Rescue[0]);
            Assert.Equal("看到泥地脚印，向东延伸。", game.Message);
            Visit(window, FrontierLocations.Rescue[1]);
            Assert.StartsWith("捡到沾水的测量记录", game.Message);
            Visit(window, FrontierLocations.Rescue[2]);
            Assert.Equal("发现测量员", Play.Call<string>(window, "ActivityTitle"));
            // Choice 2 picks the rescue team and closes the panel, so the player has to go back to
            // the rescue desk.
            Choose(window, 2);
            Assert.Equal(Overlay.None, Play.Get<Overlay>(window, "overlay"));
            Visit(window, FrontierSite.Rescue);
            Assert.StartsWith("已派人接测量员。", Choose(window, 0));
            // Asking again at once gets only a "still on the way" reply.
            Assert.Equal("救援队还在路上。", Choose(window, 0));
            // 1.25 hours later the next choice 0 brings the surveyor back and pays 8.90.
            game.Hour += 1.25f;
            Choose(window, 0);
            Assert.Equal("已将测量员安全带回，领取 8.90 元。", Last(game));
            Assert.Equal(890, game.Cents);
        }

        [Fact]
        public void ToolsArePoweredRepairedAndTheClinicHeals()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            // Wears tool 0 by 100, so the repair desk has something to mend.
            game.WearTool(0, 100);
            Visit(window, FrontierSite.Toolsmith);
            // Emergency repair needs no materials and gives back 15% durability. The full repair
            // then takes the 2 stones and brings durability back to 100.
            Assert.Equal("完成应急维修，恢复 15% 耐久。", Choose(window, 0));
            game.Pack.TryAdd(Item.Stone, 2);
            Assert.Equal("工具已完全修复。", Choose(window, 0));
            Assert.Equal(100, game.ToolHealth(0));
            Visit(window, FrontierSite.Smelter);
            game.Pack.TryAdd(Item.CopperOre, 2);
            game.Pack.TryAdd(Item.IronOre, 2);
            // Two smelts of one copper and one iron each give the parts the generator needs. The
            // same smelt gave 2 parts in the workshop case.
            Choose(window, 0);
            Choose(window, 0);
            Visit(window, FrontierSite.Power);
            game.Pack.TryAdd(Item.Wood, 3);
            Assert.StartsWith("发电机已经转动。", Choose(window, 0));
            // Choice 1 at the power desk feeds the clinic.
            Assert.Equal("诊所可治疗伤势。", Choose(window, 1));
            Visit(window, FrontierSite.Clinic);
            game.Health = 50;
            Pay(game, 70);
            // The clinic takes the 70 cents and heals at most 35, so health goes from 50 to 85 and
            // the balance to 0.
            Assert.Equal("恢复最多 35 点生命。", Choose(window, 0));
            Assert.Equal((85, 0), (game.Health, game.Cents));
        }

        [Fact]
        public void RentedStoreSellsEachHalfHourAndPaysOut()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Store);
            Pay(game, 960);
            Assert.Equal("南坊店铺已开业。", Choose(window, 0));
            game.Pack.TryAdd(Item.Ration, 1);
            Assert.Equal("已上架干粮。", Choose(window, 0));
            // Escape closes the panel so the clock can run. The player stays at the desk, so a
            // plain E reopens it.
            Play.Key(window, Keys.Escape);
            // Six seconds of ticking is enough for the one stocked ration to sell. Choice 2 then
            // pays out 1.80 and empties the stock.
            Play.Tick(window, 6);
            Play.Key(window, Keys.E);
            Assert.Equal("已结算 1.80 元。", Choose(window, 2));
            Assert.Equal((0, 180), (game.StoreStock, game.Cents));
        }

        /// <summary>
        /// A model-only desk visit: Interact at the desk, then its actions in order.
        /// </summary>
        private static void Act(SurvivalGame game, FrontierSite desk, params int[] actions)
        {
            // Drives the game model alone, with no window: it places the player on the desk cell,
            // calls Interact, then sends each action index to ActFrontier in order.
            Play.Place(game, FrontierLocations.Get(desk).At);
            game.Interact();
            foreach (int action in actions) game.ActFrontier(action);
        }

        [Fact]
        public void DesksAreStandableReachableOpenAtTheirCellAndRefuseEarthworks()
        {
            var game = new SurvivalGame();
            foreach (var desk in FrontierLocations.All)
            {
                // Looking a desk up by its kind must give back the same kind and cell that the
                // full list holds.
                Assert.Equal((desk.kind, desk.cell), (FrontierLocations.Get(desk.kind).Kind, FrontierLocations.Get(desk.kind).At));
                Play.Place(game, desk.cell);
                // Each desk cell must be standable for a body of radius 0.22 at its centre. The
                // desk title is the failure message, to name the failing desk.
                Assert.True(Play.Call<bool>(game, "CanStand", World.Middle(desk.cell), 0.22f, false), desk.title);
                Assert.Equal(desk.title, game.FrontierPrompt());
                game.Interact();
                Assert.Equal((ActivityKind.FrontierDesk, desk.kind), (game.Activity, game.FrontierDesk));
                // Only the mine-cart desk lies inside the mine area. It is skipped for the
                // earthwork and route checks.
                Assert.Equal(desk.kind == FrontierSite.MineCart, ExpansionSites.Mine.Contains(desk.cell));
                if (desk.kind == FrontierSite.MineCart) continue;
                // Desk cells refuse the earth tool with the reason for buildings, transport and
                // task points.
                Assert.Equal("这格属于建筑、交通设施或任务点。", game.EarthReason(desk.cell));
                Play.Place(game, new PointF(18.5f, 18.5f));
                game.SetRoute(desk.cell);
                // Route planning is stepped by hand from the camp point (18.5, 18.5). It is
                // stepped at most 5000 times while the status still says planning, and a trail
                // must result.
                for (int i = 0; i < 5000 && game.TrailStatus == "正在规划前往目的地"; i++) game.UpdateRoute();
                Assert.True(game.Trail != null, desk.title + " " + game.TrailStatus);
            }
            // Mail and rescue points are not desks, but the player still has to be able to stand
            // on each of them.
            foreach (Point spot in FrontierLocations.Mail.Concat(FrontierLocations.Rescue))
            {
                Play.Place(game, spot);
                Assert.True(Play.Call<bool>(game, "CanStand", World.Middle(spot), 0.22f, false), spot.ToString());
            }
        }

        [Fact]
        public void IndexSendsTheMineCartSearchToTheMineGateAboveGround()
        {
            GameWindow window = Play.Window();
            Play.Key(window, Keys.F7);
            // Clicks page button 1 twice to reach the page listing the mine cart. Choice 3 there
            // is the mine cart.
            for (int page = 0; page < 2; page++)
                Play.Click(window, Play.Call<Rectangle>(typeof(GameWindow), "FrontierPageButton", Play.Frame(window), 1).Location + new Size(4, 4));
            Choose(window, 3);
            // The route target is the mine gate, not the mine-cart desk cell, which lies inside
            // the mine.
            Assert.Equal(ExpansionSites.MineGate, window.Game.RouteTarget);
        }

        [Fact]
        public void SettlementKeepsToOneSiteAndResidentsNeedTheirFixture()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.RiversideCamp);
            Choose(window, 0);
            game.Pack.TryAdd(Item.Ration, 2);
            // Choice 4 is refused while the matching fixture isn't built. Choice 1 then needs wood
            // and stone before it builds.
            Assert.Equal("先完成对应的水井、厨房或工棚。", Choose(window, 4));
            Assert.Equal("需要木材和石料。", Choose(window, 1));
            game.Pack.TryAdd(Item.Wood, 6);
            game.Pack.TryAdd(Item.Stone, 2);
            Choose(window, 1);
            Choose(window, 4);
            // Once settled, the next choice 4 hands over a daily ration, and a further one says
            // the resident has already moved in. The ration count still reads 2.
            Assert.Equal("炊事员送来一份每日口粮。", Choose(window, 4));
            Assert.Equal("这位村民已经入住。", Choose(window, 4));
            Assert.Equal(2, game.Pack.Quantity(Item.Ration));
            Visit(window, FrontierSite.Camp);
            // With the settlement at the riverside camp, the first camp refuses to be chosen.
            Assert.Equal("聚落已在另一处选址。", Choose(window, 0));
        }

        [Fact]
        public void FarmPlotsAreWateredByHandOrByADitchFromTheRiver()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Farm);
            game.Pack.TryAdd(Item.Vine, 1);
            game.Pack.TryAdd(Item.Berry, 1);
            // Choice 1 sows the plot that needs watering by hand. The first extra choice 2 is not
            // checked, the second waters the plot, and the third only reports growth.
            Assert.Equal("已播种，可再交互给田垄浇水。", Choose(window, 1));
            Choose(window, 2);
            Assert.Equal("已给田垄浇水，作物成熟提前。", Choose(window, 2));
            Assert.Equal("作物还在生长。", Choose(window, 2));
            Play.Key(window, Keys.Escape);
            // From cell (28, 8), digging cell (28, 7) joins the ditch to the river. After that,
            // crops 1 and 2 both read stage 2.
            Play.Place(game, new Point(28, 8));
            game.SetEarthTool(EarthMode.Dig);
            game.ApplyEarthTool(new Point(28, 7));
            Assert.Equal("河水已流入这段沟渠。", game.Message);
            Assert.Equal((2, 2), (game.CropStage(1), game.CropStage(2)));
        }

        [Fact]
        public void WorkshopWorkerShortensOrdersAndSparesOrdersRefuseWithoutParts()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Workshop);
            // 850 rent plus 340 for the worker. The order's 1320 is the whole balance at the end,
            // so both amounts are spent.
            Pay(game, 850 + 340);
            Choose(window, 0);
            Assert.Equal("木工已到岗，后续生产提速。", Choose(window, 2));
            game.Pack.TryAdd(Item.Rope, 2);
            // The spares order asks for 2 parts and 2 rope. With no parts it is refused, and both
            // ropes stay in the pack.
            Assert.Equal("矿务订单需要 2 零件、2 绳索。", Choose(window, 3));
            game.Pack.TryAdd(Item.Wood, 5);
            game.Pack.TryAdd(Item.Canvas, 2);
            Choose(window, 1);
            // With the worker, the order is still running after 2 hours and done after 2.25.
            // Without the worker it took 220 minutes.
            game.Hour += 2f;
            Assert.Equal("在订单窗口查看生产进度。", Choose(window, 0));
            game.Hour += 0.25f;
            Choose(window, 0);
            Assert.Equal((1320, 2), (game.Cents, game.Pack.Quantity(Item.Rope)));
        }

        [Fact]
        public void FerryCrossesTheLaneAndCarriesPassengersOnceBothDocksStand()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            game.Pack.TryAdd(Item.Wood, 8);
            game.Pack.TryAdd(Item.Rope, 2);
            // 8 wood and 2 rope cover repairs at both docks. Choice 1 (launch) and choice 2
            // (passengers) are refused until those repairs are done.
            Visit(window, FrontierSite.FerryWest);
            Assert.Equal("先修好当前码头。", Choose(window, 1));
            Choose(window, 0);
            Assert.Equal("两岸都验收后，才能接载客委托。", Choose(window, 2));
            Choose(window, 1);
            Drive(window);
            Play.Key(window, Keys.E);
            // Landing with E moves the player to the centre of the east desk cell. The message and
            // the position are checked together.
            Assert.Equal(("木渡船已靠岸。", World.Middle(FrontierLocations.Get(FrontierSite.FerryEast).At)), (game.Message, game.Player));
            Visit(window, FrontierSite.FerryEast);
            Choose(window, 0);
            Choose(window, 2);
            Drive(window);
            Play.Key(window, Keys.E);
            Assert.Equal(("乘客已下船 · 车资 3.90 元。", World.Middle(FrontierLocations.Get(FrontierSite.FerryWest).At)), (game.Message, game.Player));
            // Two trips are counted: the empty run east and the paid run back with the 3.90 fare.
            Assert.Equal((390, 2), (game.Cents, game.FerryTrips));
        }

        [Fact]
        public void DownpourCurrentPushesTheFerryOffTheLandingUntilSteeredBack()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            // At hour 16 the downpour is already on, and its current carries the ferry off the
            // landing line.
            game.Hour = 16;
            game.Pack.TryAdd(Item.Wood, 4);
            game.Pack.TryAdd(Item.Rope, 1);
            Visit(window, FrontierSite.FerryWest);
            Choose(window, 0);
            Choose(window, 1);
            Drive(window);
            Play.Key(window, Keys.E);
            Assert.Equal("靠偏了，用 A/D 将船头对准渡口。", game.Message);
            while (game.Player.Y > FrontierLocations.Get(FrontierSite.FerryEast).At.Y + 1.2f) Play.Hold(window, 1 / 60f, Keys.A);
            Play.Key(window, Keys.E);
            Assert.Equal("木渡船已靠岸。", game.Message);
        }

        [Fact]
        public void MineCartNeedsRailAndOneKindOfOreAndItsLoadSmeltsFirst()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.MineCart);
            // Choice 0 first asks for 2 wood and 1 rope to lay the rail. Once they are in the
            // pack, the same choice lays it.
            Assert.Equal("铺矿车轨需要 2 木材、1 绳索。", Choose(window, 0));
            game.Pack.TryAdd(Item.Wood, 2);
            game.Pack.TryAdd(Item.Rope, 1);
            game.Pack.TryAdd(Item.CopperOre, 1);
            game.Pack.TryAdd(Item.IronOre, 1);
            Choose(window, 0);
            // One copper plus one iron isn't a load. A second iron makes 2 of one kind, and only
            // that pair is loaded.
            Assert.Equal("装车需要 2 份同类矿石。", Choose(window, 0));
            game.Pack.TryAdd(Item.IronOre, 1);
            Choose(window, 0);
            Drive(window);
            Assert.Equal("矿车到站 · E 卸矿并出井", game.FrontierVehicleStatus);
            Play.Key(window, Keys.E);
            // Unloading lifts 2 ore and puts the player at the smelter desk's centre.
            Assert.Equal((2, World.Middle(FrontierLocations.Get(FrontierSite.Smelter).At)), (game.LiftedOre, game.Player));
            Visit(window, FrontierSite.Smelter);
            // The smelter uses the lifted ore before the pack's ore. It gives 3 parts, and the
            // copper ore in the pack stays at 1.
            Assert.Equal("已冶炼矿车运出的矿，得到 3 零件。", Choose(window, 0));
            Assert.Equal((3, 1), (game.Parts, game.Pack.Quantity(Item.CopperOre)));
        }

        [Fact]
        public void FreightPaysOnlyAtItsTargetYardAndLessAfterAHardStop()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            game.Pack.TryAdd(Item.Wood, 2);
            Visit(window, FrontierSite.Freight);
            Choose(window, 0);
            // On the train, E sets the switch, here to station 5, away from the target yard.
            Play.Key(window, Keys.E);
            Assert.Equal("道岔扳向 " + RailDistrict.StationNames[5] + "。", game.Message);
            Drive(window);
            Play.Key(window, Keys.E);
            Assert.Equal("到错货站。货物退回背包，下次在起点扳道岔。", game.Message);
            Assert.True(Play.Call<bool>(game, "CanStand", game.Player, 0.22f, false));
            // At the wrong yard the run pays nothing, counts no run and returns both woods. The
            // player is left on a standable spot.
            Assert.Equal((0, 0, 2), (game.Cents, game.FreightRuns, game.Pack.Quantity(Item.Wood)));
            Visit(window, FrontierSite.Freight);
            Choose(window, 0);
            // A target of 99 keeps W held for the whole run, so the train goes past the hard-stop
            // speed. It pays 5.45 instead of the full 8.20.
            Drive(window, 99);
            Play.Key(window, Keys.E);
            Assert.Equal("卸货完成 · 工资 5.45 元，急停扣除了部分工资。", game.Message);
            Assert.Equal(545, game.Cents);
        }

        [Fact]
        public void NightMailIsLeftAsANoteUntilAKnownNeighbourTakesIt()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Post);
            Choose(window, 0);
            // At hour 20 the recipient is out. A second E at the door says the neighbour doesn't
            // know the player yet.
            game.Hour = 20;
            Visit(window, FrontierLocations.Mail[0]);
            Assert.StartsWith("收件人不在。", game.Message);
            Play.Key(window, Keys.E);
            Assert.StartsWith("邻居还不认识你。", game.Message);
            game.Pack.TryAdd(Item.Berry, 2);
            Visit(window, FrontierSite.Neighbors);
            // One neighbour gift from the 2 berries is enough for the neighbour to take the letter
            // at night.
            Choose(window, 0);
            Visit(window, FrontierLocations.Mail[0]);
            Assert.Equal(FrontierLocations.MailNames[0] + "已经签收。", game.Message);
        }

        [Fact]
        public void EscortedSurveyorMustReachThePostAndHerbPlanNeedsAHerb()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Rescue);
            Choose(window, 0);
            foreach (Point clue in FrontierLocations.Rescue) Visit(window, clue);
            // Choice 1, the herb plan, needs 1 herb and is refused. Choice 0 picks the escort
            // instead.
            Assert.Equal("先找 1 份草药，或换一种救援方式。", Choose(window, 1));
            Choose(window, 0);
            Visit(window, FrontierSite.Rescue);
            Assert.Equal("带上测量员本人回救援哨。", Choose(window, 0));
            Play.Key(window, Keys.Escape);
            // After the panel is closed, four seconds of ticking bring the escorted surveyor to
            // the rescue post. E and choice 0 then close the rescue at stage 5 with 8.90 paid.
            Play.Tick(window, 4);
            Play.Key(window, Keys.E);
            Choose(window, 0);
            Assert.Equal((5, 890), (game.RescueStage, game.Cents));
        }

        [Fact]
        public void ReinforcedToolsNeedPartsAndWearAtHalfCost()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Toolsmith);
            Assert.Equal("改装需要 2 零件。", Choose(window, 3));
            Assert.Equal("工具耐久已满。", Choose(window, 0));
            game.Pack.TryAdd(Item.CopperOre, 1);
            game.Pack.TryAdd(Item.IronOre, 1);
            // Smelts one copper and one iron at the smelter through the model alone, giving the 2
            // parts the upgrade needs.
            Act(game, FrontierSite.Smelter, 0);
            Visit(window, FrontierSite.Toolsmith);
            Assert.Equal("工具已强化，磨损速度下降。", Choose(window, 3));
            game.WearTool(0, 5);
            Assert.Equal("完整维修需要 2 石料。", Choose(window, 0));
            // The upgrade spends both parts. Wear of 5 leaves 98 rather than 95, which shows the
            // reinforced tool wearing at a reduced rate.
            Assert.Equal((98, 0), (game.ToolHealth(0), game.Parts));
        }

        [Fact]
        public void PowerLinesAfterTheFirstCostPartsAndTheClinicNeedsPower()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            game.Health = 50;
            Visit(window, FrontierSite.Clinic);
            Assert.Equal("诊所仪器需要锦河电站供电。", Choose(window, 0));
            Visit(window, FrontierSite.Power);
            Assert.Equal("需要 3 零件和 3 木材。", Choose(window, 0));
            game.Pack.TryAdd(Item.CopperOre, 2);
            game.Pack.TryAdd(Item.IronOre, 2);
            // Two smelts give 4 parts. The generator takes 3 parts and 3 wood, leaving 1 part.
            Act(game, FrontierSite.Smelter, 0, 0);
            game.Pack.TryAdd(Item.Wood, 3);
            Visit(window, FrontierSite.Power);
            Choose(window, 0);
            Choose(window, 2);
            // Choice 2 makes the grid 2. Choice 3's further line needs 2 parts and is refused with
            // the 1 part left.
            Assert.Equal("新增支线需要 2 零件。", Choose(window, 3));
            Assert.Equal((2, 1), (game.PowerGrid, game.Parts));
        }

        [Fact]
        public void StorePriceCyclesAndDearGoodsSellOnlyEveryTwoHours()
        {
            GameWindow window = Play.Window();
            SurvivalGame game = window.Game;
            Visit(window, FrontierSite.Store);
            Pay(game, 960);
            Choose(window, 0);
            // Choice 1 moves the retail price to the next step of its cycle, 2.00.
            Assert.Equal("新零售价 · 2.00 元", Choose(window, 1));
            game.Pack.TryAdd(Item.Ration, 2);
            Choose(window, 0);
            Choose(window, 0);
            Play.Key(window, Keys.Escape);
            Play.Tick(window, 6);
            // After 6 seconds neither ration has sold at 2.00. After 11 seconds one has, and 200
            // cents are waiting to be paid out.
            Assert.Equal(2, game.StoreStock);
            Play.Tick(window, 5);
            Assert.Equal((1, 200), (game.StoreStock, game.StorePayable));
            Play.Key(window, Keys.E);
            // Three more price steps, and the fourth shows 1.20.
            for (int i = 0; i < 3; i++) Choose(window, 1);
            Assert.Equal("新零售价 · 1.20 元", Choose(window, 1));
        }

        [Fact]
        public void FrontierStateComesBackFromASaveMidFerryRide()
        {
            var game = new SurvivalGame();
            // 5000 cents and the listed goods cover every desk action in the sequence below.
            Pay(game, 5000);
            foreach (var (item, count) in new[] { (Item.Wood, 13), (Item.Stone, 4), (Item.Ration, 4), (Item.Berry, 1), (Item.Canvas, 2), (Item.Rope, 1) })
                Assert.True(game.Pack.TryAdd(item, count));
            Act(game, FrontierSite.Camp, 0, 0, 3);
            Act(game, FrontierSite.Farm, 0);
            Act(game, FrontierSite.Workshop, 0, 1);
            Act(game, FrontierSite.Post, 0);
            Act(game, FrontierSite.Neighbors, 1);
            Act(game, FrontierSite.Store, 0, 0, 1);
            Act(game, FrontierSite.Rescue, 0);
            foreach (Point clue in FrontierLocations.Rescue) { Play.Place(game, clue); game.Interact(); }
            // Picks rescue option 1 after all clues are found, so the save also holds a rescue
            // walker.
            game.ChooseFrontierRescue(1);
            // Wears tool 1 by 30, leaving 70, which the loaded game must keep.
            game.WearTool(1, 30);
            Act(game, FrontierSite.FerryWest, 0, 1);
            // Runs one second with input (−0.7, −0.7) while on the ferry, so the save is taken
            // mid-crossing.
            Play.Run(game, 1, new PointF(-0.7f, -0.7f));
            SurvivalGame loaded = Play.ReadBack(game);
            // The loaded copy must still be on the ferry, at the same spot, with the same rescue
            // walker, a sown crop and tool health 70.
            Assert.Equal((FrontierVehicle.Ferry, game.Player, game.RescueWalker, 1, 70), (loaded.DrivenVehicle, loaded.Player, loaded.RescueWalker, loaded.CropStage(0) == 0 ? 0 : 1, loaded.ToolHealth(1)));
            // Finishing the crossing after loading, then interacting, counts one ferry trip.
            Play.Run(loaded, 4, new PointF(-0.7f, -0.7f));
            loaded.Interact();
            Assert.Equal(1, loaded.FerryTrips);
        }
    }
}
