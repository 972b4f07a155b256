/*
 * Draws the tram cabin (from above or through the passenger window), the coach-stop menu, the
 * paged task list, the inspection prompt, the wallet and the shop and supply row layout, and
 * handles clicks on the coach, task and inspection pages. Painting and click handling share the
 * same geometry helpers, so a drawn button and its hit area always match. CoachChoices is
 * enumerated once to paint the coach menu and again on click, and a row's index is its position in
 * that sequence. The taskPage field selects the task page for both drawing and clicking. A task
 * click either centres the atlas through AtlasOrigin or starts navigation through FollowJob.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        #region First-person tram cabin
        /// <summary>
        /// A seated passenger gets a scenic view instead: the metro ride or the side-window view.
        /// Otherwise the cabin is drawn from above on a grid 12 cells long and 5 cells wide.
        /// </summary>
        private void DrawTramCabin(Graphics g)
        {
            if (Game.CabinSeated)
            {
                if (Game.OnMetro) DrawMetroRide(g);
                else DrawPassengerWindow(g);
                return;
            }
            // One cell is a twelfth of the height left after the margin, capped at 39 px. At a
            // height of 720 a tram gives (720-213)/12 = 42.25, which is capped to 39; a height of
            // 600 gives 32.25.
            float scale = Math.Min(39, (ClientSize.Height - (Game.OnMetro ? 252 : 213)) / 12f);
            // The floor is centred in the window, and on the metro it is shifted 25 px down.
            RectangleF floor = new RectangleF((ClientSize.Width - 5 * scale) / 2, (ClientSize.Height - 12 * scale) / 2 + (Game.OnMetro ? 25 : 0), 5 * scale, 12 * scale);
            // Cabin coordinates run along the car on screen Y and across it on screen X. Seat
            // points and CabinWalker therefore keep the along value in X and the across value in
            // Y.
            PointF At(float along, float across) { return new PointF(floor.X + across * scale, floor.Y + along * scale); }
            // A wooden border reaches 10 px past the floor on every side, and the window strips
            // below are painted inside it.
            RectangleF wood = RectangleF.Inflate(floor, 10, 10);
            using (Pen outline = new Pen(Artwork.ColorOf(1518377), 4))
            {
                g.FillRectangle(BrushOf(5138005), wood);
                g.DrawRectangle(outline, Rectangle.Round(wood));
            }
            int r;
            // Twelve floor strips, each one cell deep, alternate between two shades.
            for (r = 0; r < 12; r++)
                g.FillRectangle(BrushOf(r % 2 == 0 ? 8610378 : 7887169), floor.X, floor.Y + r * scale, floor.Width, scale);
            // The aisle runs across from 1.94 to 3.06 cells, centred on 2.5 of the 5-cell width,
            // and along from 0.82 to 11.18 cells.
            g.FillRectangle(BrushOf(10188884), floor.X + 1.94f * scale, floor.Y + .82f * scale, 1.12f * scale, 10.36f * scale);
            // Platforms 0.78 cells deep cover the front end and, on the next line, the rear end.
            g.FillRectangle(BrushOf(6049851), floor.X, floor.Y, floor.Width, scale * .78f);
            g.FillRectangle(BrushOf(6049851), floor.X, floor.Bottom - scale * .78f, floor.Width, scale * .78f);
            // With r = 1, 3, 5, 7 and 9 there are five windows per side, each 1.19 cells tall,
            // sitting 2 to 8 px outside the floor edges.
            for (r = 1; r < 11; r += 2)
            {
                int window = Game.IsNight ? 6846602 : 12178102;
                g.FillRectangle(BrushOf(window), floor.Left - 8, floor.Y + r * scale, 6, scale * 1.19f);
                g.FillRectangle(BrushOf(window), floor.Right + 2, floor.Y + r * scale, 6, scale * 1.19f);
            }
            // Each seat is a plank 0.87 by 0.68 cells centred on its seat point, with a 3 px dark
            // surround, a 4 px light top edge and a post on each side.
            foreach (PointF seatAt in SurvivalGame.CabinSeats)
            {
                PointF center = At(seatAt.X, seatAt.Y);
                float plank = scale * 0.87f, plankHeight = scale * .68f;
                RectangleF seat = new RectangleF(center.X - plank / 2, center.Y - plankHeight / 2, plank, plankHeight);
                g.FillRectangle(BrushOf(5257776), RectangleF.Inflate(seat, 3, 3));
                g.FillRectangle(BrushOf(8095067), seat);
                g.FillRectangle(BrushOf(11576173), seat.X, seat.Y, seat.Width, 4);
                g.FillRectangle(BrushOf(10123601), seat.X - 3, center.Y - 2, 4, plankHeight * .68f);
                g.FillRectangle(BrushOf(10123601), seat.Right - 1, center.Y - 2, 4, plankHeight * .68f);
            }
            // When moving, the frame is 1 + (int)(walkDistance*2.4) % 4, which cycles through 1 to
            // 4; for example, walkDistance 1.0 gives 2.4, then 2, then frame 3. Standing uses
            // frame 0.
            Bitmap human = PlayerSprite(moving ? 1 + (int)(walkDistance * 2.4f) % 4 : 0);
            PointF player = At(Game.CabinWalker.X, Game.CabinWalker.Y);
            // The sprite scale is 2.5% of a cell per source pixel, so it is 0.975 at a 39 px cell.
            float humanScale = scale * 25 / 1000;
            // The sprite is anchored at 63% of its height, so the feet land below the walker's
            // point.
            g.DrawImage(human, new RectangleF(player.X - human.Width * humanScale / 2, player.Y - human.Height * humanScale * .63f, human.Width * humanScale, human.Height * humanScale));
            CenterText(g, "车头 ↑", labelFont, Cream, new Rectangle((int)floor.Left, (int)floor.Top + 4, (int)floor.Width, 23), 0);
            CenterText(g, "车尾 ↓", labelFont, Cream, new Rectangle((int)floor.Left, (int)floor.Bottom - 26, (int)floor.Width, 23), 0);
            // While the metro waits, two bars are drawn on the right wall, one near each end just
            // past the platforms.
            if (Game.OnMetro && Game.MetroWaiting)
            {
                g.FillRectangle(BrushOf(12374664), floor.Right - 4, floor.Top + .84f * scale, 8, .7f * scale);
                g.FillRectangle(BrushOf(12374664), floor.Right - 4, floor.Bottom - 1.54f * scale, 8, .7f * scale);
            }
        }

        // The city is sampled out of the window on the side the passenger faces; maps are only read here.
        private void DrawPassengerWindow(Graphics g)
        {
            Rectangle frame = ClientRectangle;
            // The frame is inset 74 px horizontally and 110 px vertically, then raised 8 px. The
            // glass area sits a further 16/14 px inside it.
            frame.Inflate(-74, -110);
            frame.Y -= 8;
            Rectangle view = Rectangle.Inflate(frame, -16, -14);
            // The clip is saved so that the restore below removes it before the frame and wall are
            // drawn outside the glass.
            GraphicsState saved = g.Save();
            g.SetClip(view);
            g.FillRectangle(BrushOf(Game.IsNight ? 2438217 : (Game.Sky == Weather.Clear ? 10468794 : 8164508)), view);
            PointF heading = Game.TramHeading;
            PointF walker = Game.CabinWalker;
            // A walker whose across value is below 2.5 sits on one half of the 5-wide car, and a
            // reversed cabin flips the side. The look direction is the heading turned 90 degrees
            // toward that side; for example, heading (1,0) with mirror 1 gives look (0,1).
            float handMirror = (walker.Y < 2.5f ? -1 : 1) * (Game.CabinReversed ? -1 : 1);
            PointF look = new PointF(-heading.Y * handMirror, heading.X * handMirror);
            PointF right = new PointF(-look.Y, look.X);
            // The eye sits 0.28 world units out from the player toward the glass.
            PointF eye = new PointF(Game.Player.X + look.X * 0.28f, Game.Player.Y + look.Y * 0.28f);
            // The horizon lies 37% of the way down the view, and the focal length is 58% of its
            // width.
            float horizon = view.Top + view.Height * .37f, focal = view.Width * .58f;
            g.FillRectangle(BrushOf(Game.IsNight ? 3491897 : 6913624), view.Left, horizon, view.Width, view.Bottom - horizon);
            List<Tuple<Point, float>> visible = new List<Tuple<Point, float>>();
            Point center = World.Cell(eye);
            // A 45 by 45 cell square around the eye is scanned, which covers every cell the
            // 24-unit depth limit can admit.
            for (int y = center.Y - 22; y <= center.Y + 22; y++)
                for (int x = center.X - 22; x <= center.X + 22; x++)
                {
                    PointF point = World.Middle(new Point(x, y));
                    float diffX = point.X - eye.X, diffY = point.Y - eye.Y;
                    float ahead = diffX * look.X + diffY * look.Y;
                    // A cell is kept if its centre is between 1.1 and 24 units ahead and its
                    // sideways offset is under 1.08 times its depth, a wedge of about 47 degrees
                    // each side.
                    if (ahead > 1.1f && ahead < 24 && Math.Abs(diffX * right.X + diffY * right.Y) < ahead * 1.08f)
                        visible.Add(new Tuple<Point, float>(new Point(x, y), ahead));
                }
            // Cells are sorted farthest first so nearer cells paint over farther ones.
            visible.Sort(delegate(Tuple<Point, float> first, Tuple<Point, float> second) { return second.Item2.CompareTo(first.Item2); });
            foreach (Tuple<Point, float> item in visible)
            {
                Point block = item.Item1;
                Terrain terrain;
                if (!Game.Map.ChartTerrain(block, out terrain)) continue;
                // The colour variant comes from World.Hash % 5. The four cell corners are
                // projected at height 0 into a ground quad.
                g.FillPolygon(BrushOf(GroundColors[(int)terrain, World.Hash(block.X, block.Y) % 5]), new PointF[]
                {
                    Project(block, 0, eye, right, look, view, horizon, focal), Project(new PointF(block.X + 1, block.Y), 0, eye, right, look, view, horizon, focal),
                    Project(new PointF(block.X + 1, block.Y + 1), 0, eye, right, look, view, horizon, focal), Project(new PointF(block.X, block.Y + 1), 0, eye, right, look, view, horizon, focal)
                });
            }
            // Trees and houses are drawn back-to-front at eye level, after all ground plates.
            foreach (Tuple<Point, float> item in visible)
            {
                Point block = item.Item1;
                Terrain terrain;
                if (!Game.Map.ChartTerrain(block, out terrain)) continue;
                HouseSite house;
                // A house on the cell takes precedence over a tree, and cells with neither are
                // skipped.
                Bitmap scenery = VillageMap.TryHouse(block, out house) ? art.House((int)house.Role)
                               : Game.Map.SurveyTree(block, terrain) ? art.Tree : null;
                if (scenery == null) continue;
                PointF at = Project(World.Middle(block), 0, eye, right, look, view, horizon, focal);
                // The sprite size is the focal length over 33 times the depth, capped at 5. With a
                // 1000 px view the focal length is 580, so a depth of 4 gives 4.39 and a depth of
                // 2 gives 8.79, capped to 5.
                float size = Math.Min(5, focal / (item.Item2 * 33));
                // The image is placed so 4 source pixels hang below the projected cell centre,
                // which sinks the base into the ground.
                g.DrawImage(scenery, new RectangleF(at.X - scenery.Width * size / 2, at.Y - (scenery.Height - 4) * size, scenery.Width * size, scenery.Height * size));
            }
            // The night tint is painted while the clip is still set, so it covers only the glass.
            if (Game.IsNight) using (SolidBrush moonlight = new SolidBrush(Color.FromArgb(112, 18, 26, 52))) g.FillRectangle(moonlight, view);
            g.Restore(saved);
            // The 18 px pen is centred on the frame edge, so half of its width overlaps the view
            // margin.
            using (Pen wall = new Pen(Artwork.ColorOf(6244405), 18)) g.DrawRectangle(wall, frame);
            using (Pen glass = new Pen(Artwork.ColorOf(11967083), 3)) g.DrawRectangle(glass, view);
            // Car steel is continuous below the recessed window opening.
            g.FillRectangle(BrushOf(5060906), ClientRectangle.Left, frame.Bottom + 8, ClientSize.Width, ClientSize.Height - frame.Bottom);
        }
        /// <summary>
        /// The passenger window's perspective: a world point at the given height is measured from
        /// the eye along look (the depth, at least 0.05) and along right, then both are scaled by
        /// focal / depth about the view's centre line and the horizon. The eye is 0.56 units high,
        /// so at 1180 × 720 the nearest admitted cell, 1.1 ahead, meets the bottom of the glass.
        /// </summary>
        private static PointF Project(PointF point, float height, PointF eye, PointF right, PointF look, Rectangle view, float horizon, float focal)
        {
            float dx = point.X - eye.X, dy = point.Y - eye.Y;
            float scale = focal / Math.Max(0.05f, dx * look.X + dy * look.Y);
            return new PointF(view.X + view.Width / 2f + (dx * right.X + dy * right.Y) * scale, horizon + (0.56f - height) * scale);
        }
        #endregion
        #region Baggage menus and task pages

        /// <summary>
        /// Choices offered at a coach stop: side jobs, ordinary passenger routes, freight and the village crossing.
        /// </summary>
        private IEnumerable<Tuple<string, Action>> CoachChoices()
        {
            // The order of yields defines the row order. Drawing and clicking each enumerate this
            // method, so game state must not change between a paint and the following click, or
            // the rows would shift.
            CoachStop stop = Game.CoachMenuStop;
            if (stop == CoachStop.EastBank && !Game.SurveyFinished)
                yield return new Tuple<string, Action>(new[] { "接委托 · 老桥守望", "支线发车 · 沿河巡桥", "交付六处桥段记录" }[Game.SurveyStep], Game.HandleSurvey);
            if (stop == CoachStop.Jinhe && Game.DinnerStep == 1)
                yield return new Tuple<string, Action>("支线发车 · 河港鲜货收运线", delegate { Game.BoardDinner(); });
            foreach (CoachRoute line in CoachRoutes.Outbound(stop))
            {
                // A fare of zero shows the prepaid-return label instead of a price.
                int fare = Game.CoachFare(line);
                string price = fare == 0 ? "食堂已付返程票" : SurvivalGame.MoneyText(fare);
                yield return new Tuple<string, Action>("普通客运  →  " + CoachRoutes.Name(line.To) + "   ·   " + line.Name + "   ·   " + price,
                    delegate { Game.BoardPassenger(line); });
            }
            int freight = Game.FreightAt(stop);
            // The freight branches form one else-if chain. A stage-0 order needs FreightAt to be
            // non-negative, stage 1 shows only at the order's Item1 stop and stage 2 only at its
            // Item2 stop. The village crossing appears only when no freight row did.
            if (Game.CargoStage == 0 && freight >= 0)
            {
                // Item4 is printed before the item's name, Item2 is the destination stop and Item5
                // is shown as money.
                var order = SurvivalGame.Freight[freight];
                yield return new Tuple<string, Action>("沿途货运 · " + order.Item4 + " " + ItemName(order.Item3) + " → " + CoachRoutes.Name(order.Item2) + " · " + SurvivalGame.MoneyText(order.Item5),
                    Game.FreightAction);
            }
            else if (Game.CargoStage == 1 && SurvivalGame.Freight[Game.CargoIndex].Item1 == stop)
                yield return new Tuple<string, Action>("已装车 · 发运货物", Game.FreightAction);
            else if (Game.CargoStage == 2 && SurvivalGame.Freight[Game.CargoIndex].Item2 == stop)
                yield return new Tuple<string, Action>("货运到站 · 签收领取酬金", Game.FreightAction);
            else if (stop == CoachStop.NorthFork && Game.VillageBridge == 2)
                yield return new Tuple<string, Action>("走新渡桥 · 前往木棉湿地 · " + SurvivalGame.MoneyText(Game.CoachFare(CoachRoutes.VillageCrossing)), delegate { Game.BoardVillageCrossing(); });
        }
        /// <summary>
        /// Menu rows start 116 px below the frame top, 46 px apart and 38 tall. Row 2 starts at
        /// Y+208.
        /// </summary>
        private Rectangle RouteRow(Rectangle frame, int index) { return new Rectangle(frame.X + 32, frame.Y + 116 + index * 46, frame.Width - 64, 38); }
        /// <summary>
        /// Task rows start 68 px down, 94 px apart and 85 tall, so three rows reach Y+341.
        /// </summary>
        private Rectangle TaskRow(Rectangle frame, int index) { return new Rectangle(frame.X + 24, frame.Y + 68 + index * 94, frame.Width - 48, 85); }
        /// <summary>
        /// The diary link sits bottom-left on the same line as the page button from TaskPages.
        /// </summary>
        private Rectangle DiaryLink(Rectangle frame) { return new Rectangle(frame.X + 24, frame.Bottom - 51, 150, 32); }

        /// <summary>
        /// Any index of 2 or more maps to Dinner.
        /// </summary>
        private JourneyKind TaskKind(int index)
        {
            return index == 0 ? JourneyKind.Chapter : (index == 1 ? JourneyKind.Survey : JourneyKind.Dinner);
        }

        /// <summary>
        /// While that row's journey is being ridden, the target follows the ride. It is the coach
        /// during the return phase and the flag while inspecting. Once every inspection is done it
        /// is the destination stop; otherwise it is the route point 4.5 units past the next
        /// inspection.
        /// </summary>
        private Point TaskLocation(int index)
        {
            if (Game.Journey == TaskKind(index))
            {
                if (Game.CoachPhase == CoachPhase.Return) return World.Cell(Game.CoachPosition);
                if (Game.CoachPhase == CoachPhase.Inspecting) return World.Cell(Game.InspectionPosition);
                if (Game.InspectionIndex >= Game.CoachRoute.Inspections.Length) return CoachRoutes.Stop(Game.CoachRoute.To);
                PointF ignored;
                return World.Cell(Game.CoachRoute.Sample(Game.CoachRoute.InspectionDistance(Game.InspectionIndex) + 4.5f, out ignored));
            }
            if (index == 0) return Game.ChapterRouteTarget;
            if (index == 1) return CoachRoutes.Stop(CoachStop.EastBank);
            // Dinner points to the Jinhe stop at step 1 and to house 25 at other steps.
            return Game.DinnerStep == 1 ? CoachRoutes.Stop(CoachStop.Jinhe) : VillageMap.Houses[25].Cell;
        }

        private void JourneyPageClick(Rectangle frame, Point mousePoint)
        {
            if (overlay == Overlay.Inspection)
            {
                // The two answers occupy menu rows 2 and 3, the same rows DrawJourneyPage paints.
                // Rows do not overlap, so at most one answer fires.
                for (int i = 0; i < 2; i++)
                    if (RouteRow(frame, i + 2).Contains(mousePoint))
                    {
                        if (Game.SignInspection(i)) SetOverlay(Overlay.None);
                        else packNotice = Game.Message;
                    }
                return;
            }
            if (overlay == Overlay.Tasks)
            {
                // The page button cycles taskPage through 0 to 4 and wraps from 4 back to 0.
                if (TaskPages(frame).Contains(mousePoint)) { taskPage = (taskPage + 1) % 5; return; }
                // A click not taken by the page-3/4 handler is next offered to the expansion rows
                // and then to the diary link.
                if (taskPage >= 3 && ClickMetroCityTasks(frame, mousePoint)) return;
                if (taskPage != 0 && ClickExpansionTasks(frame, mousePoint)) return;
                if (DiaryLink(frame).Contains(mousePoint)) { SetOverlay(Overlay.Journal); return; }
                for (int i = 0; i < 3; i++)
                    if (TaskRow(frame, i).Contains(mousePoint))
                    {
                        // On pages other than the first, a click on a first-page row is consumed
                        // and does nothing.
                        if (taskPage != 0) return;
                        Game.FollowJob(i == 0 ? TrackedJob.Chapter : (i == 1 ? TrackedJob.Survey : TrackedJob.Dinner));
                        Point target = TaskLocation(i);
                        focusedTask = target;
                        SetOverlay(Overlay.Map);
                        // The atlas origin puts the target 38 cells from the left edge and centred
                        // vertically, bounded by BoundedMap.
                        Game.AtlasOrigin = BoundedMap(target.X - 38f, target.Y - MapHeight / 2f);
                        return;
                    }
                return;
            }
            // The counter advances in the same order as drawing, so the click runs the action
            // shown in that row. A started journey closes the overlay; otherwise the game's
            // message is shown.
            int line = 0;
            foreach (Tuple<string, Action> choice in CoachChoices())
                if (RouteRow(frame, line++).Contains(mousePoint))
                {
                    choice.Item2();
                    if (Game.Journey != JourneyKind.None) SetOverlay(Overlay.None);
                    else packNotice = Game.Message;
                    return;
                }
        }

        private string RideStatus()
        {
            if (Game.CoachPhase == CoachPhase.Return) return "回到马车旁，与阿洛交互后继续行程。";
            if (Game.CoachPhase == CoachPhase.Inspecting) return "沿路走到青色查验旗旁交互 · " + Game.InspectionName;
            if (Game.CoachPhase == CoachPhase.Waiting) return "已停车，和阿洛交互下车 · " + Game.InspectionName;
            // The progress figure is truncated; 37.5 of 120 units shows 31%.
            return Game.CoachRoute.Name + "   ·   已行驶 " + (int)(100 * Game.CoachDistance / Game.CoachRoute.Length) + "%   ·   已办路检 " + Game.InspectionIndex + "/" + Game.CoachRoute.Inspections.Length;
        }

        private void DrawJourneyPage(Graphics g, Rectangle frame)
        {
            if (overlay == Overlay.Inspection)
            {
                Write(g, Game.InspectionName, labelFont, Gold, frame.X + 32, frame.Y + 75);
                string[] entry = Game.FieldEntry;
                g.DrawString(entry[0], labelFont, BrushOf(Cream), new RectangleF(frame.X + 32, frame.Y + 122, frame.Width - 64, 72f));
                // entry[0] is the prompt. The button at position CorrectEntry shows entry[1] and
                // the other shows entry[2].
                for (int i = 0; i < 2; i++) DrawMenuButton(g, RouteRow(frame, i + 2), entry[i == Game.CorrectEntry ? 1 : 2]);
                Write(g, packNotice, smallFont, Gold, frame.X + 32, frame.Bottom - 70);
                return;
            }
            if (overlay == Overlay.Coach)
            {
                Write(g, CoachRoutes.Name(Game.CoachMenuStop) + "站   ·   车夫阿洛", labelFont, Cream, frame.X + 32, frame.Y + 72);
                int line = 0;
                foreach (Tuple<string, Action> choice in CoachChoices())
                    DrawMenuButton(g, RouteRow(frame, line++), choice.Item1);
                if (packNotice.Length > 0) Write(g, packNotice, smallFont, Gold, frame.X + 32, frame.Bottom - 56);
                return;
            }
            // Labels exist for pages 0 to 3, and page 4 shows the return-to-first-page label.
            DrawMenuButton(g, TaskPages(frame), taskPage >= 0 && taskPage < 4
                ? new[] { "下一页 · 第二章", "下一页 · 沿途委托", "下一页 · 地铁沿线", "下一页 · 夜场人物" }[taskPage]
                : "返回第一章");
            // Pages 3 and 4 use the metro city list, and pages 1 and 2 use the expansion list.
            if (taskPage >= 3) { DrawMetroCityTasks(g, frame); return; }
            if (taskPage != 0) { DrawExpansionTasks(g, frame); return; }
            for (int i = 0; i < 3; i++)
            {
                Rectangle row = TaskRow(frame, i);
                // The step indexes the text arrays below: survey steps 0 to 3 and dinner steps 0
                // to 4.
                int status = i == 0 ? Game.FieldStep : (i == 1 ? Game.SurveyStep : Game.DinnerStep);
                bool finished = i == 0 ? Game.ChapterFinished : (i == 1 ? Game.SurveyFinished : Game.DinnerFinished);
                string title = i == 0 ? Game.ChapterTitle : "支线 · " + (i == 1 ? Game.SurveyTitle : Game.DinnerTitle);
                string text = i == 0 ? Game.ChapterOrder : i == 1 ? new[] {
                    "到河东驿村马车站找阿洛，领取巡桥记录册。",
                    "从河东搭巡桥车，沿河检查六处桥段。",
                    "回河东车站，将巡检记录交给阿洛。",
                    "六处桥段已经归档，已领取三捆绳索。"}[status] : new[] {
                    "到锦河城工人街食堂，在柜台向师傅打听夜班晚餐。",
                    "到锦河站找阿洛，搭鲜货车去河东收鱼。",
                    "鱼篓已到河东。搭普通客运回锦河，在工人街食堂烤鱼。",
                    "在食堂柜台交餐，领取工坊帆布。",
                    "夜班工人已吃上热鱼，食堂送来了两卷帆布。"}[status];
                // While that row's journey is being ridden, live ride status replaces the step
                // text.
                if (Game.Journey == TaskKind(i)) text = RideStatus();
                Panel(g, row, row.Contains(mouse) ? 6309687 : 5060908, finished ? 8754291 : 9728589);
                Write(g, title, labelFont, Cream, row.X + 14, row.Y + 8);
                Write(g, (finished ? "已完成" : status == 0 ? "待领取" : "进行中") + "   ·   地图定位", smallFont, Gold, row.Right - 138, row.Y + 12);
                g.DrawString(text, smallFont, BrushOf(Cream), new RectangleF(row.X + 14, row.Y + 42, row.Width - 28, 38f));
            }
            DrawMenuButton(g, DiaryLink(frame), "翻阅旅行日记");
        }

        /// <summary>
        /// Platforms for stops 0 to 5 are marked only if they fall inside the field. The ring is
        /// drawn only for a task focused from the first page.
        /// </summary>
        private void DrawCoachMap(Graphics g, Rectangle field, Point origin)
        {
            for (int i = 0; i < CoachRoutes.MaxStops; i++)
            {
                PointF p = SurveyPoint(field, origin, World.Middle(Game.Map.CoachPlatform((CoachStop)i)));
                if (field.Contains(Point.Round(p))) g.FillRectangle(BrushOf(14918750), p.X - 3, p.Y - 3, 6, 6);
            }
            if (!focusedTask.HasValue) return;
            PointF target = SurveyPoint(field, origin, World.Middle(focusedTask.Value));
            if (!field.Contains(Point.Round(target))) return;
            using (Pen white = new Pen(Artwork.ColorOf(16764760), 2)) g.DrawEllipse(white, target.X - 9, target.Y - 9, 18, 18);
            Write(g, "任务目标", smallFont, Cream, target.X + 9, target.Y + 7);
        }

        private Rectangle TaskPages(Rectangle f) { return new Rectangle(f.Right - 190, f.Bottom - 51, 162, 32); }

        /// <summary>
        /// Page 1 yields shutdown, mine and den. Other pages yield bridge, cargo and rest. An index
        /// of 2 or more gives the third entry.
        /// </summary>
        private Tuple<string, string, TrackedJob> ExpansionTask(int index)
        {
            if (taskPage == 1)
            {
                if (index == 0) return new Tuple<string, string, TrackedJob>("第二章 · 锦河停工", Game.ShutdownOrder, TrackedJob.Shutdown);
                if (index == 1) return new Tuple<string, string, TrackedJob>("废弃矿区与地下水道", Game.MineOrder, TrackedJob.Mine);
                // DenProgress 5 or above falls through to the final text.
                string lead = Game.DenProgress == 0 ? "从北岔巡林人打听兽迹，走到标注附近按追踪键。" :
                    Game.DenProgress == 1 || Game.DenProgress == 2 ? "找到下一处兽迹并辨认方向。" :
                    Game.DenProgress == 3 ? "到北坡巢穴白天观察，或在夜里潜行靠近。" :
                    Game.DenProgress == 4 ? "向北岔巡林人报告巢穴方位。" : "巡林人已调整夜间巡逻路线。";
                return new Tuple<string, string, TrackedJob>("北岔兽巢", lead, TrackedJob.Den);
            }
            if (index == 0)
                return new Tuple<string, string, TrackedJob>("北岔旧渡桥", Game.VillageBridge == 2 ? "渡桥已修复并开放通行。" : "到北岔东边桥头接单，交 6 木材、2 绳索。", TrackedJob.Bridge);
            if (index == 1)
                return new Tuple<string, string, TrackedJob>("马车货运", Game.CargoStage == 0 ? "在河东、锦河、木棉或剑麻坡找阿洛查看沿途货运。" : Game.CargoStage == 1 ? "和阿洛确认发车，随货物到达目的地。" : "向到站车夫交付货物，领取酬金。", TrackedJob.Cargo);
            return new Tuple<string, string, TrackedJob>("木棉驿站补给点", Game.RestLevel == 2 ? "扩建完成，寄存与补给交易已开放。" : "修好旧驿站，在修缮面板建补给点并继续扩建。", TrackedJob.Rest);
        }

        private bool ClickExpansionTasks(Rectangle frame, Point at)
        {
            for (int i = 0; i < 3; i++)
                if (TaskRow(frame, i).Contains(at))
                {
                    Game.FollowJob(ExpansionTask(i).Item3);
                    // The map opens only if FollowJob produced a route target, but the click is
                    // consumed either way.
                    if (Game.RouteTarget.HasValue) { Point target = Game.RouteTarget.Value; SetOverlay(Overlay.Map); Game.AtlasOrigin = BoundedMap(target.X - 38f, target.Y - MapHeight / 2f); }
                    return true;
                }
            return false;
        }

        private void DrawExpansionTasks(Graphics g, Rectangle frame)
        {
            for (int i = 0; i < 3; i++)
            {
                Tuple<string, string, TrackedJob> task = ExpansionTask(i);
                Rectangle row = TaskRow(frame, i);
                // A row counts as active only when its job is tracked and a route target exists.
                bool active = Game.Tracked == task.Item3 && Game.RouteTarget.HasValue;
                Panel(g, row, row.Contains(mouse) ? 6309687 : 5060908, active ? 10401927 : 9728589);
                Write(g, task.Item1, labelFont, Cream, row.X + 14, row.Y + 8);
                Write(g, active ? "导航中" : "点击导航", smallFont, Gold, row.Right - 97, row.Y + 12);
                g.DrawString(task.Item2, smallFont, BrushOf(Cream), new RectangleF(row.X + 14, row.Y + 42, row.Width - 28, 38f));
            }
            DrawMenuButton(g, DiaryLink(frame), "翻阅旅行日记");
        }
        #endregion
        #region Survival catalogues, bank, and wallet
        /// <summary>
        /// Two columns of six rows: i/6 picks the column and i%6 the row. For example, i = 7 lands
        /// in column 1, row 1, at Y+139.
        /// </summary>
        private Rectangle ShopRow(Rectangle frame, int i)
        { return new Rectangle(frame.X + 26 + i / 6 * (frame.Width / 2 - 4), frame.Y + 92 + i % 6 * 47, frame.Width / 2 - 43, 41); }
        /// <summary>
        /// Buy is at the right end and sell just left of it, with a 5 px gap between them.
        /// </summary>
        private static Rectangle ShopBuy(Rectangle row) { return new Rectangle(row.Right - 66, row.Y + 6, 61, 28); }
        private static Rectangle ShopSell(Rectangle row) { return new Rectangle(row.Right - 132, row.Y + 6, 61, 28); }
        private Rectangle WalletArea { get { return new Rectangle(20, 17, 190, 59); } }

        /// <summary>
        /// 1234 cents shows "$12" with "34" raised beside it. The panel is at least 105 px wide, or
        /// the dollar text width plus 39.
        /// </summary>
        private void DrawWallet(Graphics g)
        {
            int cents = Game.Cents;
            string dollars = "$" + (cents / 100);
            float width = g.MeasureString(dollars, titleFont).Width;
            Rectangle area = new Rectangle(WalletArea.X, WalletArea.Y, Math.Max(105, (int)width + 39), WalletArea.Height);
            Panel(g, area, InkColor, 10911826);
            Write(g, dollars, titleFont, Cream, area.X + 9, area.Y + 14);
            Write(g, (cents % 100).ToString("00"), smallFont, Gold, area.X + 6 + width, area.Y + 9);
        }
        private Item[] ShopItems()
        {
            // Outside the rest shop, metro counter goods come first, then the current room's
            // district goods (Id -1 with no room), then the general trade goods.
            if (overlay != Overlay.RestShop) return Game.MetroCounterGoods ?? RailDistrict.Goods(Game.Room?.Id ?? -1) ?? SurvivalGame.TradeGoods;
            return DepotGoods;
        }
        #endregion
        /// <summary>
        /// Supply order rows start 304 px below the frame top, 43 px apart and 34 tall.
        /// </summary>
        private System.Drawing.Rectangle SupplyOrderRow(System.Drawing.Rectangle f, int index)
        { return new System.Drawing.Rectangle(f.X + 26, f.Y + 304 + index * 43, f.Width - 52, 34); }
    }
}
