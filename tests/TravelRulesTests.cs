/*
 * The rules the travel jobs rest on: the coach lines and their detours, the rail line, the metro
 * floor plan, its shops and its hours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Checks travel data and rules straight on the game model, with no window, reaching private
    /// members by name through the Play helpers.
    /// </summary>
    public class TravelRulesTests
    {
        /// <summary>
        /// Passes when the squared distance is under 1e-4, meaning the points lie within 0.01 units
        /// of each other. The failure text shows both points.
        /// </summary>
        static void Near(PointF expected, PointF actual)
        {
            Assert.True(SurvivalGame.DistanceSquared(expected, actual) < 1e-4f, expected + " != " + actual);
        }

        /// <summary>Runs the model in 60 Hz steps until the condition holds, at most the given seconds.</summary>
        static void RunUntil(SurvivalGame game, Func<bool> done, float seconds)
        {
            // The condition is checked before each step, so one that already holds runs no step.
            // The bound allows seconds * 60 steps: for 16 seconds, 960 steps, and the next check
            // fails with "timed out".
            for (int i = 0; !done(); i++) { Assert.True(i < seconds * 60, "timed out"); Play.Run(game, 1 / 60f); }
        }

        /// <summary>
        /// Yields every outbound route of each stop index below MaxStops, then the chapter routes,
        /// then the survey, dinner and village-crossing routes.
        /// </summary>
        static IEnumerable<CoachRoute> Routes()
        {
            // Casting the loop index to CoachStop takes the stops to be numbered from 0 up to
            // MaxStops - 1.
            for (int stop = 0; stop < CoachRoutes.MaxStops; stop++)
                foreach (CoachRoute route in CoachRoutes.Outbound((CoachStop)stop)) yield return route;
            foreach (CoachRoute route in CoachRoutes.Chapter) yield return route;
            yield return CoachRoutes.Survey;
            yield return CoachRoutes.Dinner;
            yield return CoachRoutes.VillageCrossing;
        }

        /// <summary>
        /// Sampling past either end, at -3 or Length + 3, must clamp to the middle of the start or
        /// end platform cell.
        /// </summary>
        [Fact]
        public void EveryCoachRouteRunsFromPlatformToPlatformOnStraightLegs()
        {
            foreach (CoachRoute route in Routes())
            {
                PointF heading;
                Near(World.Middle(CoachRoutes.Stop(route.From)), route.Sample(-3, out heading));
                Near(World.Middle(CoachRoutes.Stop(route.To)), route.Sample(route.Length + 3, out heading));
                float length = 0;
                for (int i = 1; i < route.Turns.Length; i++)
                {
                    // The difference between two turns must move along exactly one axis: the XOR
                    // fails a leg that is both zero and diagonal. Because one side is zero, |Width
                    // + Height| is the leg length. For example, (2,5) to (2,9) gives width 0 and
                    // height 4, which adds 4.
                    Size leg = new Size(route.Turns[i].X - route.Turns[i - 1].X, route.Turns[i].Y - route.Turns[i - 1].Y);
                    Assert.True((leg.Width == 0) != (leg.Height == 0), route.Name + " leg " + i);
                    length += Math.Abs(leg.Width + leg.Height);
                }
                // The summed leg lengths must match the route's stored Length to two decimal
                // places.
                Assert.Equal(length, route.Length, 2);
                // The reversed route must retrace the same ground: a point sampled at d on the
                // route equals the point at Length - d on the reverse, checked every 2.5 units.
                CoachRoute back = route.Reverse();
                for (float d = 0; d < route.Length; d += 2.5f)
                    Near(route.Sample(d, out heading), back.Sample(route.Length - d, out heading));
                // Inspection distances must rise strictly, at least 0.1 apart and at least 0.1
                // from both ends, so the coach never stops at a check on a platform or twice in
                // one place.
                for (int i = 0; i < route.Inspections.Length; i++)
                    Assert.InRange(route.InspectionDistance(i), i == 0 ? 0.1f : route.InspectionDistance(i - 1) + .1f, route.Length - .1f);
            }
        }

        /// <summary>
        /// The wall goes at (28,15), the cell just above where the player is placed.
        /// </summary>
        [Fact]
        public void ACoachRouteStaysAsItIsWhenClearAndGoesAroundACampWall()
        {
            var game = new SurvivalGame();
            CoachRoute route = CoachRoutes.Connection(CoachStop.RedClay, CoachStop.EastBank);
            Play.Place(game, new Point(28, 16));
            // With clear ground, PrepareCoachRoute hands back the very same route instance;
            // Assert.Same checks reference identity.
            Assert.Same(route, game.Map.PrepareCoachRoute(route));
            Point wall = new Point(28, 15);
            game.Map.Build(wall, Construction.Wall);
            // Once the wall is built, a new route comes back. It keeps the same stops and the same
            // first and last turn, avoids the wall cell, and still ends on the EastBank platform
            // middle.
            CoachRoute detour = game.Map.PrepareCoachRoute(route);
            Assert.True(detour.IsDetour);
            Assert.Equal(route.From, detour.From);
            Assert.Equal(route.To, detour.To);
            Assert.Equal(route.Turns[0], detour.Turns[0]);
            Assert.Equal(route.Turns.Last(), detour.Turns.Last());
            Assert.False(detour.Contains(wall));
            PointF heading;
            Near(World.Middle(CoachRoutes.Stop(CoachStop.EastBank)), detour.Sample(detour.Length, out heading));
        }

        /// <summary>
        /// A trench dug into the platform cell itself leaves no detour, so PrepareCoachRoute
        /// returns null.
        /// </summary>
        [Fact]
        public void ACoachCannotLeaveWhenNoWayAroundABlockedPlatformExists()
        {
            var game = new SurvivalGame();
            Point platform = game.Map.CoachPlatform(CoachStop.EastBank);
            Play.Place(game, platform);
            game.Map.EditEarth(platform, EarthTile.Trench);
            Play.Set(game, "Cents", 100);
            game.Interact();
            Assert.Null(game.Map.PrepareCoachRoute(CoachRoutes.Connection(CoachStop.EastBank, CoachStop.Jinhe)));
            // A refused boarding sets the message but leaves the 100 cents and the journey
            // untouched, so no fare is taken when the coach cannot leave.
            Assert.False(game.BoardPassenger(CoachRoutes.Connection(CoachStop.EastBank, CoachStop.Jinhe)));
            Assert.Equal("阿洛查过封路的营地，暂时找不到容马车通过的绕道。", game.Message);
            Assert.Equal(100, game.Cents);
            Assert.Equal(JourneyKind.None, game.Journey);
        }

        [Fact]
        public void TheTramReachesEveryStationStopByStopAtItsFare()
        {
            // For every ordered pair of distinct stations, the test follows NextStop one hop at a
            // time until it reaches the target.
            int count = RailDistrict.Stations.Length;
            for (int from = 0; from < count; from++)
                for (int to = 0; to < count; to++)
                {
                    if (from == to) continue;
                    int at = from, legs = 0;
                    while (at != to)
                    {
                        int next = RailNetwork.NextStop(at, to);
                        Assert.NotEqual(at, next);
                        bool reversed;
                        // The reversed flag means the stored track runs from next to at, so the
                        // start and end samples swap to Length and 0.
                        RailPath path = RailNetwork.Path(at, next, out reversed);
                        PointF heading;
                        Near(World.Middle(RailDistrict.Stations[at]), path.Sample(reversed ? path.Length : 0, out heading));
                        Near(World.Middle(RailDistrict.Stations[next]), path.Sample(reversed ? 0 : path.Length, out heading));
                        at = next;
                        // A ride that visits no station twice has at most count - 1 legs, so
                        // reaching count legs catches a loop in NextStop.
                        Assert.True(++legs < count);
                    }
                    Assert.Equal(legs, RailNetwork.StopCount(from, to));
                    // The fare is 120 cents per hop, so a three-stop ride costs 360.
                    Assert.Equal(120 * legs, SurvivalGame.TramFare(from, to));
                }
        }

        [Fact]
        public void RailPathsSampleAndFindBackTheSameDistance()
        {
            // Checks the stored tracks plus the path for every ordered station pair.
            var paths = RailNetwork.Tracks.ToList();
            bool reversed;
            for (int a = 0; a < RailDistrict.Stations.Length; a++)
                for (int b = 0; b < RailDistrict.Stations.Length; b++)
                    if (a != b) paths.Add(RailNetwork.Path(a, b, out reversed));
            foreach (RailPath path in paths)
            {
                PointF heading;
                // Sampling past either end clamps to the first or last point.
                Near(path.Points[0], path.Sample(-1, out heading));
                Near(path.Points.Last(), path.Sample(path.Length + 1, out heading));
                for (float d = 0; d <= path.Length; d += 1.3f)
                {
                    PointF at = path.Sample(d, out heading);
                    // The heading must be a unit vector to three decimals, and NearestDistance
                    // must turn each sampled point back into its distance to two decimals.
                    Assert.Equal(1, Math.Sqrt(heading.X * heading.X + heading.Y * heading.Y), 3);
                    Assert.Equal(d, path.NearestDistance(at), 2);
                }
            }
        }

        /// <summary>
        /// Each metro area with the points the walker is put on and the points acted on there, in
        /// the order the key tries them.
        /// </summary>
        static readonly (MetroVenue Room, bool Platform, bool Paid, PointF[] Placed, PointF[] Targets)[] Areas = {
            (MetroVenue.None, false, false, new[] { MetroLayout.Entrance, MetroCitySites.OldDoor, MetroCommerce.Passage, new PointF(MetroLayout.ExitGate.X, 6.03f) },
                new[] { MetroCitySites.Info, MetroCitySites.OldDoor, MetroCommerce.Kiosk, MetroCommerce.Passage, MetroLayout.Entrance, MetroLayout.Counter, MetroLayout.EntryGate }),
            (MetroVenue.None, false, true, new[] { MetroLayout.HallStairs(-1), MetroLayout.HallStairs(1), new PointF(MetroLayout.EntryGate.X, 4.67f) },
                new[] { MetroLayout.ExitGate, MetroLayout.HallStairs(-1), MetroLayout.HallStairs(1) }),
            (MetroVenue.None, true, true, new[] { MetroLayout.BoardPoint(-1), MetroLayout.BoardPoint(1), MetroLayout.PlatformStairs(-1), MetroLayout.PlatformStairs(1) },
                new[] { MetroLayout.PlatformStairs(-1), MetroLayout.BoardPoint(-1), MetroLayout.PlatformStairs(1), MetroLayout.BoardPoint(1) }),
            (MetroVenue.Casino, false, false, new[] { MetroCommerce.VenueExit },
                new[] { MetroCitySites.CasinoHost, MetroCommerce.VenueExit, MetroCommerce.CardTable, MetroCommerce.DiceTable }),
            (MetroVenue.MusicHall, false, false, new[] { MetroCommerce.VenueExit },
                new[] { MetroCommerce.VenueExit, MetroCommerce.Stage, MetroCommerce.Guests, MetroCommerce.Host }),
            (MetroVenue.OldLine, false, false, new[] { MetroCitySites.WestExit, MetroCitySites.EastExit },
                new[] { MetroCitySites.Pump, MetroCitySites.Archive, MetroCitySites.WestExit, MetroCitySites.EastExit })
        };

        [Fact]
        public void EveryMetroPointStandsOnItsFloorAndCanBeReachedAlone()
        {
            var game = new SurvivalGame();
            // Calls the game's private MetroWalkable test through reflection.
            Func<PointF, bool> walkable = p => Play.Call<bool>(game, "MetroWalkable", p);
            foreach (var area in Areas)
            {
                // Sets the room, platform and paid-area flags that choose which floor
                // MetroWalkable checks.
                Play.Set(game, "MetroVenueRoom", area.Room);
                Play.Set(game, "InMetroPlatform", area.Platform);
                Play.Set(game, "MetroPaidArea", area.Paid);
                foreach (PointF point in area.Placed) Assert.True(walkable(point), area.Room + " " + point);
                for (int i = 0; i < area.Targets.Length; i++)
                {
                    PointF target = area.Targets[i];
                    bool alone = false;
                    // Searches a 2x2 square around the target in 0.05 steps for a walkable spot
                    // that is Close to this target and to no earlier one. The key tries targets in
                    // list order, so the target needs a spot where it is the first match. The
                    // loops stop as soon as one is found.
                    for (float x = -1; x <= 1 && !alone; x += .05f)
                        for (float y = -1; y <= 1 && !alone; y += .05f)
                        {
                            PointF spot = new PointF(target.X + x, target.Y + y);
                            alone = MetroLayout.Close(spot, target) && walkable(spot) &&
                                area.Targets.Where((other, j) => j < i).All(other => !MetroLayout.Close(spot, other));
                        }
                    Assert.True(alone, area.Room + " " + area.Paid + " " + target);
                }
            }
        }

        [Fact]
        public void EveryMetroShopSellsItsGoodsFromItsOwnShelves()
        {
            var game = new SurvivalGame();
            // With 100000 cents, money never limits a sale.
            Play.Set(game, "Cents", 100000);
            // There is one counter per south stop plus the four street shops.
            int shops = SouthDistrict.Stops.Length + 4;
            var start = new int[shops][];
            for (int shop = 0; shop < shops; shop++)
            {
                Item[] goods = Counter(game, shop);
                Assert.InRange(goods.Distinct().Count(), 1, 4);
                // Stock is read while standing at that counter, before anything is sold there.
                start[shop] = goods.Select(game.MetroShopStock).ToArray();
                Assert.True(start[shop].All(stock => stock >= 0));
                foreach (Item item in goods)
                {
                    // Each listed item is added once and sold back, so each entry should raise its
                    // shelf by one.
                    game.Pack.TryAdd(item, 1);
                    game.ShopDeal(item, false, false);
                    Assert.StartsWith("物品售出", game.Message);
                }
            }
            // Each counter is entered again before its stock is read. Every entry must be exactly
            // one above its snapshot, so a sale at another counter must not change this counter's
            // stock of the same item.
            for (int shop = 0; shop < shops; shop++)
                Assert.Equal(start[shop].Select(stock => stock + 1), Counter(game, shop).Select(game.MetroShopStock));
        }

        /// <summary>
        /// Stands at a metro counter, the kiosk of a stop or one of the street shops 87 to 90, and
        /// gives its goods.
        /// </summary>
        static Item[] Counter(SurvivalGame game, int shop)
        {
            // Clears the room and sets MetroStation to -1 so the previous counter's state does not
            // carry over.
            game.Room = null;
            Play.Set(game, "MetroStation", -1);
            int stops = SouthDistrict.Stops.Length;
            // Shop indices from the stop count upward map onto houses 87 to 90: shop = stops gives
            // house 87, and stops + 3 gives 90.
            if (shop >= stops) { game.Room = VillageMap.Houses[87 + shop - stops]; return RailDistrict.Goods(87 + shop - stops); }
            Play.Place(game, SouthDistrict.Stops[shop]);
            // Interact at the stop goes down into the hall, and the walker is then set on the
            // kiosk.
            game.Interact();
            Play.Set(game, "MetroWalker", MetroCommerce.Kiosk);
            return MetroCommerce.Kiosks[shop].Goods;
        }

        [Fact]
        public void TheMetroRunsFromSixTillElevenOrMidnightWhenPowered()
        {
            var game = new SurvivalGame();
            Play.Place(game, SouthDistrict.Stops[1]);
            game.Interact();
            // Interact at the counter takes the ticket. At 23:30, the gate then refuses and keeps
            // the walker outside the paid area.
            Play.Set(game, "MetroWalker", MetroLayout.Counter);
            game.Interact();
            Play.Set(game, "MetroWalker", MetroLayout.EntryGate);
            game.Hour = 23.5f;
            game.Interact();
            Assert.Equal("停运 · 06:00 首班车", game.Message);
            Assert.False(game.MetroPaidArea);
            // With PowerGrid set to 4, service runs until midnight, so the same gate at the same
            // hour now lets the walker through.
            Play.Set(game, "PowerGrid", 4);
            Assert.Equal("末班车时段 · 00:00 收车", game.MetroStatus());
            game.Interact();
            Assert.True(game.MetroPaidArea);
            // At 5.9, which is 05:54, the stop is still closed before the 06:00 opening.
            game.Hour = 5.9f;
            Assert.False(game.MetroStopOpen(1));
        }

        [Fact]
        public void TheDownpourClosesOnlyTheCanalStopAndATrainBoundThereRunsOn()
        {
            var game = new SurvivalGame();
            Play.Place(game, SouthDistrict.Stops[2]);
            game.Interact();
            // Sets the pass, paid-area and platform flags directly, so the test starts at the
            // boarding point of stop 2.
            Play.Set(game, "MetroPass", true);
            Play.Set(game, "MetroPaidArea", true);
            Play.Set(game, "InMetroPlatform", true);
            Play.Set(game, "MetroWalker", MetroLayout.BoardPoint(1));
            // The clock starts at 14.9 and the model takes one step before waiting for the doors.
            game.Hour = 14.9f;
            Play.Run(game, 1 / 60f);
            RunUntil(game, () => game.MetroDoorsOpen(1), 16);
            game.Interact();
            game.BoardMetro(4);
            Assert.True(game.OnMetro);
            // During the ride, the train's target must move off stop 4 within 12 seconds.
            RunUntil(game, () => game.MetroTo != 4, 12);
            Assert.Equal("暴雨封站 · 列车越过南渠桥站，改停南埠站。", game.Message);
            RunUntil(game, () => game.MetroWaiting, 18);
            Assert.True(game.MetroStormClosed);
            Assert.False(game.MetroStopOpen(4));
            // Only stop 4 is closed; its neighbours 3 and 5 stay open, and the train lets the
            // rider off at the next open stop.
            Assert.True(game.MetroStopOpen(3) && game.MetroStopOpen(5));
            Assert.Equal("地铁到站 · 南埠站 · 请到车门下车。", game.Message);
        }
    }
}
