/*
 * Drives the game through its window as a player would: Play sends keys, mouse clicks and frame
 * ticks, hit boxes come from the window's own layout methods called by name, and panel state is
 * read from the window's fields by name. The tests cover map routing and pins, the task panel and
 * journal paging, photos and the album, route planning over fords and bridges, the route targets
 * of tracked jobs, and the refusals when a photo cannot be stored. Each test builds its own window
 * or SurvivalGame. Within a test, every step builds on the state the one before left.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelreVio.Standalone
{
    public class RecordsTests
    {
        /// <summary>
        /// Click point at the rectangle's centre, halved with integer division: (10, 20, 5, 7)
        /// gives (12, 23).
        /// </summary>
        static Point Mid(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }
        /// <summary>
        /// Calls the named layout method on this window instance; layout methods that need no
        /// instance go through the overload below, which calls them on the GameWindow type.
        /// </summary>
        static Rectangle Box(GameWindow window, string name, params object[] args) { return Play.Call<Rectangle>(window, name, args); }
        static Rectangle Box(string name, params object[] args) { return Play.Call<Rectangle>(typeof(GameWindow), name, args); }
        /// <summary>
        /// The overlay currently shown, read from the window's field of that name.
        /// </summary>
        static Overlay Panel(GameWindow window) { return Play.Get<Overlay>(window, "overlay"); }

        [Fact]
        public void MapPinsRouteAndTradeDirectory()
        {
            var window = Play.Window(); var game = window.Game;
            Play.Key(window, Keys.M);
            Assert.Equal(Overlay.Map, Panel(window));
            Rectangle frame = Play.Frame(window), field = Box(window, "MapField", frame);
            // A right click on the map field toggles the route target: the first click sets one,
            // and a second click on the same point clears it.
            Play.Click(window, Mid(field), MouseButtons.Right);
            Assert.NotNull(game.RouteTarget);
            Play.Click(window, Mid(field), MouseButtons.Right);
            Assert.Null(game.RouteTarget);
            // Home re-centres the atlas, so its origin sits 38 to the left of and 28 above the
            // player.
            Play.Key(window, Keys.Home);
            Assert.Equal(new PointF(game.Player.X - 38, game.Player.Y - 28), game.AtlasOrigin);
            // Choosing pin button 1 makes the next right click drop a pin rather than set a route;
            // button 1 is the resource kind, and exactly one pin results.
            Play.Click(window, Mid(Box("PinButton", field, 1)));
            Play.Click(window, Mid(field), MouseButtons.Right);
            Assert.Equal("已标记地图。", game.Message);
            Assert.Equal(PinKind.Resource, game.Pins.Values.Single());
            Play.Click(window, Mid(Box("TradeDirectoryButton", field)));
            Assert.Equal(Overlay.TradeDirectory, Panel(window));
            // Row 0 of the trade directory returns to the map and also sets the route to the work
            // office.
            Play.Click(window, Mid(Box("TradeDirectoryRow", frame, 0)));
            Assert.Equal(Overlay.Map, Panel(window));
            Assert.Equal(SouthDistrict.WorkOffice, game.RouteTarget);
            // Planning runs across frames, so ticks go on until the walking status appears, up to
            // 600 frames; the assertion after the loop fails if planning never finished.
            for (int i = 0; i < 600 && !game.TrailStatus.StartsWith("步行路线"); i++) Play.Tick(window);
            Assert.StartsWith("步行路线 · 余 ", game.TrailStatus);
        }

        [Fact]
        public void TaskPanelTracksAJobAndOpensTheDiary()
        {
            var window = Play.Window(); var game = window.Game;
            // Standing at each village after the first, with one tick at each, lets the game log
            // the arrivals; the last arrival is the one the journal check expects.
            foreach (VillageSite village in VillageMap.Villages.Skip(1)) { Play.Place(game, village.Center); Play.Tick(window); }
            Play.Key(window, Keys.J);
            Assert.Equal(Overlay.Tasks, Panel(window));
            Rectangle frame = Play.Frame(window);
            // Row 0 of the task panel is the chapter job; choosing it tracks the job, routes to
            // its next site and focuses that site on the map.
            Play.Click(window, Mid(Box(window, "TaskRow", frame, 0)));
            Assert.Equal(Overlay.Map, Panel(window));
            Assert.Equal(TrackedJob.Chapter, game.Tracked);
            Assert.Equal(game.ChapterRouteTarget, game.RouteTarget);
            Assert.Equal(game.ChapterRouteTarget, Play.Get<Point?>(window, "focusedTask"));
            // J reopens the task panel, whose diary link leads to the journal.
            Play.Key(window, Keys.J);
            Play.Click(window, Mid(Box(window, "DiaryLink", frame)));
            Assert.Equal(Overlay.Journal, Panel(window));
            Assert.Equal("到达沈平城。", game.Journal.Last().Text);
            // Two Next presses stop at page 1 with this journal, and one Prior returns to page 0.
            Play.Key(window, Keys.Next); Play.Key(window, Keys.Next);
            Assert.Equal(1, Play.Get<int>(window, "journalPage"));
            Play.Key(window, Keys.Prior);
            Assert.Equal(0, Play.Get<int>(window, "journalPage"));
        }

        [Fact]
        public void PhotoLogsTheHabitatAndTheDeskPaysForIt()
        {
            var window = Play.Window(); var game = window.Game;
            // The first F2 at a habitat records the species in the field guide and the second
            // stores a photo; both presses add to Photos, since index 1 is read below.
            Play.Place(game, FrontierLocations.Habitats[0]);
            Play.Key(window, Keys.F2);
            Assert.Equal("图鉴已记录 · 河滩斑鸠。", game.Message);
            Play.Key(window, Keys.F2);
            Assert.Equal("已把照片收入远征相册。", game.Message);
            // Photos are written as JPEG files named by the photo Guid in its 32-digit "N" form,
            // inside the standalone-photos folder of the save folder.
            Assert.True(File.Exists(Path.Combine(Play.SaveFolder, "standalone-photos", game.Photos[1].Id.ToString("N") + ".jpg")));
            Play.Key(window, Keys.F6);
            Assert.Equal(Overlay.Activities, Panel(window));
            Assert.Equal(ActivityKind.Album, game.Activity);
            // The first album nav button moves the album back to photo 0.
            Play.Click(window, Mid(Box(window, "ActivityNav", Play.Frame(window), 0)));
            Assert.Equal(0, Play.Get<int>(window, "photoIndex"));
            // F6 again closes the activity panel before the player moves to the nature site.
            Play.Key(window, Keys.F6);
            Play.Place(game, FrontierLocations.Get(FrontierSite.Nature).Item2);
            int cents = game.Cents;
            // E at the nature site opens its activity panel; choice 4 pays for the logged habitat,
            // 230 cents.
            Play.Key(window, Keys.E);
            Play.Click(window, Mid(Box(window, "ActivityChoice", Play.Frame(window), 4)));
            Assert.Equal(cents + 230, game.Cents);
        }

        /// <summary>
        /// Plans the current route to completion and returns the charted terrain of each trail
        /// cell, or null when there is no trail. Planning is spread over UpdateRoute calls while
        /// the status reads as planning, so the call is repeated up to 2000 times.
        /// </summary>
        static Terrain[] Planned(SurvivalGame game)
        {
            game.UpdateRoute();
            for (int i = 0; i < 2000 && game.TrailStatus == "正在规划前往目的地"; i++) game.UpdateRoute();
            return game.Trail?.Select(cell => { Terrain terrain; game.Map.ChartTerrain(cell, out terrain); return terrain; }).ToArray();
        }

        [Fact]
        public void RouteWadesOpenFordsAndTakesTheBridgeOrSwimsWhenTheyClose()
        {
            var game = new SurvivalGame();
            // Start and goal lie on either side of a river on row 21, with ford and bridge
            // crossings between them.
            Play.Place(game, new Point(23, 21));
            game.MarkManualRoute(new Point(31, 21));
            Terrain[] route = Planned(game);
            Assert.Contains(Terrain.Ford, route);
            Assert.DoesNotContain(Terrain.Bridge, route);
            // With fords closed, the planner crosses by the bridge and does not swim the water
            // cells either.
            game.Map.FordsClosed = true;
            route = Planned(game);
            Assert.Contains(Terrain.Bridge, route);
            Assert.DoesNotContain(Terrain.Water, route);
            // Flipping the route preference sends the route back over the ford cells, even while
            // fords are closed, and off the bridge.
            game.FlipRoutePreference();
            route = Planned(game);
            Assert.Contains(Terrain.Ford, route);
            Assert.DoesNotContain(Terrain.Bridge, route);
            // The gallery cannot be reached from here, so planning ends with the no-passage status
            // rather than a trail.
            game.MarkManualRoute(ExpansionSites.Gallery);
            Planned(game);
            Assert.Equal("两地之间暂时无法通行", game.TrailStatus);
        }

        /// <summary>
        /// Stands the player at the centre of the cell, runs the action, replans and returns where
        /// the route now points.
        /// </summary>
        static Point? After(SurvivalGame game, Point at, Action act) { return After(game, World.Middle(at), act); }
        static Point? After(SurvivalGame game, PointF at, Action act)
        {
            Play.Place(game, at); act(); game.UpdateRoute();
            return game.RouteTarget;
        }

        [Fact]
        public void TrackedJobsRouteToTheirNextStep()
        {
            var game = new SurvivalGame();
            // The jobs below run in order on one game, and each step starts from the state the
            // previous one left, so no line can be moved or dropped on its own.
            Assert.Equal(RiverDistrict.FallenLog, After(game, new PointF(16.5f, 17.6f), () => { game.Interact(); game.ActOnJob(); }));
            Assert.Equal(RiverDistrict.Boards[0], After(game, RiverDistrict.FallenLog, game.Interact));
            Assert.Equal(RiverDistrict.EscortStart, After(game, RiverDistrict.Boards[2], () => { game.Interact(); game.ActOnJob(); }));
            Assert.Equal(RiverDistrict.EscortEnd, After(game, RiverDistrict.EscortStart, game.Interact));
            Assert.Equal(ExpansionSites.Tracks[0], After(game, ExpansionSites.Sighting, game.Interact));
            Assert.Equal(ExpansionSites.Tracks[1], After(game, ExpansionSites.Tracks[0], game.InspectTracks));
            Assert.Equal(RiverDistrict.GuideTrail[0], After(game, RiverDistrict.Boards[1], () => { game.Interact(); game.TakeRescue(); }));
            Assert.Equal(RiverDistrict.GuideTrail[1], After(game, RiverDistrict.GuideTrail[0], game.InspectTracks));
            Assert.Equal(RiverDistrict.LostGuide, After(game, RiverDistrict.GuideTrail[1], game.InspectTracks));
            // After the lost guide is found, the route points to the rest rally point.
            Assert.Equal(SurvivalGame.RestRally, After(game, RiverDistrict.LostGuide, game.Interact));
        }

        [Fact]
        public void PhotoIsRefusedWhenTheAlbumIsFullOrCannotBeWritten()
        {
            var window = Play.Window(); var game = window.Game;
            string folder = Path.Combine(Play.SaveFolder, "standalone-photos");
            // The photo folder is moved aside and a plain file takes its path, so no photo can be
            // written there; the finally block puts the folder back even if an assertion fails.
            Directory.CreateDirectory(folder);
            Directory.Move(folder, folder + "-kept");
            File.WriteAllText(folder, "");
            try
            {
                Play.Key(window, Keys.F2);
                Assert.Equal("照片写入失败。", game.Message);
                Assert.Empty(game.Photos);
            }
            finally { File.Delete(folder); Directory.Move(folder + "-kept", folder); }
            // Seventy additions end at AlbumLimit, so AddPhoto stops at the limit and the album is
            // then full.
            for (int i = 0; i < 70; i++) game.AddPhoto(Guid.NewGuid());
            Assert.Equal(SurvivalGame.AlbumLimit, game.Photos.Count);
            int files = Directory.GetFiles(folder).Length;
            // With the album full, F2 is refused before any file is written, so the folder's file
            // count is unchanged.
            Play.Key(window, Keys.F2);
            Assert.Equal("相册已满。", game.Message);
            Assert.Equal(files, Directory.GetFiles(folder).Length);
        }
    }
}
