/*
 * Draws and handles clicks for the metro side activities: the card and odd/even dice tables, the
 * follow-the-tune music game, rumours, room rental, the station info desk and the night-regulars
 * board. It also draws the three-row city task list and the underground rooms themselves: station
 * hall, casino, music house and, through other draw calls, platform and old line. Drawing and
 * clicking share one layout. Each Draw method and its Click counterpart place buttons with the
 * same ActivityChoice, DiceStakeButton and SongNoteButton rectangles, so a drawn button and its
 * click zone always match. Click handlers change game state and copy Game.Message into packNotice,
 * which the next draw prints at the foot of the panel. Form fields such as dice, diceRolledAt,
 * metroSong, songBeat, playedBeat and songDemo carry the animation and music state between frames.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Paints the panel for the current Game.Activity inside frame f. Cases that return early
        /// (an active card hand, music) skip the packNotice line at the bottom. Cases that break
        /// fall through to it.
        /// </summary>
        private void DrawMetroActivity(Graphics g, Rectangle f)
        {
            switch (Game.Activity) {
                case ActivityKind.CasinoCards:
                    // While a hand is in progress the card table replaces the stake menu entirely.
                    // The stake buttons only appear when no hand exists.
                    if (Game.CasinoCards != null) {
                        DrawCardTable(g, f, Game.CasinoCards, true);
                        return;
                    }
                    Write(g, "用游戏内零钱下注。赢取等额奖金，平局退款，离桌视为弃牌。", smallFont, Gold,
                          f.X + 28, f.Y + 73);
                    for (int i = 0; i < MetroCommerce.Stakes.Length; i++)
                        DrawMenuButton(g, ActivityChoice(f, i),
                                       "发牌 · 下注 " + SurvivalGame.MoneyText(MetroCommerce.Stakes[i]));
                    break;
                case ActivityKind.CasinoDice:
                    Write(g, "猜两枚骰子点数总和是单数还是双数。猜中净赢等额下注。",
                          smallFont, Gold, f.X + 28, f.Y + 73);
                    for (int i = 0; i < MetroCommerce.Stakes.Length; i++)
                        DrawMenuButton(g, DiceStakeButton(f, i),
                                       (diceStake == i ? "已选 · " : "") +
                                       SurvivalGame.MoneyText(MetroCommerce.Stakes[i]));
                    // dice.First stays 0 until the first accepted roll, so no dice are drawn
                    // before the player has played.
                    if (dice.First > 0) {
                        // For 0.44 seconds after a roll the faces flicker. Multiplying the clock
                        // by two different rates (34 and 47) makes the two dice change out of
                        // step. The real values and the odd/even result appear only once rolling
                        // is false.
                        bool rolling = animationClock - diceRolledAt < 0.44f;
                        int showFirst = rolling ? 1 + (int)(animationClock * 34f) % 6 : dice.First;
                        int showSecond = rolling ? 1 + (int)(animationClock * 47f) % 6 : dice.Second;
                        DrawDiceFace(g, f.X + f.Width / 2 - 88, f.Y + 186, showFirst);
                        DrawDiceFace(g, f.X + f.Width / 2 + 18, f.Y + 186, showSecond);
                        // The parity label uses the displayed sum. It is drawn only when not
                        // rolling, so it always matches the real roll: 3 and 4 gives 7, which is
                        // odd.
                        if (!rolling) Write(g, "共 "+(showFirst + showSecond)+" 点 · "
                                            + ((showFirst + showSecond) % 2 == 0 ? "双" : "单"),
                                            labelFont, Gold, f.X + f.Width / 2 - 42, f.Y + 269);
                    }
                    // Slots 4 and 5 sit below the stake row. The click handler maps slot 4 to odd
                    // and slot 5 to even.
                    DrawMenuButton(g, ActivityChoice(f, 4), "押单");
                    DrawMenuButton(g, ActivityChoice(f, 5), "押双");
                    break;
                case ActivityKind.MetroMusic:
                    DrawMetroMusic(g, f);
                    return;
                case ActivityKind.MetroRumors:
                    Write(g, "选一条消息可记入旅行日记，并把地点标到地图。", smallFont, Gold,
                          f.X + 28, f.Y + 73);
                    // Rumour rows take slots from 0 upward, and slot 3 is used for the musician's
                    // button drawn next.
                    for (int i = 0; i < MetroCommerce.Rumors.Length; i++) {
                        var r = MetroCommerce.Rumors[i];
                        Rectangle row = ActivityChoice(f, i);
                        DrawMenuButton(g, row, r.Title + " · " + r.Body);
                    }
                    DrawMenuButton(g, ActivityChoice(f, 3), "与乐师交谈 · 夜场人物委托");
                    break;
                case ActivityKind.MetroRooms:
                    Write(g, "夜间可租客房休息到清晨，恢复体力和最多 25 点生命。", smallFont,
                          Gold, f.X + 28, f.Y + 73);
                    // The discount tag appears once night reputation reaches 2. The price text
                    // itself comes from Game.MetroRoomPrice, so the number shown is whatever the
                    // game computes.
                    DrawMenuButton(g, ActivityChoice(f, 0), "租客房 · " +
                                   SurvivalGame.MoneyText(Game.MetroRoomPrice) +
                                   (Game.MetroNightReputation >= 2 ? " · 熟客优惠" : ""));
                    break;
                case ActivityKind.MetroInfo:
                    Write(g, Game.MetroStatus(), labelFont, Gold, f.X + 28, f.Y + 69);
                    g.DrawString(Game.MetroBagOrder, labelFont, BrushOf(Cream),
                                 new RectangleF(f.X + 28, f.Y + 119, f.Width - 56, 43));
                    // Bag stages 0 to 3 are the open steps and 4 means finished, matching
                    // MetroCityTask's Done test. The step button appears only when the player's
                    // world cell equals the task target. Elsewhere the same slot offers to mark
                    // the route instead.
                    if (Game.MetroBagStage < 4 &&
                        Game.MetroBagTarget == World.Cell(Game.Player))
                        DrawMenuButton(g, ActivityChoice(f, 2),
                                       Game.MetroBagStage == 0 ? "与找药包的阿川交谈" :
                                       Game.MetroBagStage == 1 ? "翻查末班车发车记录" :
                                       Game.MetroBagStage == 2 ? "从失物柜领取药包" :
                                       "把药包转交给药草铺");
                    else if (Game.MetroBagStage < 4)
                        DrawMenuButton(g, ActivityChoice(f, 2), "在地图上标出失物委托地点");
                    // The soup delivery shows only at station 5 while night job 2 is in state 1,
                    // and it shares slot 3 with the click handler's check.
                    if (Game.MetroStation == 5 && Game.MetroNightJob(2) == 1)
                        DrawMenuButton(g, ActivityChoice(f, 3), "夜宵铺最后一单 · 交付热汤");
                    break;
                case ActivityKind.MetroRegulars:
                    Write(g, "夜场声望 " + Game.MetroNightReputation +
                          " / 3 · 完成两件委托后，青音楼客房享熟客价。", smallFont, Gold,
                          f.X + 28, f.Y + 73);
                    // Night job states read as 0 not taken, 3 done, and anything else (1 or 2) in
                    // progress.
                    for (int i = 0; i < MetroCitySites.NightJobs.Length; i++) {
                        var info = Game.MetroNightTask(i);
                        string stage = Game.MetroNightJob(i) == 3 ? "已完成" :
                            Game.MetroNightJob(i) == 0 ? "待领取" : "进行中";
                        DrawMenuButton(g, ActivityChoice(f, i),
                                       MetroCitySites.NightJobs[i] + " · " + stage +
                                       " · " + info.Hint);
                    }
                    // The two evidence buttons use slots 3 and 4, so they are only reachable while
                    // ShowDiceEvidence holds. The same test guards their click handling.
                    if (ShowDiceEvidence()) {
                        DrawMenuButton(g, ActivityChoice(f, 3), "提供证据 · 摇骰人袖口藏着备用骰子");
                        DrawMenuButton(g, ActivityChoice(f, 4), "提出怀疑 · 连续出现相同点数");
                    }
                    break;
            }
            Write(g, packNotice, smallFont, Cream, f.X + 28, f.Bottom - 44);
        }

        /// <summary>
        /// Mirrors DrawMetroActivity: each case tests the same rectangles that were drawn and
        /// forwards the hit to Game. Cases that return early also skip the packNotice refresh at
        /// the end.
        /// </summary>
        private void ClickMetroActivity(Rectangle f, Point at)
        {
            switch (Game.Activity) {
                case ActivityKind.CasinoCards:
                    if (Game.CasinoCards != null) {
                        // The nav buttons change meaning once the hand is over. Nav 0 acts as the
                        // true action during play and leaves the hand when finished. Nav 1 is the
                        // false action during play and closes the overlay when finished.
                        if (ActivityNav(f, 0).Contains(at))
                            if (Game.CasinoCards.Finished) Game.LeaveCasinoHand();
                            else Game.CasinoCardAction(true);
                        else if (ActivityNav(f, 1).Contains(at))
                            if (Game.CasinoCards.Finished) { SetOverlay(Overlay.None); return; }
                            else Game.CasinoCardAction(false);
                    }
                    else
                        for (int i = 0; i < MetroCommerce.Stakes.Length; i++)
                            if (ActivityChoice(f, i).Contains(at)) Game.StartCasinoHand(MetroCommerce.Stakes[i]);
                    break;
                case ActivityKind.CasinoDice:
                    // Choosing a stake only records its index, and diceStake then picks the stake
                    // for the next bet.
                    for (int i = 0; i < MetroCommerce.Stakes.Length; i++)
                        if (DiceStakeButton(f, i).Contains(at)) diceStake = i;
                    // i is 0 for slot 4 (odd) and 1 for slot 5 (even), so the second argument is
                    // true for an odd guess. Clicks during the 0.44-second roll animation are
                    // ignored, so a bet cannot be placed mid-animation.
                    for (int i = 0; i < 2; i++)
                        if (ActivityChoice(f, 4 + i).Contains(at) &&
                            animationClock - diceRolledAt >= .44f) {
                            var roll = Game.PlayCasinoDice(MetroCommerce.Stakes[diceStake], i == 0);
                            // A roll is kept only when First is positive. Otherwise the previous
                            // dice stay on screen and only the game message changes.
                            if (roll.First > 0) { dice = roll; diceRolledAt = animationClock; }
                        }
                    break;
                case ActivityKind.MetroMusic:
                    for (int i = 0; i < MetroCommerce.Songs.Length; i++) {
                        // Clicking a song title restarts the demonstration from beat 0. playedBeat
                        // of -1 makes TickMetroMusic play beat 0 on its next tick, and the
                        // player's progress is cleared.
                        if (DiceStakeButton(f, i).Contains(at)) {
                            metroSong = i; songBeat = 0; playedBeat = -1; songDemo = true;
                            songStartedAt = animationClock; songFeedback = "";
                            return;
                        }
                        // Note keys respond only after a song is chosen and its demonstration has
                        // ended.
                        if (SongNoteButton(f, i).Contains(at) && metroSong >= 0 && !songDemo)
                            PlayMetroNote(i);
                    }
                    return;
                case ActivityKind.MetroRumors:
                    // The musician's button leaves the rumour list for the regulars board. It
                    // returns early because it shows a new panel rather than producing a message.
                    if (ActivityChoice(f, 3).Contains(at)) {
                        Game.OpenActivity(ActivityKind.MetroRegulars);
                        return;
                    }
                    for (int i = 0; i < MetroCommerce.Rumors.Length; i++)
                        if (ActivityChoice(f, i).Contains(at)) Game.HearMetroRumor(i);
                    break;
                case ActivityKind.MetroRooms:
                    if (ActivityChoice(f, 0).Contains(at)) Game.RestAtMetroVenue();
                    break;
                case ActivityKind.MetroInfo:
                    // Only one of the two bag actions runs: advance when standing on the target
                    // cell, otherwise route to it. The player's position at click time decides
                    // which.
                    if (Game.MetroBagStage < 4 && ActivityChoice(f, 2).Contains(at))
                        if (Game.MetroBagTarget == World.Cell(Game.Player)) Game.AdvanceMetroBag();
                        else Game.MarkManualRoute(Game.MetroBagTarget);
                    if (Game.MetroStation == 5 && Game.MetroNightJob(2) == 1 && ActivityChoice(f, 3).Contains(at))
                        Game.ActOnMetroNightJob(2);
                    break;
                case ActivityKind.MetroRegulars:
                    if (ShowDiceEvidence()) {
                        if (ActivityChoice(f, 3).Contains(at)) Game.ReportDiceEvidence(true);
                        else if (ActivityChoice(f, 4).Contains(at)) Game.ReportDiceEvidence(false);
                    }
                    for (int i = 0; i < MetroCitySites.NightJobs.Length; i++)
                        if (ActivityChoice(f, i).Contains(at)) Game.ActOnMetroNightJob(i);
                    break;
            }
            // Copies the game's latest message so the next draw shows the result of this click.
            packNotice = Game.Message;
        }
        /// <summary>
        /// True only while night job 1 is in state 2, the player is in the casino, and the walker
        /// is close to the casino host.
        /// </summary>
        private bool ShowDiceEvidence() =>
            Game.MetroNightJob(1) == 2 && Game.MetroVenueRoom == MetroVenue.Casino &&
            MetroLayout.Close(Game.MetroWalker, MetroCitySites.CasinoHost);

        /// <summary>
        /// One of three equal columns across the frame with 28-pixel margins. Stride (Width-56)/3
        /// is wider than width (Width-74)/3, leaving a gap between columns. For a 620-wide frame
        /// the stride is 188 and the width 182, so column 2 starts at X+404.
        /// </summary>
        private static Rectangle DiceStakeButton(Rectangle f, int i) =>
            new Rectangle(f.X + 28 + i * ((f.Width - 56) / 3), f.Y + 110,
                          (f.Width - 74) / 3, 38);

        /// <summary>
        /// Same three columns as DiceStakeButton but lower and taller, so the note keys line up
        /// under the song titles.
        /// </summary>
        private static Rectangle SongNoteButton(Rectangle f, int i) =>
            new Rectangle(f.X + 28 + i * ((f.Width - 56) / 3), f.Y + 263,
                          (f.Width - 74) / 3, 62);

        /// <summary>
        /// Draws a 70-pixel die with standard pips built up by rules. An odd value adds the centre
        /// pip, 2 or more adds one diagonal, 4 or more adds the other diagonal, and 6 adds the two
        /// middle-side pips. For example, 5 gives the centre plus four corners, and 3 gives the
        /// centre plus one diagonal.
        /// </summary>
        private void DrawDiceFace(Graphics g, int x, int y, int value)
        {
            var face = new Rectangle(x, y, 70, 70);
            Panel(g, face, 0xE8D19E, 0xA18152);
            if (value % 2 == 1) DrawMapDot(g, new PointF(x + 35f, y + 35f), 0x4C352A, 4.7f);
            if (value >= 2) {
                DrawMapDot(g, new PointF(x + 16f, y + 16f), 0x4C352A, 4.7f);
                DrawMapDot(g, new PointF(x + 54f, y + 54f), 0x4C352A, 4.7f);
            }
            if (value >= 4) {
                DrawMapDot(g, new PointF(x + 16f, y + 54f), 0x4C352A, 4.7f);
                DrawMapDot(g, new PointF(x + 54f, y + 16f), 0x4C352A, 4.7f);
            }
            if (value == 6) {
                DrawMapDot(g, new PointF(x + 16f, y + 35f), 0x4C352A, 4.7f);
                DrawMapDot(g, new PointF(x + 54f, y + 35f), 0x4C352A, 4.7f);
            }
        }

        /// <summary>
        /// Called every frame. It plays the demonstration notes only while the music panel is open
        /// and a demo is running.
        /// </summary>
        private void TickMetroMusic()
        {
            if (!songDemo || overlay != Overlay.Activities ||
                Game.Activity != ActivityKind.MetroMusic) return;
            // The beat index comes from elapsed time divided by NoteLength. At 2.5 note lengths
            // after the start, the beat is 2.
            int beat = (int)((animationClock - songStartedAt) / NoteLength);
            var notes = MetroCommerce.Songs[metroSong].Notes;
            // Once every note has played, the demo ends and control passes to the player, whose
            // clicks go to PlayMetroNote.
            if (beat >= notes.Length) {
                songDemo = false;
                songFeedback = "轮到你了，按刚才的顺序点击三个音键。";
                return;
            }
            // Many frames fall within one beat. The playedBeat check makes each note sound once.
            if (beat == playedBeat) return;
            playedBeat = beat;
            Audio.PlayMusicNote(notes[beat]);
        }

        /// <summary>
        /// Checks one played note against the song at position songBeat. A wrong note sends
        /// progress back to the first beat. A right note advances it.
        /// </summary>
        private void PlayMetroNote(int note)
        {
            var notes = MetroCommerce.Songs[metroSong].Notes;
            // After completion songBeat equals the length, so further clicks return here and
            // CompleteMetroSong is never called twice for one run.
            if (songBeat >= notes.Length) return;
            Audio.PlayMusicNote(note);
            if (notes[songBeat] != note) {
                songBeat = 0;
                songFeedback = "这拍没对上。从第一拍重新跟奏，或点击曲名重听。";
                return;
            }
            songBeat++;
            songFeedback = "已跟上 " + songBeat + " / " + notes.Length + " 拍";
            if (songBeat == notes.Length) {
                Game.CompleteMetroSong(metroSong);
                songFeedback = "合奏完成 · " + MetroCommerce.Songs[metroSong].Title;
            }
        }

        /// <summary>
        /// Labels of the three note keys, in Audio.PlayMusicNote order: 0 is G4, 1 is B4 and 2 is D5,
        /// which are 宫, 角 and 徵 of a scale on G.
        /// </summary>
        private static readonly string[] NoteNames = { "宫", "角", "徵" };

        /// <summary>
        /// Draws the song list, a row of progress dots and the note keys for the selected song.
        /// During the demo playedBeat drives the highlight, and afterwards songBeat does.
        /// </summary>
        private void DrawMetroMusic(Graphics g, Rectangle f)
        {
            Write(g, "选一首曲子，看乐师依次点亮音键。演奏结束后照顺序跟奏。",
                  smallFont, Gold, f.X + 28, f.Y + 73);
            for (int i = 0; i < MetroCommerce.Songs.Length; i++)
                DrawMenuButton(g, DiceStakeButton(f, i), MetroCommerce.Songs[i].Title +
                               ((Game.CompletedMetroSongs & (1 << i)) != 0 ? " · 已合奏" : ""));
            if (metroSong < 0) return;
            var notes = MetroCommerce.Songs[metroSong].Notes;
            int lit = songDemo ? playedBeat : songBeat;
            // Dots before lit are done, the dot at lit is current, and later ones are pending.
            // With lit at -1 at the very start of a demo, every dot is pending.
            for (int i = 0; i < notes.Length; i++)
                DrawMapDot(g, new PointF(f.X + 53 + i * 26, f.Y + 208),
                           i < lit ? 0xB3D299 : i == lit ? Gold : 0x725B44, 5.5f);
            for (int i = 0; i < NoteNames.Length; i++) {
                var b = SongNoteButton(f, i);
                // A key lights while the demo note at playedBeat is that key's index, so the
                // player sees which key to repeat.
                bool active = songDemo && playedBeat >= 0 && notes[playedBeat] == i;
                Panel(g, b, active ? 0x908064 : 0x574136, active ? 0xFFDF88 : 0xA5805B);
                CenterText(g, NoteNames[i], labelFont, Cream, b, 18);
            }
            Write(g, songDemo ? "乐师示范中…" : songFeedback, labelFont, Gold,
                  f.X + 28, f.Bottom - 76);
        }
        /// <summary>
        /// Supplies the three task rows. On page 4 they are night jobs 0 to 2, read from NightJobs
        /// and the game's night tasks. On other pages they are the bag errand, the station repair
        /// and the old-line drainage, each with a map dot and a done flag.
        /// </summary>
        private (string Target, string Reason, Point Dot, bool Done) MetroCityTask(int index)
        {
            if (taskPage == 4) {
                var job = Game.MetroNightTask(index);
                return (MetroCitySites.NightJobs[index], job.Hint, job.Target,
                        Game.MetroNightJob(index) == 3);
            }
            switch (index) {
                case 0: return ("雨夜失物", Game.MetroBagOrder, Game.MetroBagTarget,
                                Game.MetroBagStage == 4);
                case 1: return ("南渠桥站抢修", Game.MetroRepairOrder,
                                Game.MetroRepairTarget, Game.MetroRepairCompleted);
                default: return ("停用旧线",
                        Game.OldLineDrained ? "排水已恢复，南坊与南渠可以从地下步行往返。" :
                        "从南坊市场站或南渠桥站 B1 的检修门下楼，带上提灯。",
                        SouthDistrict.Stops[2], Game.OldLineDrained);
            }
        }

        /// <summary>
        /// Returns true when a task row was hit, so the caller can treat the click as handled even
        /// if the task is already done.
        /// </summary>
        private bool ClickMetroCityTasks(Rectangle frame, Point at)
        {
            for (int i = 0; i < 3; i++)
                if (TaskRow(frame, i).Contains(at)) {
                    var task = MetroCityTask(i);
                    if (task.Done) return true;
                    focusedTask = task.Dot;
                    Game.MarkManualRoute(task.Dot);
                    SetOverlay(Overlay.Map);
                    // Centres the atlas on the task dot by subtracting half the map size, and
                    // BoundedMap keeps the result inside the map limits.
                    Game.AtlasOrigin = BoundedMap(task.Dot.X - MapWidth / 2f,
                                                  task.Dot.Y - MapHeight / 2f);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Draws the same three rows that ClickMetroCityTasks hit-tests. Rows darken under the
        /// mouse, and done rows get a different border.
        /// </summary>
        private void DrawMetroCityTasks(Graphics g, Rectangle frame)
        {
            for (int i = 0; i < 3; i++) {
                var task = MetroCityTask(i);
                var row = TaskRow(frame, i);
                Panel(g, row, row.Contains(mouse) ? 0x604737 : 0x4D392C,
                      task.Done ? 0x859473 : 0x94724D);
                Write(g, task.Target, labelFont, Cream, row.X + 14, row.Y + 8);
                Write(g, task.Done ? "已完成" : "点击导航", smallFont, Gold,
                      row.Right - 97, row.Y + 12);
                g.DrawString(task.Reason, smallFont, BrushOf(Cream),
                             new RectangleF(row.X + 14, row.Y + 42, row.Width - 28, 38));
            }
            DrawMenuButton(g, DiaryLink(frame), "翻阅旅行日记");
        }
        /// <summary>
        /// Lays out an 18 by 10 cell room as large as the window allows, with 100 and 150 pixels of
        /// horizontal and vertical margin. In a 1280 by 800 client the candidates are 65.6 and 65,
        /// so the cell size is 65 and the floor is 1170 by 650 at (55, 75).
        /// </summary>
        private void DrawMetroStation(Graphics g)
        {
            g.Clear(Artwork.ColorOf(0x1E2625));
            float cell = Math.Min((ClientSize.Width - 100f) / 18f,
                (ClientSize.Height - 150f) / 10f);
            RectangleF floor = new RectangleF((ClientSize.Width - 18f*cell)/2,
                (ClientSize.Height - 10f*cell)/2, 18f*cell, 10f*cell);
            Panel(g, Rectangle.Round(RectangleF.Inflate(floor, 9, 9)), 0x52625B, 0x958565);
            // Saves the graphics state before clipping so the room art cannot spill outside the
            // floor. Restore at the end undoes the clip for later drawing.
            GraphicsState state = g.Save();
            g.SetClip(floor);
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 18; x++) {
                    var r = new RectangleF(floor.X + x*cell, floor.Y + y*cell, cell, cell);
                    g.FillRectangle(BrushOf((x+y) % 2 == 0 ? 0x8A8570 : 0x827E6A), r);
                    g.FillRectangle(BrushOf(0x6D6E60), r.X, r.Y, r.Width, 1f);
                    g.FillRectangle(BrushOf(0x6D6E60), r.X, r.Y, 1f, r.Height);
                }
            // Chooses the room from the venue first, then the platform flag. Only the plain
            // station venue can show the hall or the platform.
            if (Game.MetroVenueRoom == MetroVenue.OldLine)
                DrawMetroOldLine(g, floor, cell);
            else if (Game.MetroVenueRoom != MetroVenue.None)
                DrawMetroVenue(g, floor, cell);
            else if (Game.InMetroPlatform) DrawMetroPlatform(g, floor, cell);
            else DrawMetroHall(g, floor, cell);
            PointF walker = RoomPoint(floor, cell, Game.MetroWalker);
            // Frame 0 is the idle pose. While moving, the frame cycles through 1 to 4 as
            // walkDistance grows, about one step per 0.42 units walked.
            Bitmap player = PlayerSprite(moving ? 1 + (int)(walkDistance * 2.4f) % 4 : 0);
            float scale = cell * .037f;
            // The sprite is centred horizontally on the walker point. Its bottom, less 3 pixels,
            // sits on the point, so the feet touch the floor position.
            g.DrawImage(player, new RectangleF(walker.X - player.Width * scale * .5f,
                walker.Y - (player.Height - 3) * scale,
                player.Width * scale, player.Height * scale));
            // On the old line the darkness is drawn after the player and uses the player's point,
            // so it covers everything except the area around them.
            if (Game.MetroVenueRoom == MetroVenue.OldLine)
                DrawOldLineDarkness(g, floor, walker, cell);
            g.Restore(state);
        }
        /// <summary>
        /// Draws the B1 hall. Room coordinates in cells are mapped to pixels through the local At
        /// helper.
        /// </summary>
        private void DrawMetroHall(Graphics g, RectangleF floor, float cell)
        {
            PointF At(PointF p) => RoomPoint(floor, cell, p);
            g.FillRectangle(BrushOf(0x3B534B), floor.X, floor.Top, floor.Width, .87f*cell);
            var title = new Rectangle((int)(floor.Left+5*cell), (int)(floor.Top+.14f*cell),
                (int)(8*cell), (int)(.65f*cell));
            Panel(g, title, 0x234239, 0x8CA492);
            CenterText(g, "B1  站厅  ·  " + SouthDistrict.Names[Game.MetroStation],
                       smallFont, Cream, title, 2);
            g.FillRectangle(BrushOf(0x3F625B), floor.Left, floor.Top + 4.75f*cell,
                floor.Width, .3f*cell);
            var sign = Rectangle.Round(new RectangleF(floor.X+7.05f*cell,
                floor.Y+2.45f*cell, 3.9f*cell, .73f*cell));
            Panel(g, sign, 0x5A6653, 0xC8B686);
            using (var pen = new Pen(Artwork.ColorOf(0x9ED2AC), 2f))
                g.DrawLine(pen, sign.Left+10, sign.Bottom-9, sign.Right-10, sign.Bottom-9);
            // Spreads the stop dots evenly between the sign's inner edges by dividing by
            // Stops.Length-1, which needs at least two stops. The current station is highlighted.
            for (int i = 0; i < SouthDistrict.Stops.Length; i++) {
                float x = sign.Left + 10 + i * (sign.Width - 20f) / (SouthDistrict.Stops.Length-1);
                DrawMapDot(g, new PointF(x, sign.Bottom-9),
                           i == Game.MetroStation ? 0xFFD786 : 0xB6D7B4, 2.3f);
            }
            CenterText(g, "地铁南线", smallFont, Cream, sign, 1);
            var concourse = At(new PointF(0, 5.35f));
            g.FillRectangle(BrushOf(0x3A4941), concourse.X, concourse.Y-4,
                floor.Width, 8);
            // The entry gate is drawn open only when the player is outside the paid area and holds
            // a pass. The exit gate is drawn open only while the player is inside.
            DrawMetroGate(g, At(MetroLayout.EntryGate), cell,
                          !Game.MetroPaidArea && Game.MetroPass, "进站闸机 ↑");
            DrawMetroGate(g, At(MetroLayout.ExitGate), cell,
                          Game.MetroPaidArea, "出站闸机 ↓");
            var ticket = Rectangle.Round(new RectangleF(floor.Left+1.7f*cell,
                floor.Top+6.55f*cell, 4.2f*cell, .73f*cell));
            Panel(g, ticket, 0x654D38, 0xC2A675);
            DrawProp(g, new Prop(At(new PointF(2.5f, 6.85f)),
                art.Villager(HouseRole.Supply)));
            CenterText(g, "售票窗口 · 免费", smallFont, Cream, ticket, 3);
            var repair = Rectangle.Round(new RectangleF(floor.Left+11.15f*cell,
                floor.Top+6.55f*cell, 3f*cell, .73f*cell));
            Panel(g, repair, 0x405A48, 0xCCB07C);
            DrawProp(g, new Prop(At(new PointF(11.8f, 6.85f)),
                art.Villager(HouseRole.Medic)));
            CenterText(g, MetroCommerce.Kiosks[Game.MetroStation].Name, smallFont,
                       Cream, repair, 3);
            PointF info = At(MetroCitySites.Info);
            DrawProp(g, new Prop(new PointF(info.X, info.Y-11),
                art.Villager(HouseRole.Archive)));
            Write(g, "服务台", smallFont, Cream, info.X-23, info.Y+9);
            // The errand's guide stands in the hall only at station 1 and only before bag stage 2.
            if (Game.MetroStation == 1 && Game.MetroBagStage < 2)
                DrawProp(g, new Prop(At(new PointF(9.75f, 6.88f)),
                    art.Villager(HouseRole.Guide)));
            if (MetroCitySites.HasOldDoor(Game.MetroStation))
                DrawMetroStairs(g, At(MetroCitySites.OldDoor), cell,
                                Game.OldLineDrained ? "旧线捷径" : "旧线检修门",
                                0x474B50);
            // A side passage appears only at stations whose venue is not None, and its label
            // tells the casino apart from the music house.
            var side = MetroCommerce.VenueAt(Game.MetroStation);
            if (side != MetroVenue.None)
                DrawMetroStairs(g, At(MetroCommerce.Passage), cell,
                                side == MetroVenue.Casino ? "侧廊 · 地下赌场" : "侧廊 · 青音楼",
                                0x733C3D);
            DrawMetroStairs(g, At(MetroLayout.Entrance), cell, "A 出口 · 地面 ↑", 0x5E6850);
            // direction takes only -1 and +1, drawing one stair for each line direction with its
            // terminus name.
            for (int direction = -1; direction <= 1; direction += 2)
                DrawMetroStairs(g, At(MetroLayout.HallStairs(direction)), cell,
                    "B2 ↓  往" + MetroLayout.Terminus(direction),
                    direction < 0 ? 0x355E55 : 0x72563B);
            // A closed stop gets a banner under the title, showing the same status text as the
            // info desk.
            if (!Game.MetroStopOpen(Game.MetroStation)) {
                var closed = new Rectangle(title.X, (int)(floor.Top + 3.5f*cell),
                                           title.Width, 29);
                Panel(g, closed, 0x633E33, 0xBC8064);
                CenterText(g, Game.MetroStatus(), smallFont, Cream, closed, 4);
            }
        }

        /// <summary>
        /// Draws the casino or the music house on the shared floor, choosing the colours, counters
        /// and staff by venue. Exit stairs back to B1 are always added.
        /// </summary>
        private void DrawMetroVenue(Graphics g, RectangleF floor, float cell)
        {
            bool casino = Game.MetroVenueRoom == MetroVenue.Casino;
            g.FillRectangle(BrushOf(casino ? 0x2E3B31 : 0x483134), floor);
            g.FillRectangle(BrushOf(casino ? 0x4C3A2D : 0x70413A), floor.X, floor.Top,
                            floor.Width, 1.05f*cell);
            for (int y = 1; y < 10; y++)
                g.FillRectangle(BrushOf(casino ? 0x405042 : 0x573A3C),
                                floor.X, floor.Y + y*cell, floor.Width, 1);
            var sign = Rectangle.Round(new RectangleF(floor.X + 5.6f*cell, floor.Top + .16f*cell,
                                                      6.8f*cell, .72f*cell));
            Panel(g, sign, casino ? 0x355641 : 0x72383B, 0xC29C65);
            CenterText(g, MetroCommerce.VenueName(Game.MetroVenueRoom), labelFont, Cream, sign, 2);
            // Five lamps at x = 1.4, 5.2, 9.0, 12.8 and 16.6 cells, all inside the 18-cell width.
            for (int i = 0; i < 5; i++) {
                PointF lamp = RoomPoint(floor, cell, new PointF(1.4f+i*3.8f, 1.48f));
                g.FillEllipse(BrushOf(casino ? 0x725B3C : 0x74483B),
                              lamp.X-14, lamp.Y-7, 28, 16);
                g.FillRectangle(BrushOf(0xDEAA65), lamp.X-3, lamp.Y-8, 6, 11);
            }
            if (casino) {
                DrawVenueCounter(g, floor, cell, new RectangleF(2.7f,4.05f,3f,1.25f),
                                 "四人二十一点", 0x406A51);
                DrawVenueCounter(g, floor, cell, new RectangleF(12.3f,4.05f,3f,1.25f),
                                 "单双骰", 0x55704C);
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(4.2f,4.17f)),
                                 art.Villager(HouseRole.Archive)));
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(13.8f,4.17f)),
                                 art.Villager(HouseRole.Carpenter)));
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(9f,3.7f)),
                                 art.Villager(HouseRole.Supply)));
                PointF host = RoomPoint(floor, cell, MetroCitySites.CasinoHost);
                Write(g, "赌场老板", smallFont, Gold, host.X-25, host.Y+9);
            }
            else {
                // The stage runs from x 4.05 to 13.95. The two strips drawn next cover 4.05 to 4.7
                // and 13.3 to 13.95, framing its ends as curtains.
                DrawVenueCounter(g, floor, cell, new RectangleF(4.05f,2,9.9f,1.56f),
                                 "听曲与跟奏", 0x844943);
                g.FillRectangle(BrushOf(0x9D5055), floor.X + 4.05f*cell,
                                floor.Y + 2*cell, .65f*cell, 1.56f*cell);
                g.FillRectangle(BrushOf(0x9D5055), floor.X + 13.3f*cell,
                                floor.Y + 2*cell, .65f*cell, 1.56f*cell);
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(9f,2.88f)),
                                 art.Villager(HouseRole.Inn)));
                DrawVenueCounter(g, floor, cell, new RectangleF(13.16f,5.2f,2.28f,.98f),
                                 "茶桌", 0x674538);
                DrawVenueCounter(g, floor, cell, new RectangleF(2.76f,5.6f,2.18f,.86f),
                                 "订客房", 0x674538);
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(14.2f,5.33f)),
                                 art.Villager(HouseRole.Guide)));
                DrawProp(g, new Prop(RoomPoint(floor, cell, new PointF(3.85f,5.7f)),
                                 art.Villager(HouseRole.Supply)));
            }
            DrawMetroStairs(g, RoomPoint(floor, cell, MetroCommerce.VenueExit),
                            cell, "返回 B1 站厅", 0x405751);
        }
    }
}
