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
    public class TravelTests
    {
        /// <summary>
        /// Play.Window, but with the profiles in a folder of this test's own: the profile screen
        /// continues any save it finds, and other tests leave checkpoints in the shared one.
        /// </summary>
        static GameWindow Window()
        {
            var window = new GameWindow(false, new ProfileStore(Path.Combine(Play.Folder, Guid.NewGuid().ToString("N"))), null);
            Rectangle row = Play.Call<Rectangle>(typeof(GameWindow), "ProfileRow", Play.Frame(window), 0);
            Play.Click(window, Play.Call<Rectangle>(typeof(GameWindow), "ProfileAction", row, false).Location + new Size(4, 4));
            if (Shown(window) == Overlay.Tutorial) Play.Key(window, Keys.Escape);
            return window;
        }

        static SurvivalGame Game(GameWindow w) { return Play.Get<SurvivalGame>(w, "Game"); }
        static Overlay Shown(GameWindow w) { return Play.Get<Overlay>(w, "overlay"); }

        /// <summary>Clicks the middle of a panel rectangle that the window lays out from its frame.</summary>
        static void Press(GameWindow w, string layout, params object[] args)
        {
            var r = Play.Call<Rectangle>(w, layout, new object[] { Play.Frame(w) }.Concat(args).ToArray());
            Play.Click(w, r.Location + new Size(r.Width / 2, r.Height / 2));
        }

        /// <summary>Clicks the coach panel row whose label holds the text.</summary>
        static string Choose(GameWindow w, string text)
        {
            var rows = Play.Call<IEnumerable<Tuple<string, Action>>>(w, "CoachChoices").Select(r => r.Item1).ToList();
            int row = rows.FindIndex(r => r.Contains(text));
            Assert.True(row >= 0, text + " not in " + string.Join(" | ", rows));
            Press(w, "RouteRow", row);
            return rows[row];
        }

        /// <summary>Runs window ticks until the condition holds, at most the given seconds.</summary>
        static void Until(GameWindow w, Func<bool> done, float seconds)
        {
            for (int i = 0; !done(); i++) { Assert.True(i < seconds * 60, "timed out"); Play.Tick(w); }
        }

        /// <summary>Walks a lobby or metro walker to a point with the move keys, Y first.</summary>
        static void Walk(GameWindow w, Func<PointF> walker, PointF to, float speed)
        {
            PointF at = walker();
            if (Math.Abs(to.Y - at.Y) > .05f) Play.Hold(w, Math.Abs(to.Y - at.Y) / speed, to.Y > at.Y ? Keys.S : Keys.W);
            at = walker();
            if (Math.Abs(to.X - at.X) > .05f) Play.Hold(w, Math.Abs(to.X - at.X) / speed, to.X > at.X ? Keys.D : Keys.A);
        }

        [Fact]
        public void CoachRideChargesTheFareAndArrives()
        {
            var w = Window();
            var g = Game(w);
            var events = Play.Events(g);
            Play.Place(g, World.Middle(CoachRoutes.Stop(CoachStop.RedClay)));
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Coach, Shown(w));
            Play.Paint(w).Dispose();
            Assert.Contains("1.00 元", Choose(w, "普通客运  →  河东驿村"));
            Assert.Equal("余额不足，马车票需要 1.00 元。", Play.Get<string>(w, "packNotice"));
            Play.Set(g, "Cents", 150);
            Choose(w, "普通客运  →  河东驿村");
            Assert.Equal(Overlay.None, Shown(w));
            Assert.Equal(50, g.Cents);
            Assert.StartsWith("阿洛扬鞭出发 · 河东短驳", g.Message);
            Until(w, () => g.Journey == JourneyKind.None, 10);
            Assert.Contains(events, e => e.Type == GameEventType.RoadJournal && e.Text == "马车到站 · 河东驿村");
            Assert.Equal(CoachRoutes.Stop(CoachStop.EastBank), World.Cell(g.Player));
            Assert.Contains(events, e => e.Type == GameEventType.CheckpointSaved);
        }

        [Fact]
        public void TramRideBuysATicketPassesTheGateAndStops()
        {
            var w = Window();
            var g = Game(w);
            var events = Play.Events(g);
            Play.Place(g, World.Middle(SurvivalGame.EntranceCell(0) + new Size(0, 1)));
            Play.Hold(w, .4f, Keys.W, Keys.D);
            Assert.Equal(0, g.RailStation);
            Func<PointF> walker = () => g.StationWalker;
            Walk(w, walker, new PointF(6, 6.5f), 4.1f);
            Walk(w, walker, new PointF(6, 3), 4.1f);
            Assert.Equal("检票闸机 · 先到左侧售票柜台买票。", g.Message);
            Walk(w, walker, SurvivalGame.LobbyCounter, 4.1f);
            Play.Key(w, Keys.E);
            Assert.Equal(Overlay.Tram, Shown(w));
            Play.Paint(w).Dispose();
            Press(w, "TicketRow", 2);
            Assert.Equal("余额不足，车票需要 2.40 元。", Play.Get<string>(w, "packNotice"));
            Play.Set(g, "Cents", 240);
            Press(w, "TicketRow", 2);
            Assert.Equal(0, g.Cents);
            Walk(w, walker, new PointF(6, 6), 4.1f);
            Walk(w, walker, SurvivalGame.LobbyBoarding, 4.1f);
            Assert.True(g.OnPlatform);
            Play.Key(w, Keys.E);
            Play.Paint(w).Dispose();
            Press(w, "RouteRow", 0);
            Assert.True(g.OnTram);
            Until(w, () => g.TramWaiting, 30);
            Assert.Equal("白石站 · 停站，可以下车。", g.Message);
            Until(w, () => !g.OnTram, 30);
            Assert.Contains(events, e => e.Type == GameEventType.RoadJournal && e.Text == "电车到站 · 长坡站");
            Assert.Equal(2, g.RailStation);
        }
    }
}
