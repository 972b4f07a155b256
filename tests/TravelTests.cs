/*
 * The travel jobs (coach, tram, metro) driven through the window as the player drives them.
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
    /// Drives a real GameWindow with key presses, clicks at the window's own layout rectangles, and
    /// ticks, checking the model and the overlay after each step.
    /// </summary>
    public class TravelTests
    {
        /// <summary>
        /// Reads the window's private Game member by name; the line below reads the overlay the
        /// same way.
        /// </summary>
        static SurvivalGame Game(GameWindow w) { return Play.Get<SurvivalGame>(w, "Game"); }
        static Overlay Shown(GameWindow w) { return Play.Get<Overlay>(w, "overlay"); }

        /// <summary>Clicks the middle of a panel rectangle that the window lays out from its frame.</summary>
        static void Press(GameWindow w, string layout, params object[] args)
        {
            // Looks up a non-public layout method by name and calls it with the window frame
            // first, followed by any extra arguments such as a row index.
            var method = typeof(GameWindow).GetMethod(layout, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var r = (Rectangle)method.Invoke(w, new object[] { Play.Frame(w) }.Concat(args).ToArray());
            // Clicks the centre of the returned rectangle: one at (100,200) sized 80x30 is clicked
            // at (140,215), so the click lands wherever the window draws that control.
            Play.Click(w, r.Location + new Size(r.Width / 2, r.Height / 2));
        }

        /// <summary>Clicks the coach panel row whose label holds the text.</summary>
        static string Choose(GameWindow w, string text)
        {
            // Reads the labels of the coach rows and picks the first that contains the text. On
            // failure, it lists every label.
            var rows = Play.Call<IEnumerable<Tuple<string, Action>>>(w, "CoachChoices").Select(r => r.Item1).ToList();
            int row = rows.FindIndex(r => r.Contains(text));
            Assert.True(row >= 0, text + " not in " + string.Join(" | ", rows));
            Press(w, "RouteRow", row);
            // Returns the full label so a caller can check the fare shown in it.
            return rows[row];
        }

        /// <summary>True when the game wrote the line into the travel diary.</summary>
        static void Noted(System.Collections.Generic.List<GameEvent> events, string text)
        {
            // Asserts that at least one RoadJournal event carries exactly this text.
            Assert.Contains(events, e => e.Type == GameEventType.RoadJournal && e.Text == text);
        }

        /// <summary>Runs window ticks until the condition holds, at most the given seconds.</summary>
        static void Until(GameWindow w, Func<bool> done, float seconds)
        {
            // Works like a step loop, but on window ticks: 60 ticks per allowed second, with the
            // condition checked before each tick.
            for (int i = 0; !done(); i++) { Assert.True(i < seconds * 60, "timed out"); Play.Tick(w); }
        }

        /// <summary>
        /// Walks a lobby or metro walker to a point with the move keys, first along Y and then
        /// along X, each key held until the walker reaches or passes the point or is stopped.
        /// </summary>
        static void Walk(GameWindow w, Func<PointF> walker, PointF to)
        {
            // Moves along Y first, then X. An axis already within 0.05 of the target is skipped.
            foreach (bool vertical in new[] { true, false })
            {
                Func<float> gap = () => vertical ? to.Y - walker().Y : to.X - walker().X;
                float start = gap();
                if (Math.Abs(start) < .05f) continue;
                // Picks the key by the sign of the gap: S for a positive Y gap, W for a negative
                // one, D for a positive X gap and A for a negative one.
                var key = new KeyEventArgs(vertical ? (start > 0 ? Keys.S : Keys.W) : (start > 0 ? Keys.D : Keys.A));
                Play.Call<object>(w, "OnKeyDown", key);
                // Holds the key while the gap keeps its starting sign and still changes between
                // ticks. Crossing or reaching the point ends the loop, and so does being blocked.
                // The first pass compares with NaN, which never matches, so at least one tick
                // always runs.
                for (float before = float.NaN; gap() * start > 0 && gap() != before;) { before = gap(); Play.Tick(w); }
                Play.Call<object>(w, "OnKeyUp", key);
            }
        }

        /// <summary>
        /// Takes the coach to just short of its next halt (the next check, or the end), a stretch
        /// the coach would cover anyway, and lets it drive on until it stops there.
        /// </summary>
        static void Drive(GameWindow w, SurvivalGame g)
        {
            var route = g.CoachRoute;
            // Jumps the private CoachDistance to 1 unit short of the next inspection, or of the
            // route end once all checks are done.
            Play.Set(g, "CoachDistance", (g.InspectionIndex < route.Inspections.Length ? route.InspectionDistance(g.InspectionIndex) : route.Length) - 1);
            // Puts the player on the coach's new position, then ticks until the coach halts,
            // allowing up to 2 seconds.
            Play.Place(g, g.CoachPosition);
            Until(w, () => !g.CoachMoving, 2);
        }

        /// <summary>
        /// Gets off at a check, signs the slip at the flag (trying the upper answer first) and
        /// boards again.
        /// </summary>
        static void Inspect(GameWindow w, SurvivalGame g)
        {
            // The first E gets off, and the second E at the flag opens the slip.
            Play.Key(w, Keys.E);
            Play.Place(g, g.InspectionPosition);
            Play.Key(w, Keys.E);
            Press(w, "RouteRow", 2);
            // Row 2 holds the upper answer. If the slip is still shown, that answer was wrong, so
            // row 3 is pressed.
            if (Shown(w) == Overlay.Inspection) Press(w, "RouteRow", 3);
            Play.Place(g, g.CoachPosition);
            // E at the coach boards again.
            Play.Key(w, Keys.E);
        }

        /// <summary>Enters a house by its door and stands at its service point.</summary>
        static void Visit(GameWindow w, SurvivalGame g, int house)
        {
            Play.Place(g, VillageLife.Door(VillageMap.Houses[house]));
            Play.Key(w, Keys.E);
            // Sets the indoor position to the service point of the room's role.
            g.IndoorPosition = RoomPlan.For(g.Room.Role).Service;
        }

        /// <summary>Leaves the house by its entrance.</summary>
        static void Leave(GameWindow w, SurvivalGame g)
        {
            g.IndoorPosition = RoomPlan.Entrance;
            Play.Key(w, Keys.E);
            Assert.False(g.Indoors);
        }

        /// <summary>Walks from the lobby to the ticket counter and opens it.</summary>
        static void AtCounter(GameWindow w, SurvivalGame g)
        {
            // Goes through the lobby point (6, 6.5) before heading to the counter.
            Walk(w, () => g.StationWalker, new PointF(6, 6.5f));
            Walk(w, () => g.StationWalker, SurvivalGame.LobbyCounter);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Tram, Shown(w));
        }

        /// <summary>Goes down into the B1 hall of a metro stop.</summary>
        static void Metro(GameWindow w, SurvivalGame g, int stop)
        {
            // E on the middle of the stop cell goes down into the hall.
            Play.Place(g, World.Middle(SouthDistrict.Stops[stop]));
            Play.Key(w, Keys.E);
            Assert.Equal(stop, g.MetroStation);
        }

        /// <summary>Walks the metro walker through the points in turn.</summary>
        static void Step(GameWindow w, SurvivalGame g, params PointF[] points)
        {
            foreach (PointF point in points) Walk(w, () => g.MetroWalker, point);
        }

        [Fact]
        public void CoachRideChargesTheFareAndArrives()
        {
            // The player starts with no money, so the first choice only shows the 1.00 fare and a
            // notice that funds are short.
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.RedClay)));
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Coach, Shown(w));
            // Paints one frame and disposes the image.
            Play.Paint(w).Dispose();
            Assert.Contains("1.00 元", Choose(w, "普通客运  →  河东驿村"));
            Assert.Equal("余额不足，马车票需要 1.00 元。", Play.Get<string>(w, "packNotice"));
            // With 150 cents, the 100-cent fare leaves 50.
            Play.Set(g, "Cents", 150);
            Choose(w, "普通客运  →  河东驿村");
            Assert.Equal(Overlay.None, Shown(w));
            Assert.Equal(50, g.Cents);
            Assert.StartsWith("阿洛扬鞭出发 · 河东短驳", g.Message);
            Until(w, () => g.Journey == JourneyKind.None, 10);
            Noted(events, "马车到站 · 河东驿村");
            // On arrival the player stands in the EastBank stop cell, and a checkpoint-saved event
            // has been raised.
            Assert.Equal(CoachRoutes.Stop(CoachStop.EastBank), World.Cell(g.Player));
            Assert.Contains(events, e => e.Type == GameEventType.CheckpointSaved);
        }

        [Fact]
        public void TramRideBuysATicketPassesTheGateAndStops()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            // Starts one cell below the entrance of station 0 and holds W and D for 0.4 s to walk
            // in.
            Play.Place(g, World.Middle(SurvivalGame.EntranceCell(0) + new Size(0, 1)));
            Play.Hold(w, .4f, Keys.W, Keys.D);
            Assert.Equal(0, g.RailStation);
            Func<PointF> walker = () => g.StationWalker;
            Walk(w, walker, new PointF(6, 6.5f));
            // Walking to the gate without a ticket only produces the message telling the player to
            // buy one first.
            Walk(w, walker, new PointF(6, 3));
            Assert.Equal("检票闸机 · 先到左侧售票柜台买票。", g.Message);
            Walk(w, walker, SurvivalGame.LobbyCounter);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Tram, Shown(w));
            Play.Paint(w).Dispose();
            // Row 2 costs 2.40, which is 240 = 120 * 2 cents, a two-hop ticket, matching the
            // arrival at RailStation 2.
            Press(w, "TicketRow", 2);
            Assert.Equal("余额不足，车票需要 2.40 元。", Play.Get<string>(w, "packNotice"));
            Play.Set(g, "Cents", 240);
            Press(w, "TicketRow", 2);
            Assert.Equal(0, g.Cents);
            Walk(w, walker, new PointF(6, 6));
            Walk(w, walker, SurvivalGame.LobbyBoarding);
            Assert.True(g.OnPlatform);
            Play.Key(w, Keys.E);
            Play.Paint(w).Dispose();
            Press(w, "RouteRow", 0);
            Assert.True(g.OnTram);
            // The tram first waits at the intermediate station, then the ride ends at the ticketed
            // one.
            Until(w, () => g.TramWaiting, 30);
            Assert.Equal("白石站 · 停站，可以下车。", g.Message);
            Until(w, () => !g.OnTram, 30);
            Noted(events, "电车到站 · 长坡站");
            Assert.Equal(2, g.RailStation);
            // The ride back runs its track from the far end, and the tram still faces the way it goes.
            Play.Set(g, "Cents", 120);
            AtCounter(w, g);
            // Row 1 costs 120 cents, one hop back.
            Press(w, "TicketRow", 1);
            Walk(w, walker, new PointF(6, 6.5f));
            Walk(w, walker, SurvivalGame.LobbyBoarding);
            Play.Key(w, Keys.E);
            Press(w, "RouteRow", 0);
            PointF from = g.Player;
            Play.Tick(w);
            // After one tick, the displacement must point the same way as TramHeading: the dot
            // product must be positive.
            Assert.True(g.TramHeading.X * (g.Player.X - from.X) + g.TramHeading.Y * (g.Player.Y - from.Y) > 0);
        }

        [Fact]
        public void RoadsideInspectionWantsTheRightEntryBeforeTheCoachGoesOn()
        {
            var w = Play.Window();
            var g = Game(w);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.EastBank)));
            Play.Key(w, Keys.E);
            // Taking the commission unlocks the branch route chosen next.
            Choose(w, "接委托 · 老桥守望");
            Choose(w, "支线发车 · 沿河巡桥");
            Drive(w, g);
            Assert.Equal("到达查验点 · 下车查看：读出南岸第一道水位", g.Message);
            Play.Key(w, Keys.E);
            // E at the check only points the player toward the flag, so the player must be placed
            // on the flag.
            Assert.Equal("往车头方向走，找到路边的查验旗。", g.Message);
            Play.Place(g, g.InspectionPosition);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Inspection, Shown(w));
            Play.Paint(w).Dispose();
            int right = g.CorrectEntry;
            // The answers sit in rows 2 and 3. With CorrectEntry 0 or 1, 2 + right is the correct
            // row and 3 - right the other. For right = 1, row 2 is wrong and row 3 is correct.
            Press(w, "RouteRow", 3 - right);
            Assert.Equal("记录和现场不符，再查看一次查验单。", Play.Get<string>(w, "packNotice"));
            Press(w, "RouteRow", 2 + right);
            Assert.Equal(Overlay.None, Shown(w));
            Assert.Equal("完成路检 · 读出南岸第一道水位", g.Message);
            Play.Place(g, g.CoachPosition);
            Play.Key(w, Keys.E);
            // Once the check is signed, E at the coach sets it moving again.
            Assert.True(g.CoachMoving);
        }

        [Fact]
        public void CoachFreightIsLoadedRiddenAndSignedFor()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            g.Pack.TryAdd(Item.Fish, 2);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.EastBank)));
            Play.Key(w, Keys.E);
            // Choosing freight with two fish shows 6.25 in the label and loads both fish, taking
            // them out of the pack.
            Assert.Contains("6.25 元", Choose(w, "沿途货运 · 2 "));
            Assert.Equal("货物已装车，向阿洛确认发车。", g.Message);
            Assert.Equal(0, g.Pack.Quantity(Item.Fish));
            Choose(w, "已装车 · 发运货物");
            Until(w, () => g.Journey == JourneyKind.None, 12);
            Play.Key(w, Keys.E);
            Choose(w, "货运到站 · 签收领取酬金");
            Noted(events, "货物签收，酬金已入账。");
            // Signing for the freight on arrival pays 625 cents, starting from 0.
            Assert.Equal(625, g.Cents);
        }

        [Fact]
        public void OldBridgeWatchRunsSixChecksAndPaysThreeRopes()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.EastBank)));
            Play.Key(w, Keys.E);
            Choose(w, "接委托 · 老桥守望");
            Assert.StartsWith("接下支线 · 沿河东长线巡查六处桥段", g.Message);
            Choose(w, "支线发车 · 沿河巡桥");
            // Six Drive and Inspect rounds clear the six checks, and a seventh Drive runs to the
            // route end.
            for (int i = 0; i < 6; i++) { Drive(w, g); Inspect(w, g); }
            Drive(w, g);
            Assert.Equal(JourneyKind.None, g.Journey);
            Play.Key(w, Keys.E);
            Choose(w, "交付六处桥段记录");
            Noted(events, "老桥守望完成 · 六处巡检已交档。收到 3 捆绳索。");
            Assert.Equal(3, g.Pack.Quantity(Item.Rope));
        }

        [Fact]
        public void NightShiftDinnerFetchesFishRidesBackFreeAndCooks()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Visit(w, g, 25);
            Play.Key(w, Keys.E);
            // Presses E until the dialogue closes; more than nine extra presses fails the test.
            for (int i = 0; g.IsDialogueOpen; i++) { Assert.True(i < 9); Play.Key(w, Keys.E); }
            Assert.Equal("接下支线 · 去锦河站找阿洛，随鲜货车收鱼。", g.Message);
            Leave(w, g);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.Jinhe)));
            Play.Key(w, Keys.E);
            Choose(w, "支线发车 · 河港鲜货收运线");
            // The branch route has four checks, then a drive to its end.
            for (int i = 0; i < 4; i++) { Drive(w, g); Inspect(w, g); }
            Drive(w, g);
            Play.Key(w, Keys.E);
            Choose(w, "普通客运  →  锦河城   ·   锦河运货大道   ·   食堂已付返程票");
            Until(w, () => g.Journey == JourneyKind.None, 10);
            // The return row is prepaid, so the ride leaves the balance at 0.
            Assert.Equal(0, g.Cents);
            Visit(w, g, 25);
            Play.Key(w, Keys.E);
            // The second E hands over the fish and brings the reward of two canvas.
            Play.Key(w, Keys.E);
            Noted(events, "夜班工人收到了热鱼。食堂送你 2 卷工坊帆布。");
            Assert.Equal(2, g.Pack.Quantity(Item.Canvas));
        }

        [Fact]
        public void RailCargoIsConsignedRiddenAndSignedFor()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            g.Pack.TryAdd(Item.Wood, 3);
            Play.Place(g, World.Middle(SurvivalGame.EntranceCell(0) + new Size(0, 1)));
            Play.Hold(w, .4f, Keys.W, Keys.D);
            AtCounter(w, g);
            // Row 4 at the counter consigns the cargo and takes the three wood out of the pack.
            Press(w, "RouteRow", 4);
            Noted(events, "货物已托运。乘电车把货送到订单目的地。");
            Assert.Equal(0, g.Pack.Quantity(Item.Wood));
            Play.Set(g, "Cents", 120);
            // The one-hop ticket uses up the 120 cents, so the 460 at the end is the cargo fee
            // alone.
            Press(w, "TicketRow", 1);
            Walk(w, () => g.StationWalker, new PointF(6, 6.5f));
            Walk(w, () => g.StationWalker, SurvivalGame.LobbyBoarding);
            Play.Key(w, Keys.E);
            Press(w, "RouteRow", 0);
            Until(w, () => !g.OnTram, 30);
            AtCounter(w, g);
            Press(w, "RouteRow", 4);
            Noted(events, "铁路货物已签收 · 收入 4.60 元");
            Assert.Equal(460, g.Cents);
        }

        [Fact]
        public void MetroRideTakesAFreeTicketThroughTheGatesToAnotherStop()
        {
            var w = Play.Window();
            var g = Game(w);
            Metro(w, g, 1);
            Step(w, g, MetroLayout.Counter);
            Play.Key(w, Keys.E);
            Assert.Equal("已领取免费车票 · 从左边的进站闸机进入付费区。", g.Message);
            // Goes through (7.6, 7.9) before the entry gate.
            Step(w, g, new PointF(7.6f, 7.9f), MetroLayout.EntryGate);
            Play.Key(w, Keys.E);
            Assert.True(g.MetroPaidArea);
            Step(w, g, MetroLayout.HallStairs(1));
            Play.Key(w, Keys.E);
            Assert.True(g.InMetroPlatform);
            Step(w, g, MetroLayout.BoardPoint(1));
            // Waits until the doors are shut, so that E is tried on closed doors and gets the wait
            // message; the test then waits for them to open again.
            Until(w, () => !g.MetroDoorsOpen(1), 16);
            Play.Key(w, Keys.E);
            Assert.Equal("列车还未开门，请在黄线内候车。", g.Message);
            Until(w, () => g.MetroDoorsOpen(1), 16);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Metro, Shown(w));
            Play.Paint(w).Dispose();
            // Destination 3 is the stop the train runs to, and arrival sets MetroWaiting.
            Press(w, "MetroDestination", 3);
            Assert.Equal("地铁南线 · 开往 南河公园站", g.Message);
            Until(w, () => g.MetroWaiting, 13);
            Assert.Equal("地铁到站 · 南河公园站 · 请到车门下车。", g.Message);
            Play.Key(w, Keys.F4);
            // After F4, E at the door alights at stop 3, still on the platform level.
            Play.Key(w, Keys.E);
            Assert.Equal(3, g.MetroStation);
            Assert.True(g.InMetroPlatform);
        }

        [Fact]
        public void CasinoHandIsStakedAndSettledAndTheTeaTableMarksARumour()
        {
            var w = Play.Window();
            var g = Game(w);
            Metro(w, g, 2);
            // E at the passage enters the venue beside stop 2.
            Step(w, g, MetroCommerce.Passage);
            Play.Key(w, Keys.E);
            Step(w, g, MetroCommerce.CardTable);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.CasinoCards, g.Activity);
            Play.Set(g, "Cents", 100);
            Press(w, "ActivityChoice", 0);
            // If staking alone does not finish the hand, the nav button finishes it.
            if (!g.CasinoCards.Finished) Press(w, "ActivityNav", 1);
            int result = g.CasinoCards.Result;
            // Result is -1, 0 or 1 on a 50-cent stake from 100: a loss leaves 50, a draw 100 and a
            // win 150. The same result + 1 picks the expected message.
            Assert.Equal(50 + (result + 1) * 50, g.Cents);
            Assert.Equal(new[] { "负局 · 输掉 0.50 元", "平局 · 退还下注", "胜局 · 净赢 0.50 元" }[result + 1], g.Message);
            // A fresh window and game start the music-hall half.
            w = Play.Window();
            g = Game(w);
            Metro(w, g, 4);
            Step(w, g, MetroCommerce.Passage);
            Play.Key(w, Keys.E);
            Assert.Equal(MetroVenue.MusicHall, g.MetroVenueRoom);
            Step(w, g, MetroCommerce.Guests);
            Play.Key(w, Keys.E);
            Play.Paint(w).Dispose();
            Press(w, "ActivityChoice", 0);
            Assert.Equal("已标记 · 南坊市场站 · 旧线检修门", g.Message);
            // Marking the rumour also sets the route target to stop 2.
            Assert.Equal(SouthDistrict.Stops[2], g.RouteTarget);
        }

        [Fact]
        public void LostMedicineBagIsTracedDeskByDeskAndPays()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            // Visits the desks of stops 1, 1, 5 and 3 in that order, going down only when the
            // player is not already at that stop.
            foreach (int stop in new[] { 1, 1, 5, 3 })
            {
                if (g.MetroStation != stop) Metro(w, g, stop);
                Step(w, g, MetroCitySites.Info);
                Play.Key(w, Keys.E);
                Assert.Equal(ActivityKind.MetroInfo, g.Activity);
                Press(w, "ActivityChoice", 2);
                Play.Key(w, Keys.Escape);
                // Leaves by the entrance after each desk, except at stop 1 while the bag stage is
                // not yet 2, so the second stop-1 visit reuses the same hall.
                if (stop != 1 || g.MetroBagStage == 2) { Step(w, g, MetroLayout.Entrance); Play.Key(w, Keys.E); }
            }
            Noted(events, "雨夜失物委托已完成，收到 5.50 元。");
            Assert.Equal(550, g.Cents);
        }

        [Fact]
        public void StormPumpRepairIsTakenAtTheLabourMarketAndPaysInTheOldLine()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Play.Place(g, SouthDistrict.WorkOffice);
            // Waits up to 70 seconds of ticks for the storm closure before the repair job can be
            // taken.
            Until(w, () => g.MetroStormClosed, 70);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.Work, g.Activity);
            Press(w, "ActivityChoice", 3);
            Noted(events, "接下南渠桥站抽水抢修。入口在 B1 站厅右侧。");
            Play.Key(w, Keys.Escape);
            Metro(w, g, 4);
            Step(w, g, MetroCitySites.OldDoor);
            Play.Key(w, Keys.E);
            Assert.Equal(MetroVenue.OldLine, g.MetroVenueRoom);
            Step(w, g, MetroCitySites.Pump);
            Play.Key(w, Keys.E);
            // Without a lantern, the pump refuses to work.
            Assert.Equal("泵房太暗，请先装备随身提灯。", g.Message);
            g.Pack.TryAdd(Item.Lantern, 1);
            // Equips the lantern by using the first of 16 pack slots that holds it.
            g.UseBackpackSlot(Enumerable.Range(0, 16).First(i => g.Pack[i].Item == Item.Lantern));
            // Before the second E, the pack also holds two wood and a rope.
            g.Pack.TryAdd(Item.Wood, 2);
            g.Pack.TryAdd(Item.Rope, 1);
            Play.Key(w, Keys.E);
            Noted(events, "排水已恢复，南渠桥站重新开放。抢修工资 7.20 元已结清。");
            Assert.Equal(720, g.Cents);
            // The repair pays 720 cents and reopens stop 4.
            Assert.True(g.MetroStopOpen(4));
        }

        [Fact]
        public void NightRegularsDiceDisputeNeedsTheRightEvidence()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Metro(w, g, 2);
            Step(w, g, MetroCommerce.Passage);
            Play.Key(w, Keys.E);
            Step(w, g, MetroCitySites.CasinoHost);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.MetroRegulars, g.Activity);
            Play.Paint(w).Dispose();
            Press(w, "ActivityChoice", 1);
            Noted(events, "接下委托 · 骰桌风波。");
            Play.Key(w, Keys.Escape);
            // Passes (9, 5.95) on the way to the dice table, and passes it again on the way back
            // to the host.
            Step(w, g, new PointF(9, 5.95f), MetroCommerce.DiceTable);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.CasinoDice, g.Activity);
            Play.Key(w, Keys.Escape);
            Step(w, g, new PointF(9, 5.95f), MetroCitySites.CasinoHost);
            Play.Key(w, Keys.E);
            // Choice 4 is the wrong evidence and only brings a hint; choice 3 settles the job and
            // pays 520.
            Press(w, "ActivityChoice", 4);
            Assert.Equal("连开同一点也可能是巧合。再想想你在骰盅旁看到的实物。", g.Message);
            Press(w, "ActivityChoice", 3);
            Noted(events, "骰桌风波已完成 · 收到 5.20 元。");
            Assert.Equal(520, g.Cents);
        }

        [Fact]
        public void EverySongOfTheMusicHallCanBeFollowedToTheEnd()
        {
            var w = Play.Window();
            var g = Game(w);
            var events = Play.Events(g);
            Metro(w, g, 4);
            Step(w, g, MetroCommerce.Passage);
            Play.Key(w, Keys.E);
            Step(w, g, MetroCommerce.Stage);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.MetroMusic, g.Activity);
            for (int song = 0; song < MetroCommerce.Songs.Length; song++)
            {
                var tune = MetroCommerce.Songs[song];
                // The DiceStakeButton layout is reused here to pick the song by its index.
                Press(w, "DiceStakeButton", song);
                Until(w, () => !Play.Get<bool>(w, "songDemo"), 10);
                Play.Paint(w).Dispose();
                // With three note buttons, (first + 1) % 3 is never the first note: a first note
                // of 2 presses button 0.
                Press(w, "SongNoteButton", (tune.Notes[0] + 1) % 3);
                Assert.StartsWith("这拍没对上", Play.Get<string>(w, "songFeedback"));
                foreach (int note in tune.Notes) Press(w, "SongNoteButton", note);
                Assert.Equal("合奏完成 · " + tune.Title, Play.Get<string>(w, "songFeedback"));
                Noted(events, "在青音楼与乐师合奏了" + tune.Name + "。");
            }
            // CompletedMetroSongs is a bit mask with one bit per song, so three songs give 7.
            Assert.Equal((1 << MetroCommerce.Songs.Length) - 1, g.CompletedMetroSongs);
        }

        [Fact]
        public void EachDiceColumnBetsItsOwnStakeAtEvenMoney()
        {
            var w = Play.Window();
            var g = Game(w);
            Metro(w, g, 2);
            Step(w, g, MetroCommerce.Passage);
            Play.Key(w, Keys.E);
            Step(w, g, new PointF(9, 5.95f), MetroCommerce.DiceTable);
            Play.Key(w, Keys.E);
            Assert.Equal(ActivityKind.CasinoDice, g.Activity);
            // With 1000 cents, each stake can be covered.
            Play.Set(g, "Cents", 1000);
            for (int i = 0; i < MetroCommerce.Stakes.Length; i++)
            {
                int stake = MetroCommerce.Stakes[i], before = g.Cents;
                Press(w, "DiceStakeButton", i);
                // After picking the stake column, half a second of ticks passes before choice 4
                // rolls.
                Play.Tick(w, .5f);
                Press(w, "ActivityChoice", 4);
                var dice = Play.Get<ValueTuple<int, int>>(w, "dice");
                // An odd sum wins the stake and an even sum loses it. Dice of 3 and 4 make 7, so
                // the balance rises by the stake.
                bool odd = (dice.Item1 + dice.Item2) % 2 == 1;
                Assert.Equal(before + (odd ? stake : -stake), g.Cents);
                Assert.Equal((odd ? "押中 · 净赢 " : "押错 · 输掉 ") + SurvivalGame.MoneyText(stake), g.Message);
            }
        }

        [Fact]
        public void ATramTicketIsOneAtATimeAndRefundsInFull()
        {
            var w = Play.Window();
            var g = Game(w);
            Play.Place(g, World.Middle(SurvivalGame.EntranceCell(0) + new Size(0, 1)));
            Play.Hold(w, .4f, Keys.W, Keys.D);
            Play.Set(g, "Cents", 1000);
            AtCounter(w, g);
            Press(w, "TicketRow", 5);
            // Row 5 charges the fare from station 0 to station 5.
            Assert.Equal(1000 - SurvivalGame.TramFare(0, 5), g.Cents);
            Play.Key(w, Keys.E);
            Press(w, "TicketRow", 1);
            // With a ticket still unused, buying another is refused with a notice.
            Assert.Equal("已有未使用的车票。请使用原票，或先退票。", Play.Get<string>(w, "packNotice"));
            // Row 5 refunds the unused ticket, restoring all 1000 cents.
            Press(w, "RouteRow", 5);
            Assert.Equal("未使用的车票已退票。", g.Message);
            Assert.Equal(1000, g.Cents);
            Walk(w, () => g.StationWalker, new PointF(6, 6.5f));
            Walk(w, () => g.StationWalker, new PointF(6, 3));
            // Without a ticket, walking to the gate at (6, 3) does not reach the platform.
            Assert.False(g.OnPlatform);
        }
    }
}
