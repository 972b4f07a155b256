/*
 * Models the adventure's coach network, two festival minigames and a synthesized sound pipeline.
 * CoachRoute turns a list of corner cells into cumulative leg lengths, so a coach can be placed by
 * the distance it has travelled. CoachRoutes holds the fixed stops and the public, chapter and
 * special routes built from them. FestivalCards and FestivalGomoku are self-contained games, and
 * the caller reads their public fields after each move. FieldMix generates mono 16-bit samples
 * from weather noise, a repeating night tone and short voices, and WaveSpeaker pulls those samples
 * into three winmm buffers whenever Pump finds one free; CityStory and StoryTrail list the fixed
 * story cells that IsStorySite matches against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelreVio.Standalone {
    /// <summary>
    /// Fixed map cells for the city story; Sites gathers them so StoryTrail.IsStorySite can test a
    /// cell against all of them at once.
    /// </summary>
    internal static class CityStory {
        internal static readonly Point Picketers = new Point(82, 12);
        internal static readonly Point Spillway = new Point(60, 13);
        internal static readonly Point WestGate = new Point(55, 13);
        internal static readonly Point EastGate = new Point(62, 13);
        internal static readonly Point Refuge = new Point(64, 16);
        internal static readonly Point NightDock = new Point(87, 9);
        internal static readonly Point Relief = new Point(77, 16);

        internal static readonly Point[] Sites = {
            Picketers, Spillway, WestGate, EastGate, Refuge, NightDock, Relief
        };
    }

    /// <summary>
    /// A coach path as a chain of corner cells with cumulative leg lengths. ends[i] is the distance
    /// from the start to the end of leg i, so ends has one entry fewer than Turns and its last
    /// entry equals Length.
    /// </summary>
    internal sealed class CoachRoute {
        internal readonly CoachStop From;
        internal readonly CoachStop To;
        internal readonly Point[] Turns;
        internal readonly float Length;
        internal readonly string Name;
        internal readonly string[] Inspections;
        internal readonly bool IsDetour;
        readonly float[] ends;

        /// <summary>
        /// Builds a public or chapter route. The from and to stop cells are placed around the given
        /// turns, and Length sums the square root of SurvivalGame.DistanceSquared for each
        /// consecutive pair of cells.
        /// </summary>
        internal CoachRoute(CoachStop from, CoachStop to, string name, Point[] turns, params string[] inspections) {
            From = from;
            To = to;
            Name = name;
            Turns = new Point[turns.Length + 2];
            Turns[0] = CoachRoutes.Stop(from);
            Array.Copy(turns, 0, Turns, 1, turns.Length);
            Turns[Turns.Length - 1] = CoachRoutes.Stop(to);
            Inspections = inspections;
            ends = new float[Turns.Length - 1];
            for (var i = 0; i < ends.Length; i++) {
                Length += (float)Math.Sqrt(SurvivalGame.DistanceSquared(Turns[i], Turns[i + 1]));
                ends[i] = Length;
            }
        }

        /// <summary>
        /// Builds a detour that keeps the original's stops, name and inspection list but follows
        /// the given cells exactly. Unlike the first constructor, no stop cells are added at either
        /// end.
        /// </summary>
        internal CoachRoute(CoachRoute original, List<Point> turns) {
            IsDetour = true;
            From = original.From;
            To = original.To;
            Name = original.Name;
            Inspections = original.Inspections;
            Turns = turns.ToArray();
            ends = new float[Turns.Length - 1];
            for (var i = 0; i < ends.Length; i++) {
                // Each leg adds |dx|+|dy|, which for a horizontal or vertical leg is its straight
                // length. Turns (21,16),(23,16),(23,15),(34,15) give legs 2, 1 and 11, and ends 2,
                // 3 and 14.
                Length += Math.Abs(Turns[i + 1].X - Turns[i].X) + Math.Abs(Turns[i + 1].Y - Turns[i].Y);
                ends[i] = Length;
            }
        }

        /// <summary>
        /// Private mirror constructor used by Reverse. It swaps the stops, reverses the corner
        /// order and rebuilds ends from the original's by subtracting from Length; the reversed
        /// route carries no inspections.
        /// </summary>
        CoachRoute(CoachRoute other) {
            From = other.To;
            To = other.From;
            Name = other.Name;
            Turns = (Point[])other.Turns.Clone();
            Array.Reverse(Turns);
            Length = other.Length;
            Inspections = Array.Empty<string>();
            ends = new float[other.ends.Length];
            for (var i = 0; i < ends.Length; i++) {
                // Reversed leg i is original leg n-1-i, so its end is Length minus the original
                // end two places further back, and the last end is Length itself. Original ends
                // 2,7,10 (legs 2,5,3) become 3,8,10 (legs 3,5,2).
                ends[i] = i == ends.Length - 1 ? Length : Length - other.ends[ends.Length - i - 2];
            }
        }

        internal CoachRoute Reverse() {
            return new CoachRoute(this);
        }

        /// <summary>
        /// True when the cell lies in the bounding box of any leg. For horizontal or vertical legs
        /// that box is exactly the cells on the segment, endpoints included.
        /// </summary>
        internal bool Contains(Point cell) {
            for (var i = 1; i < Turns.Length; i++) {
                var a = Turns[i - 1];
                var b = Turns[i];
                if (cell.X >= Math.Min(a.X, b.X) && cell.X <= Math.Max(a.X, b.X) &&
                    cell.Y >= Math.Min(a.Y, b.Y) && cell.Y <= Math.Max(a.Y, b.Y))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a travelled distance to a position between the World.Middle points of two corners
        /// and returns that leg's heading through direction. The distance is first clamped to
        /// 0..Length, so callers may overrun either end.
        /// </summary>
        internal PointF Sample(float distance, out PointF direction) {
            distance = Math.Max(0, Math.Min(Length, distance));
            var leg = 0;
            // Picks the first leg whose end lies beyond the distance, or else the last leg. With
            // ends 3,8,10 a distance of 5 lands on leg 1, 2 units past Turns[1]; a distance
            // exactly on an end belongs to the next leg.
            while (leg < ends.Length - 1 && ends[leg] <= distance)
                leg++;
            var start = World.Middle(Turns[leg]);
            var end = World.Middle(Turns[leg + 1]);
            var previous = leg == 0 ? 0 : ends[leg - 1];
            direction = SurvivalGame.Normalize(new PointF(end.X - start.X, end.Y - start.Y));
            var x = distance - previous;
            return new PointF(start.X + direction.X * x, start.Y + direction.Y * x);
        }

        /// <summary>
        /// Places inspection stop index at an even share of the route, (index+1)/(count+1) of
        /// Length, then moves it away from leg corners. With Length 100 and four inspections, index
        /// 0 asks for 20.
        /// </summary>
        internal float InspectionDistance(int index) {
            var value = (index + 1) * Length / (Inspections.Length + 1);
            var leg = 0;
            while (leg < ends.Length - 1 && ends[leg] <= value)
                leg++;
            var previous = leg == 0 ? 0 : ends[leg - 1];
            // On a leg shorter than 12 the 2 and 8 margins would leave little or no room, so the
            // even share is kept as it is.
            if (ends[leg] - previous < 12)
                return value;
            // Otherwise the point stays at least 2 past the leg start and 8 before its end. On a
            // leg from 15 to 60, a request of 16 becomes 17 and a request of 58 becomes 52.
            return Math.Max(previous + 2, Math.Min(value, ends[leg] - 8));
        }
    }

    /// <summary>
    /// Static coach network: stop cells, stop names, the paired public routes and the fixed chapter
    /// and special routes.
    /// </summary>
    internal static class CoachRoutes {
        internal const float FreightSpeed = 3.5F;
        internal const float PassengerSpeed = 5;
        internal const int MaxStops = 6;

        /// <summary>
        /// Indexed by casting CoachStop, so the order here must match the enum's values.
        /// </summary>
        static readonly Point[] Stops = {
            new Point(21, 16), new Point(46, 16), new Point(15, -12),
            new Point(49, -13), new Point(74, -12), new Point(73, 15)
        };

        internal static Point Stop(CoachStop stop) {
            return Stops[(int)stop];
        }

        internal static bool IsStop(Point cell) {
            return Array.IndexOf(Stops, cell) >= 0;
        }

        /// <summary>
        /// Any value not listed falls through to the default city name.
        /// </summary>
        internal static string Name(CoachStop stop) {
            switch (stop) {
                case CoachStop.RedClay: return "红土村";
                case CoachStop.EastBank: return "河东驿村";
                case CoachStop.NorthFork: return "北岔村";
                case CoachStop.Wetland: return "木棉湿地";
                case CoachStop.Sisal: return "剑麻坡";
                default: return "锦河城";
            }
        }

        static Point P(int x, int y) {
            return new Point(x, y);
        }

        /// <summary>
        /// Each link is stored at an even index with its reverse right after it. Outbound therefore
        /// sees both directions, while All can skip the odd, mirrored entries.
        /// </summary>
        static CoachRoute[] CreatePublicRoutes() {
            var links = new[] {
                new CoachRoute(CoachStop.RedClay, CoachStop.EastBank, "河东短驳",
                    new[] { P(23, 16), P(23, 15), P(34, 15), P(34, 16) }),
                new CoachRoute(CoachStop.RedClay, CoachStop.NorthFork, "北岔短驳",
                    new[] { P(22, 16), P(22, 7), P(17, 7), P(17, 5), P(15, 5) }),
                new CoachRoute(CoachStop.NorthFork, CoachStop.Wetland, "木棉短驳",
                    new[] { P(15, -13) }),
                new CoachRoute(CoachStop.Wetland, CoachStop.Sisal, "剑麻坡短驳",
                    new[] { P(66, -13), P(66, -12) }),
                new CoachRoute(CoachStop.Sisal, CoachStop.Jinhe, "锦河北线",
                    new[] { P(72, -12), P(72, 15) }),
                new CoachRoute(CoachStop.EastBank, CoachStop.Jinhe, "锦河运货大道",
                    new[] { P(73, 16) })
            };
            var routes = new CoachRoute[links.Length * 2];
            for (var i = 0; i < links.Length; i++) {
                routes[i * 2] = links[i];
                routes[i * 2 + 1] = links[i].Reverse();
            }
            return routes;
        }

        static readonly CoachRoute[] Public = CreatePublicRoutes();

        /// <summary>
        /// Lazily yields the public routes that start at stop, in table order, both original and
        /// reversed entries.
        /// </summary>
        internal static IEnumerable<CoachRoute> Outbound(CoachStop stop) {
            foreach (var route in Public)
                if (route.From == stop)
                    yield return route;
        }

        /// <summary>
        /// Returns the direct public route between two stops, or null when the public table does
        /// not link them.
        /// </summary>
        internal static CoachRoute Connection(CoachStop from, CoachStop to) {
            foreach (var route in Outbound(from))
                if (route.To == to)
                    return route;
            return null;
        }

        /// <summary>
        /// Long chapter routes, each carrying the inspection tasks that InspectionDistance spreads
        /// along it.
        /// </summary>
        internal static readonly CoachRoute[] Chapter = {
            new CoachRoute(CoachStop.RedClay, CoachStop.NorthFork, "红土环线",
                new[] { P(22, 16), P(22, 260), P(117, 260), P(117, -28), P(14, -28), P(14, -12) },
                "扶正西南路线牌", "核对林谷里程桩", "检查旧桥承重标",
                "重绑松动的原料箱", "登记北岔界碑"),
            new CoachRoute(CoachStop.NorthFork, CoachStop.Wetland, "北岭水道",
                new[] { P(14, -12), P(14, -355), P(119, -355), P(119, -28), P(49, -28) },
                "收回褪色的邮袋", "读取北岭水尺", "检查渡口护栏", "移开路面的断枝",
                "更换浸湿的路线旗", "签封湿地货箱"),
            new CoachRoute(CoachStop.Wetland, CoachStop.Sisal, "坡地原料道",
                new[] { P(119, -13), P(119, 170), P(270, 170), P(270, -12) },
                "清点落下的纤维捆", "测量南坡车辙", "拧紧货架搭扣",
                "核实名牌与货单", "重立剑麻坡界标"),
            new CoachRoute(CoachStop.Sisal, CoachStop.Jinhe, "锦河外运干线",
                new[] { P(95, -12), P(95, -270), P(267, -270), P(267, 15), P(87, 15),
                    P(87, 16), P(73, 16) },
                "点亮渡口信号灯", "收集工务站封条", "记下支线到站时刻",
                "绑紧雨布防止进水", "检查回程铁扣", "签署最后一份查验单")
        };

        /// <summary>
        /// A loop that starts and ends at the same stop, so its From and To are equal.
        /// </summary>
        internal static readonly CoachRoute Survey = new CoachRoute(
            CoachStop.EastBank, CoachStop.EastBank, "老桥巡检线",
            new[] { P(46, 345), P(-145, 345), P(-145, -24), P(45, -24), P(45, 16) },
            "读出南岸第一道水位", "检查木桥踏板", "记录被洪水卷走的护桩",
            "量出西岸淤泥深度", "复核北桥限载标", "换上河东归站旗");

        internal static readonly CoachRoute Dinner = new CoachRoute(
            CoachStop.Jinhe, CoachStop.EastBank, "河港鲜货收运线",
            new[] { P(73, 16), P(91, 16), P(91, 300), P(-130, 300), P(-130, 34), P(46, 34) },
            "到盐棚领取粗盐", "在冷库清点冰砖", "检查保温鱼篓", "从渔户接收当日鲜鱼");

        /// <summary>
        /// Not returned by All, so its cells do not count as reserved.
        /// </summary>
        internal static readonly CoachRoute VillageCrossing = new CoachRoute(
            CoachStop.NorthFork, CoachStop.Wetland, "北岔新渡桥",
            new[] { P(15, -4), P(38, -4), P(38, -13) });

        /// <summary>
        /// Yields one direction of each public link plus the chapter, survey and dinner routes.
        /// Reversed routes cover the same cells as their originals, so Reserved loses nothing by
        /// skipping them.
        /// </summary>
        internal static IEnumerable<CoachRoute> All() {
            for (var i = 0; i < Public.Length; i += 2)
                yield return Public[i];
            foreach (var route in Chapter)
                yield return route;
            yield return Survey;
            yield return Dinner;
        }

        /// <summary>
        /// Scans every leg of every route in All on each call, so the cost grows with the total
        /// number of corners.
        /// </summary>
        internal static bool Reserved(Point cell) {
            foreach (var route in All())
                if (route.Contains(cell))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Immutable journal line stamped with the day and minute it was written.
    /// </summary>
    internal readonly struct JournalEntry {
        internal readonly int Day;
        internal readonly int Minute;
        internal readonly string Text;

        internal JournalEntry(int day, int minute, string text) {
            Day = day;
            Minute = minute;
            Text = text;
        }
    }

    /// <summary>
    /// Immutable photo record: a Guid id plus the day, minute, weather and map cell at which it was
    /// taken.
    /// </summary>
    internal readonly struct AlbumPhoto {
        internal readonly Guid Id;
        internal readonly int Day;
        internal readonly int Minute;
        internal readonly Weather Sky;
        internal readonly Point Cell;

        internal AlbumPhoto(Guid id, int day, int minute, Weather sky, Point cell) {
            Id = id;
            Day = day;
            Minute = minute;
            Sky = sky;
            Cell = cell;
        }
    }

    /// <summary>
    /// Card game against a dealer with two computer guests. Cards are ranks 1 to 13 with suits
    /// ignored, so the deck holds four of each rank. Result is 1 for a win, -1 for a loss and 0 for
    /// a tie, and it is valid only once Finished is set.
    /// </summary>
    internal sealed class FestivalCards {
        readonly List<int> deck = new List<int>();
        internal readonly List<int> Hand = new List<int>();
        internal readonly List<int> Dealer = new List<int>();
        internal readonly List<int>[] Guests = { new List<int>(), new List<int>() };
        internal bool Finished;
        internal int Result;

        internal FestivalCards(Random random) {
            for (var kind = 0; kind < 4; kind++)
                for (var rank = 1; rank <= 13; rank++)
                    deck.Add(rank);
            // 用常见的 Knuth 打乱牌序
            for (var i = deck.Count - 1; i > 0; i--) {
                var other = random.Next(i + 1);
                var value = deck[i];
                deck[i] = deck[other];
                deck[other] = value;
            }
            // Deals two rounds in seat order: player, both guests, then dealer. Each card is taken
            // from the end of the shuffled list.
            for (var i = 0; i < 2; i++) {
                Draw(Hand);
                foreach (var g in Guests) Draw(g);
                Draw(Dealer);
            }
            // A starting 21 ends the player's turn at once, so the other seats play out
            // immediately.
            if (Total(Hand) == 21) Stand();
        }

        void Draw(List<int> hand) {
            hand.Add(deck[deck.Count - 1]);
            deck.RemoveAt(deck.Count - 1);
        }

        /// <summary>
        /// Face cards count 10 and aces count 1, and one ace is raised to 11 when that does not
        /// pass 21. {1,13} totals 21, {1,1,9} totals 21, and {1,6,9} stays at 16.
        /// </summary>
        internal static int Total(List<int> cards) {
            var total = 0;
            var ace = false;
            foreach (var card in cards) {
                total += Math.Min(card, 10);
                ace |= card == 1;
            }
            return ace && total <= 11 ? total + 10 : total;
        }

        /// <summary>
        /// Draws one card, and a bust or an exact 21 stands automatically. Nothing happens once the
        /// hand is finished.
        /// </summary>
        internal void Hit() {
            if (Finished) return;
            Draw(Hand);
            if (Total(Hand) > 21) Stand();
            else if (Total(Hand) == 21) Stand();
        }

        /// <summary>
        /// A bust hand loses even when the dealer also busts. Otherwise a dealer bust or a higher
        /// hand wins, and equal totals tie.
        /// </summary>
        internal static int ScoreAgainstDealer(int hand, int dealer) {
            if (hand > 21) return -1;
            return dealer > 21 || hand > dealer ? 1 : hand < dealer ? -1 : 0;
        }

        /// <summary>
        /// Plays out the other seats in order, then scores the player against the dealer only, so
        /// the guests' hands never affect Result. Repeat calls do nothing.
        /// </summary>
        internal void Stand() {
            if (Finished) return;
            // Guest 0 draws until at least 16 and guest 1 until at least 17; the dealer then draws
            // until at least 17.
            for (var i = 0; i < Guests.Length; i++)
                while (Total(Guests[i]) < 16 + i)
                    Draw(Guests[i]);
            while (Total(Dealer) < 17) Draw(Dealer);
            var dealer = Total(Dealer);
            var hand = Total(Hand);
            Result = ScoreAgainstDealer(hand, dealer);
            Finished = true;
        }
    }

    /// <summary>
    /// Five-in-a-row on an 11 by 11 board against a greedy opponent. Board is indexed [x, y], with
    /// 0 for empty and 1 or 2 for a color, and the opponent always takes the other color, 3 minus
    /// PlayerColor. Winner stays 0 when a full board ends the game drawn.
    /// </summary>
    internal sealed class FestivalGomoku {
        internal const int Side = 11;
        static readonly Point[] Axes = { new Point(1, 0), new Point(0, 1), new Point(1, 1), new Point(1, -1) };
        internal readonly int[,] Board = new int[Side, Side];
        internal bool Finished;
        internal int Winner;
        internal Point? OpponentMove { get; private set; }
        int turns;
        internal int PlayerColor { get; }
        int OpponentColor { get { return 3 - PlayerColor; } }

        /// <summary>
        /// With color 2 the opponent opens before the player's first Place.
        /// </summary>
        internal FestivalGomoku(int color = 1) {
            PlayerColor = color;
            if (color == 2) MoveOpponent();
        }

        void MoveOpponent() {
            var move = BestMove();
            OpponentMove = move;
            Put(move.X, move.Y, OpponentColor);
        }

        /// <summary>
        /// Returns false, changing nothing, once the game is finished, off the board or onto a
        /// stone. Otherwise the opponent answers at once unless the player's stone ended the game,
        /// and OpponentMove keeps that answer.
        /// </summary>
        internal bool Place(int x, int y) {
            if (Finished || !Inside(x, y) || Board[x, y] != 0) return false;
            Put(x, y, PlayerColor);
            if (!Finished) MoveOpponent();
            return true;
        }

        /// <summary>
        /// Scans cells row by row and plays at once the first empty cell that completes five for
        /// the opponent. Every other cell is rated by its blocking value plus its own value, both
        /// doubled, minus its Manhattan distance to the centre, and a tie keeps the earlier cell.
        /// </summary>
        Point BestMove() {
            var best = int.MinValue;
            var move = Point.Empty;
            for (var y = 0; y < Side; y++)
                for (var x = 0; x < Side; x++)
                    if (Board[x, y] == 0) {
                        if (Score(x, y, OpponentColor) >= 20000)
                            return new Point(x, y);
                        // A cell where the player would complete five rates at least 40000, so the
                        // opponent blocks it whenever it has no win of its own.
                        var value = Score(x, y, PlayerColor) * 2 + Score(x, y, OpponentColor) * 2 - CenterDistance(x, y);
                        if (value > best) {
                            best = value;
                            move = new Point(x, y);
                        }
                    }
            return move;
        }

        static int CenterDistance(int x, int y) {
            return Math.Abs(x - 5) + Math.Abs(y - 5);
        }

        /// <summary>
        /// Checks only the lines through the new stone, which is enough because any new five must
        /// include it. turns counts both sides' stones, so reaching 121 means the board is full and
        /// the game ends drawn.
        /// </summary>
        void Put(int x, int y, int color) {
            Board[x, y] = color;
            if (Score(x, y, color) >= 20000)
            {
                Winner = color;
                Finished = true;
            }
            else if (++turns == Side * Side)
                Finished = true;
        }

        /// <summary>
        /// Rates a cell for a color as if that color's stone were on it. Along each axis it counts
        /// the run of that color through the cell, the cell itself counting 1, and how many run
        /// ends touch an empty cell; board edges and other stones count as closed. A run of five or
        /// more returns 20000 at once, and otherwise each axis adds run cubed times (open ends +
        /// 1): two stones on the left with empty cells beyond both ends give 3*3*3*3 = 81.
        /// </summary>
        int Score(int x, int y, int color) {
            var total = 0;
            foreach (var axis in Axes) {
                var line = 1;
                var ends = 0;
                foreach (var step in new[] { -1, 1 }) {
                    var cx = x + axis.X * step;
                    var cy = y + axis.Y * step;
                    while (Inside(cx, cy) && Board[cx, cy] == color) {
                        line++;
                        cx += axis.X * step;
                        cy += axis.Y * step;
                    }
                    if (Inside(cx, cy) && Board[cx, cy] == 0) ends++;
                }
                if (line >= 5) return 20000;
                total += line * line * line * (ends + 1);
            }
            return total;
        }

        static bool Inside(int x, int y) {
            return x >= 0 && y >= 0 && x < Side && y < Side;
        }
    }

    /// <summary>
    /// Software mixer that produces mono 16-bit samples at Rate per second. It combines filtered
    /// noise for rain and wind, a repeating night tone outdoors and up to eight short synthesized
    /// voices.
    /// </summary>
    internal sealed class FieldMix {
        internal const int Rate = 22050;
        internal float MasterVolume { get; set; } = 1;
        readonly List<Voice> voices = new List<Voice>(6);
        /// <summary>
        /// Xorshift state, advanced once per sample in Fill.
        /// </summary>
        uint noise = 0x000b0447;
        float filtered, wind, rainLevel, rainFilter;
        float rainTarget, filterTarget = 0.28F;
        bool night, indoors;
        long samples;

        /// <summary>
        /// Only sets targets; Fill eases the rain level and the filter toward them, so scene
        /// changes fade instead of jumping.
        /// </summary>
        internal void SetScene(Weather weather, bool underRoof, bool afterDark) {
            indoors = underRoof;
            night = afterDark;
            // Clear weather gives no rain, Weather.Rain gives 0.085 and every other weather 0.17.
            // Under a roof the level is cut to 49% and the low-pass coefficient drops from 0.38 to
            // 0.036, dulling the sound.
            rainTarget = weather == Weather.Rain ? 0.085F :
                weather == Weather.Clear ? 0 : 0.17F;
            if (underRoof) rainTarget *= 0.49F;
            filterTarget = underRoof ? 0.036F : 0.38F;
        }

        /// <summary>
        /// Starts a one-shot voice whose length, pitch, level, noise share and glide depend on the
        /// cue. Unlisted cues take the default settings, and volume scales the cue's own level.
        /// </summary>
        internal void Play(SoundCue cue, float volume = 1) {
            // With eight voices playing, the oldest is dropped to make room; the list's initial
            // capacity of six is not a limit.
            if (voices.Count >= 8) voices.RemoveAt(0);
            var voice = new Voice();
            switch (cue) {
                case SoundCue.SwimStroke: Tune(voice, 0.23F, 146, 0.2F, 0.94F, -0.42F); break;
                case SoundCue.WadeStep: Tune(voice, 0.14F, 180, 0.16F, 0.9F, -0.28F); break;
                case SoundCue.BridgeStep: Tune(voice, 0.12F, 153, 0.22F, 0.44F, -0.14F); break;
                case SoundCue.RoomStep: Tune(voice, 0.11F, 98, 0.16F, 0.24F, -0.09F); break;
                case SoundCue.EarthStep: Tune(voice, 0.095F, 112, 0.19F, 0.77F, -0.18F); break;
                case SoundCue.Pop: Tune(voice, 0.14F, 166, 0.29F, 0.9F, -0.28F); break;
                case SoundCue.Swing: Tune(voice, 0.2F, 242, 0.2F, 0.86F, -0.57F); break;
                case SoundCue.Wolf: Tune(voice, 0.73F, 71, 0.34F, 0.4F, -0.39F); break;
                case SoundCue.Wood: Tune(voice, 0.22F, 139, 0.26F, 0.38F, -0.25F); break;
                default: Tune(voice, 0.34F, 540, 0.15F, 0.06F, 0.19F); break;
            }
            voice.Volume *= volume;
            voices.Add(voice);
        }

        internal void PlayMusicNote(int note) {
            if (voices.Count >= 8) voices.RemoveAt(0);
            var voice = new Voice();
            // Note 1 and note 0 pick two pitches, and any other value picks the third. The voice
            // has almost no noise and no glide.
            var pitch = note == 1 ? 493.88F : note == 0 ? 392F : 587.33F;
            Tune(voice, 0.4F, pitch, 0.18F, 0.02F, 0);
            voices.Add(voice);
        }

        /// <summary>
        /// Left and Length both start at the duration in samples, truncated, so 0.23 seconds gives
        /// about 5071 samples.
        /// </summary>
        static void Tune(Voice voice, float seconds, float pitch, float volume, float texture, float glide) {
            voice.Left = voice.Length = (int)(seconds * Rate);
            voice.Pitch = pitch;
            voice.Volume = volume;
            voice.Texture = texture;
            voice.Glide = glide;
        }

        /// <summary>
        /// Writes one sample per element and advances all mixer state with each one, so the sound
        /// continues smoothly across calls.
        /// </summary>
        internal void Fill(short[] target) {
            for (var i = 0; i < target.Length; i++) {
                // Standard 32-bit xorshift step with shifts of 13, 17 and 5.
                noise = noise << 13 ^ noise;
                noise = noise >> 17 ^ noise;
                noise = noise << 5 ^ noise;
                // Maps the low 16 bits to a value from -1 up to just below 1.
                var unit = (noise & 65535) / 32768F - 1;
                // One-pole easing toward the targets, closing 0.17% and 0.14% of the gap per
                // sample, so a change settles over a few thousand samples.
                rainLevel += (rainTarget - rainLevel) * 0.0017F;
                rainFilter += (filterTarget - rainFilter) * 0.0014F;
                // filtered is the noise low-passed with the eased rain coefficient. wind is a
                // slower low-pass with a fixed 0.007 coefficient and is mixed in more quietly
                // indoors.
                filtered += (unit - filtered) * rainFilter;
                wind += (unit - wind) * 0.007F;
                var mix = filtered * rainLevel + wind * (indoors ? 0.028F : 0.12F);
                var time = samples++ / (double)Rate;
                // Outdoors at night, a 0.13-second, 1840 Hz tone under a half-sine swell repeats
                // every 1.68 seconds of mixer time.
                if (!indoors && night) {
                    var cycle = time % 1.68;
                    if (cycle < 0.13)
                        mix += (float)(0.019 * Math.Sin(cycle * 2 * Math.PI * 1840) *
                            Math.Sin(cycle / 0.13 * Math.PI));
                }
                // Walks the voices backwards so that RemoveAt does not skip the next one.
                for (var v = voices.Count - 1; v >= 0; v--) {
                    var voice = voices[v];
                    // age runs from 1 at the start down toward 0 as Left counts down.
                    var age = voice.Left / (float)voice.Length;
                    // Rises over the first 1/32 of the voice, then fades with age squared. Age 1
                    // gives 0, age 0.97 about 0.90, and age 0.5 gives 0.25.
                    var envelope = Math.Min(1, (1 - age) * 32) * age * age;
                    // The frequency starts at Pitch and drifts by Glide as the voice ages, so a
                    // glide of -0.42 ends near 58% of the pitch.
                    voice.Phase += 2 * (float)Math.PI * voice.Pitch *
                        (1 + (1 - age) * voice.Glide) / Rate;
                    // Adds a partial at 2.2 times the phase with a weight of 0.23.
                    var tone = (float)Math.Sin(voice.Phase) +
                        0.23F * (float)Math.Sin(voice.Phase * 2.2F);
                    // Texture blends the tone with the shared noise sample: 0 is pure tone and 1
                    // is pure noise.
                    mix += (tone * (1 - voice.Texture) + unit * voice.Texture) *
                        envelope * voice.Volume;
                    if (--voice.Left <= 0) voices.RemoveAt(v);
                }
                // The mix is clamped to -1..1 before being scaled by 32000 and MasterVolume.
                target[i] = (short)(Math.Max(-1F, Math.Min(1F, mix)) * 32000 * MasterVolume);
            }
        }

        sealed class Voice {
            internal int Left, Length;
            internal float Phase, Pitch, Volume, Texture, Glide;
        }
    }

    /// <summary>
    /// Plays FieldMix output through winmm's waveOut, using three prepared 512-sample buffers and
    /// no callback. Pump polls each header's done flag and refills any idle buffer. If opening or
    /// preparing fails, the device handle is zero and every later call returns early.
    /// </summary>
    internal sealed class WaveSpeaker : IDisposable {
        /// <summary>
        /// Mirrors the PCM format block that waveOutOpen expects, packed on 2 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WaveFormat {
            public ushort Tag, Channels;
            public uint Rate;
            public uint BytesPerSecond;
            public ushort Alignment, Bits;
            public ushort Extra;
        }

        /// <summary>
        /// Mirrors the waveOut buffer header; Pump reads Flags back from unmanaged memory to see
        /// whether a buffer has finished.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Header {
            public IntPtr Data;
            public uint Length, Recorded;
            public UIntPtr User;
            public uint Flags, Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }

        [DllImport("winmm.dll")]
        static extern uint waveOutOpen(out IntPtr handle, uint id, ref WaveFormat format,
            IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")]
        static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")]
        static extern uint waveOutClose(IntPtr handle);

        /// <summary>
        /// 512 samples at 22050 per second last about 23 ms per buffer, about 70 ms across all
        /// three.
        /// </summary>
        const int BufferSamples = 512;
        /// <summary>
        /// Header flag bit that the driver sets when a buffer has finished playing.
        /// </summary>
        const uint Done = 1;
        static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(Header));

        sealed class OutputBuffer {
            internal IntPtr Data, Header;
            internal bool Prepared, Sent;
        }

        IntPtr device;
        readonly OutputBuffer[] buffers = new OutputBuffer[3];
        readonly short[] samples = new short[BufferSamples];

        internal WaveSpeaker() {
            var format = new WaveFormat {
                Tag = 1,
                Channels = 1,
                Rate = FieldMix.Rate,
                BytesPerSecond = FieldMix.Rate * 2,
                Alignment = 2,
                Bits = 16
            };
            // 0xffffffff asks for the default wave mapper device, and a nonzero result means
            // failure.
            if (waveOutOpen(out device, 0xffffffff, ref format, IntPtr.Zero,
                    IntPtr.Zero, 0) != 0) {
                device = IntPtr.Zero;
                return;
            }
            var size = BufferSamples * 2;
            for (var i = 0; i < buffers.Length; i++) {
                var buffer = new OutputBuffer {
                    Data = Marshal.AllocHGlobal(size),
                    Header = Marshal.AllocHGlobal((int)HeaderSize)
                };
                buffers[i] = buffer;
                Marshal.StructureToPtr(new Header {
                    Data = buffer.Data,
                    Length = (uint)size
                }, buffer.Header, false);
                // Each buffer gets unmanaged sample memory and a header that points at it. If
                // preparing fails, Dispose releases what has been built so far, and its null check
                // covers buffers not yet created.
                buffer.Prepared = waveOutPrepareHeader(device, buffer.Header, HeaderSize) == 0;
                if (!buffer.Prepared) {
                    Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Must run often enough to refill a free buffer before the queued ones run out, or
        /// playback has gaps. A buffer never sent, or one whose done flag is set, receives the next
        /// 512 mixed samples and is queued again.
        /// </summary>
        internal void Pump(FieldMix mix) {
            if (device == IntPtr.Zero) return;
            foreach (var output in buffers) {
                // Reads the header back from unmanaged memory because the driver updates Flags
                // there, not in any managed copy.
                var header = Marshal.PtrToStructure<Header>(output.Header);
                if (output.Sent && (header.Flags & Done) == 0) continue;
                mix.Fill(samples);
                Marshal.Copy(samples, 0, output.Data, BufferSamples);
                // A write failure releases the device, so later calls return at once.
                if (waveOutWrite(device, output.Header, HeaderSize) != 0) {
                    Dispose();
                    return;
                }
                output.Sent = true;
            }
        }

        /// <summary>
        /// Reset stops playback and returns the queued buffers before they are unprepared and
        /// freed, and then the device is closed. Clearing the handle makes a second call do
        /// nothing.
        /// </summary>
        public void Dispose() {
            if (device == IntPtr.Zero) return;
            waveOutReset(device);
            foreach (var output in buffers) {
                if (output == null) continue;
                if (output.Prepared)
                    waveOutUnprepareHeader(device, output.Header, HeaderSize);
                Marshal.FreeHGlobal(output.Header);
                Marshal.FreeHGlobal(output.Data);
            }
            waveOutClose(device);
            device = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Fixed map cells for the trail story; its Refuge is a different cell from CityStory.Refuge.
    /// </summary>
    internal static class StoryTrail {
        internal static readonly Point Notice = new Point(16, 15);
        internal static readonly Point Wreck = new Point(3, 23);
        internal static readonly Point FirstPrint = new Point(-9, 29);
        internal static readonly Point Camp = new Point(-28, 43);
        internal static readonly Point Ridge = new Point(-35, -9);
        internal static readonly Point Shelter = new Point(3, -17);
        internal static readonly Point Refuge = new Point(14, -16);
        internal static readonly Point RiverWest = new Point(23, -23);
        internal static readonly Point RiverEast = new Point(28, -23);
        internal static readonly Point Relay = new Point(39, -28);
        internal static readonly Point Cache = new Point(52, -18);
        internal static readonly Point Rear = new Point(52, -21);
        internal static readonly Point Lookout = new Point(59, -19);
        internal static readonly Point Staging = new Point(81, -11);

        internal static readonly Point[] Sites = {
            Notice, Wreck, FirstPrint, Camp, Ridge, Shelter, Refuge,
            RiverWest, RiverEast, Relay, Cache, Rear, Lookout, Staging
        };

        /// <summary>
        /// Matches the exact cell against both site lists, with no distance tolerance.
        /// </summary>
        internal static bool IsStorySite(Point p) {
            return Array.IndexOf(Sites, p) >= 0 || Array.IndexOf(CityStory.Sites, p) >= 0;
        }
    }
}
