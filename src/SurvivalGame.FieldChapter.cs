/*
 * Runs the first story chapter as a step counter, FieldStep from 0 to 14, and saves and loads that
 * state along with the expedition. It also covers the rotating festival, crop growth and watering,
 * and the order in which frontier sites respond to the interact key. Each interaction is routed by
 * FieldStep: NearbyFieldSite picks the site, FieldStoryInteraction acts on it, and decision steps
 * show FieldPrompt and resolve through ChooseFieldAction. FieldAdvance is the only place the step
 * moves on. UpdateChapterEscort moves the courier along a queue of player positions. The escort
 * state is saved only while step 6 is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Media;


namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        /// <summary>
        /// Field order here must match ReadExpedition exactly, because the reader has no tags or
        /// lengths to resync on. Indoor position is written only when Room is set, and the reader
        /// relies on the -1 room id to know it is absent.
        /// </summary>
        void WriteExpedition(BinaryWriter writer)
        {
            writer.Write(Day);
            writer.Write((int)Lookout);
            writer.Write(AtlasOrigin.X); writer.Write(AtlasOrigin.Y);
            writer.Write(Pins.Count);
            foreach (KeyValuePair<Point, PinKind> pin in Pins)
            {
                writer.Write(pin.Key.X); writer.Write(pin.Key.Y); writer.Write((int)pin.Value);
            }
            writer.Write(Journal.Count);
            foreach (JournalEntry entry in Journal)
            {
                writer.Write(entry.Day); writer.Write(entry.Minute); writer.Write(entry.Text);
            }
            Map.WriteResourceChanges(writer);
            writer.Write(Room == null ? -1 : Room.Id);
            if (Room != null) { writer.Write(IndoorPosition.X); writer.Write(IndoorPosition.Y); }
        }
        void ReadExpedition(BinaryReader reader)
        {
            // Day is read first because the journal entries below use it as the upper bound for
            // their own day.
            Day = SaveStore.ReadInt(reader, 0, 1000000);
            Lookout = (TowerTask)SaveStore.ReadInt(reader, 0, 2);
            AtlasOrigin = new PointF(
                SaveStore.ReadReal(reader, -1600f, 1599f),
                SaveStore.ReadReal(reader, -1600f, 1599f));
            // Coordinates are bounded to -1600..1599 and the pin count to MaxPins. Out-of-range
            // values are left to SaveStore to reject.
            int pinCount = SaveStore.ReadInt(reader, 0, MaxPins);
            for (int i = 0; i < pinCount; i++)
            {
                Point pin = new Point(SaveStore.ReadInt(reader, -1600, 1599), SaveStore.ReadInt(reader, -1600, 1599));
                PinKind kind = (PinKind)SaveStore.ReadInt(reader, 0, 2);
                // A repeated pin cell would make Dictionary.Add throw ArgumentException, so it is
                // reported as InvalidDataException like every other corrupt-save case.
                if (Pins.ContainsKey(pin)) throw new InvalidDataException();
                Pins.Add(pin, kind);
            }
            int journalCount = SaveStore.ReadInt(reader, 0, MaxJournal);
            for (int i = 0; i < journalCount; i++)
            {
                int day = SaveStore.ReadInt(reader, 0, Day);
                int minute = SaveStore.ReadInt(reader, 0, 1439);
                string text = reader.ReadString();
                // Entries must have 1 to 250 characters. An empty text marks the save as corrupt
                // rather than loading a blank entry.
                if (text.Length == 0 || text.Length > 250) throw new InvalidDataException();
                Journal.Add(new JournalEntry(day, minute, text));
            }
            Map.ReadResourceChanges(reader);
            // -1 means the player was outdoors. Any other id indexes VillageMap.Houses, so the
            // upper bound keeps that lookup in range.
            int roomId = SaveStore.ReadInt(reader, -1, VillageMap.Houses.Length - 1);
            if (roomId >= 0)
            {
                Room = VillageMap.Houses[roomId];
                IndoorPosition = new PointF(
                    SaveStore.ReadReal(reader, 0f, 12f),
                    SaveStore.ReadReal(reader, 0f, 8f));
            }
        }
        internal bool FestivalOpen
        {
            // The festival is open from hour 8 up to, but not including, hour 21.
            get { return Hour >= 8f && Hour < 21f; }
        }
        internal Point FestivalLocation
        {
            get
            {
                // The festival rotates on a three-day cycle. For example, Day 7 gives 7 % 3 = 1,
                // which selects the second location here and the second name in FestivalName, so
                // the two switches must stay aligned.
                switch (Day % 3)
                {
                    case 0: return new Point(181, 17);
                    case 1: return new Point(25, 32);
                    default: return new Point(22, -64);
                }
            }
        }
        internal string FestivalName
        {
            get
            {
                if (Day % 3 == 0) return "新和城 · 铁路夜市";
                if (Day % 3 == 1) return "红岔村 · 河鲜节";
                return "沈平城 · 矿石展";
            }
        }
        internal bool FestivalPrize(bool cards)
        {
            // Each game pays out at most once per day. The day of the last claim is kept
            // separately for cards and board, so both can be won on the same day but neither can
            // be won twice.
            if (cards ? cardsPrizeDay == Day : boardPrizeDay == Day) return false;
            if (cards) cardsPrizeDay = Day; else boardPrizeDay = Day;
            FestivalWins++;
            // Cards pays 145 and board pays 195, matching the amounts quoted in the notes below.
            Credit(cards ? 145 : 195);
            StoryNote(cards ? "赢得节日二十一点，领取 1.45 元奖品。" : "赢得节日五子棋，领取 1.95 元奖品。");
            return true;
        }
        private static string[] Slip(string observation, string sign, string other)
        {
            return new[] { observation, sign, other };
        }
        internal int FieldStep { get; private set; }
        internal int SignalLights { get { return signalLights; } }
        /// <summary>
        /// The courier is shown only during the escort step.
        /// </summary>
        internal bool CourierVisible { get { return FieldStep == 6; } }
        internal bool CourierWalking { get; private set; }
        internal PointF CourierPosition { get { return courier; } }
        internal string ChapterTitle
        {
            get { return "第一章 · 红土失踪案"; }
        }
        internal string ChapterOrder
        {
            get
            {
                // Each case describes the goal of the matching FieldStep. Step 4 and step 10
                // mention two alternative sites, which NearbyFieldSite resolves. Step 14 and
                // beyond falls to the finished text.
                switch (FieldStep)
                {
                    case 0: return "到红土村委托板旁，听巡林人讲送信员失踪的事。";
                    case 1: return "沿西林小路查看侧翻的邮车，找出离开的方向。";
                    case 2: return "在西林泥地用追踪键辨认足迹。";
                    case 3: return "在旧营火查找物证。看地上的包裹和拖痕，推断是谁先到。";
                    case 4: return "去北面的石脊找失踪者留下的布条；或先调查河边抛下的邮袋。";
                    case 5: return "在北岔外的临时避风处寻找送信员。选一种方式帮他脱困。";
                    case 6: return "把送信员带到北岔仓库门外的火把旁。走慢一点，也可在途中停下来等他。";
                    case 7: return "查看被冲坏的绳索渡口，从木桥绕行或游过水道。";
                    case 8: return "到对岸检查系缆桩，沿倒下的灯架找到旧信号台。";
                    case 9: return "在旧信号台还原三盏灯的顺序，读出藏货地点。";
                    case 10: return "取回藏货棚的账本。可从正面接近，也可以绕到后窗。";
                    case 11: return "去剑麻坡瞭望处和送信员会合，核对账本和他看见的事。";
                    case 12: return "到剑麻坡货场查看封签。查清藏货是否与锦河河港有关。";
                    case 13: return "把物证交给锦河工务档案馆，由你决定记下哪些名字。";
                    default: return "送信员已获救，档案馆已受理你带回的证据。";
                }
            }
        }
        internal Point ChapterTarget
        {
            get
            {
                // Step 13 and above target the archive house cell. ChapterRouteTarget can override
                // step 4 with the river.
                switch (FieldStep)
                {
                    case 0: return StoryTrail.Notice;
                    case 1: return StoryTrail.Wreck;
                    case 2: return StoryTrail.FirstPrint;
                    case 3: return StoryTrail.Camp;
                    case 4: return StoryTrail.Ridge;
                    case 5: return StoryTrail.Shelter;
                    case 6: return StoryTrail.Refuge;
                    case 7: return StoryTrail.RiverWest;
                    case 8: return StoryTrail.RiverEast;
                    case 9: return StoryTrail.Relay;
                    case 10: return StoryTrail.Cache;
                    case 11: return StoryTrail.Lookout;
                    case 12: return StoryTrail.Staging;
                    default: return VillageMap.Houses[ArchiveRoom].Cell;
                }
            }
        }
        internal bool IsStoryFlag(Point cell)
        {
            // Flags the current target while the step is below 13, plus the alternate sites of the
            // branching steps: the river at step 4 and the rear window at step 10.
            return !ChapterFinished && ((cell == ChapterTarget && FieldStep < 13) ||
                (FieldStep == 4 && cell == StoryTrail.RiverWest) ||
                (FieldStep == 10 && cell == StoryTrail.Rear));
        }

        internal Point? NearbyFieldSite()
        {
            // Returns no site while the player is dead, indoors, underground, swimming or seated
            // on the coach, or once the chapter reaches the archive step. The archive choice is
            // handled through the room instead.
            if (ChapterFinished || FieldStep >= 13 || Health <= 0 || Indoors || Underground || Swimming || CoachSeated) return null;
            Point target = ChapterRouteTarget;
            // At step 4, the alternate is whichever of ridge or river is not the route target. At
            // step 10, the alternate is the rear window. Other steps have no alternate.
            Point? site = FieldStep == 4 && target == StoryTrail.Ridge ? StoryTrail.RiverWest :
                FieldStep == 4 ? StoryTrail.Ridge : FieldStep == 10 ? StoryTrail.Rear : (Point?)null;
            // The alternate wins only when it is within reach and strictly closer than the main
            // target. On a tie, the main target is chosen.
            if (site != null && Near(site.Value, FieldReach) &&
                DistanceSquared(Player, World.Middle(site.Value)) < DistanceSquared(Player, World.Middle(target))) return site;
            return Near(target, FieldReach) ? target : (Point?)null;
        }

        internal string FieldSiteLabel(Point site)
        {
            // The label follows FieldStep, not the site, except where steps 4 and 10 tell their
            // two sites apart.
            switch (FieldStep)
            {
                case 0: return "和红土巡林人交谈";
                case 1: return "查看侧翻的邮车";
                case 2: return "调查泥地足迹";
                case 3: return "查看旧营火旁的物证";
                case 4: return site == StoryTrail.RiverWest ? "查看泡水的邮袋" : "查看石脊上的布条";
                case 5: return "救出送信员艾达";
                case 6: return "等艾达走到北岔火把旁";
                case 7: return "检查断掉的渡索";
                case 8: return "检查对岸的系缆桩";
                case 9: return "操作三盏信号灯";
                case 10: return site == StoryTrail.Rear ? "查看藏货棚后窗" : "查看藏货棚正门";
                case 11: return "和艾达交谈";
                default: return "核对货场封签";
            }
        }
        private bool FieldStoryInteraction()
        {
            Point? site = NearbyFieldSite();
            // During the escort, interacting near the refuge or within about 1.73 units of the
            // courier (squared 3) only shows a hint. Arrival is detected in UpdateChapterEscort,
            // not here.
            if (FieldStep == 6 && !ChapterFinished && !Underground &&
                (site != null || DistanceSquared(Player, courier) < 3f))
            {
                SetMessage(site != null ? "在火把旁等艾达走过来。若他落得太远，沿来路走几步接他。" : "我在你后面。往北岔仓库门外的火把走。");
                return true;
            }
            if (site == null) return false;
            // Marks whether the player chose the alternate site, the river at step 4 or the rear
            // window at step 10.
            bool rear = site == StoryTrail.RiverWest || site == StoryTrail.Rear;
            switch (FieldStep)
            {
                case 0:
                    // Accepting the chapter sets it as the tracked job before advancing, so
                    // RefreshJob inside FieldAdvance routes to the step 1 target.
                    FollowJob(TrackedJob.Chapter);
                    FieldAdvance("接下红土失踪案。送信员艾达没回来，村民最后看见他的车进了西林。");
                    OpenDialogue("红土巡林人", new[] {
                        "昨夜暴雨前，艾达替北岔捎走一封给锦河的信。他离开半刻钟，西林就传来木头断裂声。",
                        "他熟悉这里的路。车翻了也会带着邮袋走。去看轮痕，别只盯着大路。"
                    }, Conversation.Road, Player);
                    if (DawnCheckpoint != null) DawnCheckpoint();
                    return true;
                case 1:
                    FieldAdvance("车轴从里侧断开，车边只有一串向西南的靴印。沿林边去看。");
                    return true;
                case 2: return FieldStoryTrack();
                case 3:
                    // Steps 3, 5, 9 and 10 do not advance here. They store which site was used and
                    // emit a decision event, and the step is then settled by ChooseFieldAction
                    // with the options from FieldPrompt.
                    fieldRear = rear; Emit(GameEventType.FieldDecision, Player); return true;
                case 4:
                    // trailEvidence is a bit set: 1 for the ridge, 2 for the river, 4 for the yard
                    // seals, 8 for the checked stitching and 16 for the ledger. Its maximum of 31
                    // is the bound used when loading.
                    trailEvidence |= rear ? 2 : 1;
                    FieldAdvance(rear ? "捡到泡水邮袋，内页写着北岔避风棚。" : "石脊的布条和邮车帆布相同。有人往北岔避风处拖动过重物。");
                    return true;
                case 5:
                    fieldRear = rear; Emit(GameEventType.FieldDecision, Player); return true;
                case 7:
                    FieldAdvance("渡索被割断了。可游到对岸，也可向北找木桥，线索在东岸桩边。");
                    return true;
                case 8:
                    FieldAdvance("桩上传来的信号只亮了半截。旧信号台或许还能用。");
                    return true;
                case 9: fieldRear = rear; Emit(GameEventType.FieldDecision, Player); return true;
                case 10:
                    fieldRear = rear; Emit(GameEventType.FieldDecision, Player); return true;
                case 11:
                    FieldAdvance("艾达指认了两份假货单。到货场看看，这批箱子究竟要送往哪儿。");
                    OpenDialogue("送信员艾达", new[]{
                        "有人告诉我车坏了会有人来换轴。我看清了：他们给箱子换上锦河河港的封签，再把车推进林子。",
                        "账本还有两条没划掉的记录。你带去档案馆，我今天要留在坡上看着这批货。"
                    }, Conversation.Road, Player);
                    return true;
                case 12:
                    trailEvidence |= 4;
                    FieldAdvance("箱底有河港的铅封，与账本暗号相符。可以进城交证了。"); return true;
                default: return false;
            }
        }

        internal (string name, string prompt, string first, string second, string third) FieldPrompt()
        {
            // Each tuple holds a title, a description and three option texts in choice order 0, 1,
            // 2. The archive prompt leaves the third empty because ChooseFieldAction accepts only
            // 0 or 1 there.
            if (FieldStep == 3)
                return new System.ValueTuple<string, string, string, string, string>("荒营取证", "雨把篝火浇灭了。包裹还鼓着，封线被重新穿过。泥里的拖痕从营地向石脊延伸。", "核对封线，推断有人调换了货物", "沿拖痕查去石脊", "先去河边找丢下的邮袋");
            if (FieldStep == 5)
                return new System.ValueTuple<string, string, string, string, string>("救出艾达", "落木卡住棚门。艾达还能走，但需要你先腾出出口。", "在棚后撬起松动的横木", "用两根木材做支撑，抬起棚梁", "用草药先稳住伤口，再卸掉旁边的木板");
            if (FieldStep == 9)
                return new System.ValueTuple<string, string, string, string, string>("三盏风灯", "墙上写着『先求援，再报平安，最后报货』。红灯报险，白灯报平安，绿灯报货。已点亮 " + signalLights + " / 3。", "拉红灯的绳", "拉白灯的绳", "拉绿灯的绳");
            if (FieldStep == 10)
                return new System.ValueTuple<string, string, string, string, string>("取回账本", fieldRear ? "后窗是敞的，屋里传出野兽的呼吸声。账本在靠窗的桌沿。" : "有野兽沿棚前巡走。北侧有一扇开着的后窗，屋里桌上压着账本。", "放一份口粮引开野兽", "压低身子，从后窗抽走账本", "敲门引开它，拿到账本后沿路退开");
            return new System.ValueTuple<string, string, string, string, string>("档案馆口供", "艾达活下来了。账本经手人之一只负责搬箱子，但他曾把消息偷偷带到北岔。档案员等你决定写下哪些名字。", "提交完整账本，公开经手人名单", "提交封签和账本副本，保护给你递消息的人", "");
        }

        internal bool ChooseFieldAction(int choice)
        {
            if (choice < 0 || choice > 2) return false;
            switch (FieldStep)
            {
                case 3:
                    // Choice 2 still advances to step 4. It sets alternateLead after FieldAdvance,
                    // because FieldAdvance clears it, and then ChapterRouteTarget sends the route
                    // to the river instead of the ridge.
                    if (choice == 2)
                    {
                        FieldAdvance("你从营地绕向河岸，看看邮件被扔去了哪里。");
                        if (Tracked == TrackedJob.Chapter) { alternateLead = true; SetRoute(StoryTrail.RiverWest); }
                        return true;
                    }
                    if (choice == 0) trailEvidence |= 8;
                    FieldAdvance("封线有被调换的痕迹。石脊上也许还有艾达留下的记号。");
                    return true;
                case 5:
                    // Choice 0 is free. Choice 1 needs 2 wood and choice 2 needs 1 herb. When
                    // TrySpend fails, the step stays at 5 and a hint names the free option.
                    if ((choice == 1 && !Pack.TrySpend(Item.Wood, 2)) || (choice == 2 && !Pack.TrySpend(Item.Herb, 1)))
                    { SetMessage(choice == 1 ? "需要两根木材。也能撬松横木。" : "需要一份草药。也能先打开出口。"); return false; }
                    // The courier starts at the shelter centre with an empty breadcrumb queue, so
                    // the escort follows only positions recorded from this point on.
                    courier = World.Middle(StoryTrail.Shelter);
                    lastEscortTrail = courier; footprints.Clear();
                    FieldAdvance("艾达走出了棚子。把他带到北岔仓库门外的火把旁。");
                    return true;
                case 9:
                    // The lamps must be pulled in order 0, 1, 2, because each choice must equal
                    // the number already lit. For example, with one lamp lit, choice 1 raises the
                    // count to 2 and returns false, while choice 2 resets the count to 0.
                    if (choice != signalLights) { signalLights = 0; SetMessage("灯号错了，信号台熄灯复位。"); return false; }
                    signalLights++; Emit(GameEventType.CoachAction, World.Middle(StoryTrail.Relay));
                    if (signalLights < 3) { SetMessage("这盏已经亮了，继续发信号。"); return false; }
                    FieldAdvance("三盏灯亮了。对面藏货棚的后窗回了一道绿光。"); return true;
                case 10:
                    if (choice == 0 && !Pack.TrySpend(Item.Ration, 1)) { SetMessage("背包里没有口粮，可以从后窗接近。"); return false; }
                    // The rear-window option works only if the player interacted at the rear site,
                    // which sets fieldRear. Choice 2 succeeds but releases a beast at the cache.
                    if (choice == 1 && !fieldRear) { SetMessage("先从棚北绕到后窗，再动手。"); return false; }
                    if (choice == 2) SpawnStoryBeast(StoryTrail.Cache);
                    trailEvidence |= 16;
                    FieldAdvance("拿到账本了。去剑麻坡瞭望处和艾达碰头。");
                    return true;
                case 13:
                    // Only the first two choices are valid, and only inside the archive room.
                    // archiveDecision stores 1 or 2, and FieldAdvance then moves to step 14.
                    if (choice > 1 || Room == null || Room.Id != ArchiveRoom) return false;
                    archiveDecision = choice + 1; ChapterStep = ChapterComplete;
                    FieldAdvance(choice == 0 ? "档案员收到完整账本，安排公开复核。第一章完成。" : "档案员会核对副本，并保护提供消息的人。第一章完成。");
                    // The higher reward needs both the stitching bit 8 and the ledger bit 16. For
                    // example, 1+4+16 = 21 pays 720, while 1+4+8+16 = 29 pays 840. The other bits
                    // together make only 7, so they can never reach 24 on their own.
                    Credit(trailEvidence >= 24 ? 840 : 720); FollowJob(TrackedJob.Shutdown);
                    if (DawnCheckpoint != null) DawnCheckpoint();
                    return true;
            }
            return false;
        }
        internal Point ChapterRouteTarget
        {
            get
            {
                return FieldStep == 4 && alternateLead ? StoryTrail.RiverWest : ChapterTarget;
            }
        }

        private void FieldAdvance(string text)
        {
            // Every advance clears the river detour, records the note and refreshes the tracked
            // job, so callers that set alternateLead must do so after this call.
            FieldStep++; alternateLead = false; StoryNote(text); RefreshJob();
        }
        private bool FieldStoryTrack()
        {
            // The track is read only within 2.4 units of the first print, which is closer than the
            // general field reach.
            if (FieldStep != 2 || !Near(StoryTrail.FirstPrint, 2.4f)) return false;
            PointF mark = World.Middle(StoryTrail.FirstPrint);
            // Shows a trail mark pointing along the normalised direction (-3, 2) for six seconds
            // of play time.
            ReadMark = new TrailMark(mark, Normalize(new PointF(-3f, 2f)), false, 0f);
            ReadMarkUntil = PlayTime + 6f;
            Emit(GameEventType.TrackRead, mark, default(PointF), "深泥里只剩一串人的脚印，往西南旧营地。");
            FieldAdvance("深泥里只剩一串人的脚印，往西南旧营地。"); return true;
        }
        private void UpdateChapterEscort(float delta)
        {
            // CourierWalking is reset every frame so it is true only on frames where the courier
            // actually moved.
            CourierWalking = false;
            if (FieldStep != 6 || Indoors || CoachSeated || IsDialogueOpen) return;
            // The courier stays still while the player is more than about 12.6 units away (squared
            // 160), which lets the player scout ahead without dragging him along.
            if (DistanceSquared(Player, courier) > 160f) return;
            // A breadcrumb is added each time the player moves about 0.81 units (squared 0.65)
            // from the last one. Nothing is recorded while swimming, and recording stops once the
            // queue reaches 64, which keeps the saved count within its bound.
            if (DistanceSquared(Player, lastEscortTrail) > 0.65f && footprints.Count < 64 && !Swimming)
            { lastEscortTrail = Player; footprints.Enqueue(Player); }
            if (footprints.Count > 0)
            {
                PointF target = footprints.Peek();
                float distance = (float)Math.Sqrt(DistanceSquared(target, courier));
                // A breadcrumb within 0.16 units is consumed. With only one left, the courier
                // waits unless the player is more than about 1.41 units away (squared 2), so he
                // does not crowd the player.
                if (distance < 0.16f) footprints.Dequeue();
                else if (footprints.Count > 1 || DistanceSquared(Player, courier) > 2f)
                {
                    PointF direction = Normalize(new PointF(target.X - courier.X, target.Y - courier.Y));
                    PointF before = courier;
                    // The courier moves at most 4 units per second and never past the breadcrumb.
                    // Move applies collision with radius 0.19, so CourierWalking compares
                    // positions to detect a blocked step.
                    courier = Move(courier, Scale(direction, Math.Min(distance, delta * 4f)), 0.19f, false, false);
                    CourierWalking = before != courier;
                }
            }
            // The escort ends when the player is within 2 units of the refuge and the courier is
            // within about 2.74 units of its centre (squared 7.5).
            if (Near(StoryTrail.Refuge, 2f) &&
                DistanceSquared(courier, World.Middle(StoryTrail.Refuge)) < 7.5f)
            {
                footprints.Clear();
                FieldAdvance("艾达已到北岔。他说断掉的渡索和藏货棚可能有关，让你到上游渡口查一查。");
                if (DawnCheckpoint != null) DawnCheckpoint();
            }
        }
        private void SpawnStoryBeast(Point position)
        {
            // Tries eight points at 45-degree steps on a circle of radius 3 around the cell
            // centre. The beast spawns at the first standable point, alerted to the player. If
            // none of the eight is standable, nothing spawns.
            for (int i = 0; i < 8; i++)
            {
                PointF p = new PointF(position.X + .5f + 3f * (float)Math.Cos(i * Math.PI / 4.0), position.Y + .5f + 3f * (float)Math.Sin(i * Math.PI / 4.0));
                if (CanStand(p, .28f, false)) { Beasts.Add(new Beast { Position = p, PatrolCenter = p, KnownTarget = Player, Alert = 4f, Orbit = 1f, Age = 1f, StoryBeast = true }); Emit(GameEventType.BeastSpawned, p); return; }
            }
        }
        private void MigrateFieldStory(int version)
        {
            // Converts saves made before version 12. A finished chapter jumps straight to step 14.
            if (version >= 12) return;
            if (ChapterFinished) { FieldStep = 14; return; }
            else if (Journey == JourneyKind.Chapter)
            {
                // An older save caught mid-chapter on a coach is put back on the starting
                // platform. All pending map areas are loaded at once so the player has ground
                // beneath them before play resumes.
                Player = World.Middle(Map.CoachPlatform(CoachRoute.From));
                Map.Refresh(Player, PointF.Empty);
                while (Map.LoadPending) Map.LoadNextArea();
                Journey = JourneyKind.None; CoachRoute = null; CoachPhase = CoachPhase.Moving;
            }
            // Older progress in ChapterStep is discarded. The chapter restarts from step 0 and
            // becomes the tracked job.
            if (ChapterStep > 0) { ChapterStep = 0; Tracked = TrackedJob.Chapter; }
        }
        private void WriteFieldStory(BinaryWriter writer)
        {
            // Values are stored as single bytes. The escort block that follows is present only at
            // step 6, and ReadFieldStory checks the same condition.
            writer.Write((byte)FieldStep); writer.Write((byte)trailEvidence); writer.Write((byte)archiveDecision); writer.Write(alternateLead); writer.Write((byte)signalLights);
            if (FieldStep == 6)
            {
                writer.Write(courier.X); writer.Write(courier.Y);
                writer.Write(lastEscortTrail.X); writer.Write(lastEscortTrail.Y);
                writer.Write((byte)footprints.Count);
                foreach (PointF p in footprints) { writer.Write(p.X); writer.Write(p.Y); }
            }
        }
        private void ReadFieldStory(BinaryReader reader)
        {
            // Bounds are 14 for the step, 31 for the evidence bits, 2 for the archive choice and 3
            // for the lamps lit.
            FieldStep = SaveStore.ReadIntByte(reader, 14); trailEvidence = SaveStore.ReadIntByte(reader, 31); archiveDecision = SaveStore.ReadIntByte(reader, 2); alternateLead = reader.ReadBoolean(); signalLights = SaveStore.ReadIntByte(reader, 3);
            if (FieldStep == 6)
            {
                courier = ReadStoryPoint(reader); lastEscortTrail = ReadStoryPoint(reader);
                for (int count = SaveStore.ReadIntByte(reader, 64), i = 0; i < count; i++) footprints.Enqueue(ReadStoryPoint(reader));
            }
        }
        private static PointF ReadStoryPoint(BinaryReader r)
        {
            // The upper bound sits just below 1600, unlike the whole-number bound of 1599 used for
            // cells in ReadExpedition, so a point anywhere inside the last cell is accepted.
            return new PointF(SaveStore.ReadReal(r, -1600f, 1599.999f), SaveStore.ReadReal(r, -1600f, 1599.999f));
        }

        // ---- frontier field office ---------------------------------------------

        internal FrontierSite FrontierDesk { get; private set; }
        /// <summary>
        /// Frontier actions are blocked while dead, in dialogue, indoors, on any rail, tram, metro,
        /// coach, raft or frontier vehicle, or while swimming.
        /// </summary>
        internal bool FrontierCanAct { get { return Health > 0 && !IsDialogueOpen && !Indoors && !InRailStation && !OnTram && !MetroInterior && !CoachSeated && !RaftActive && !OnFrontierVehicle && !Swimming; } }
        /// <summary>
        /// Absolute game minutes. For example, Day 2 at hour 6.5 gives 2880 + 390 = 3270.
        /// </summary>
        internal int FrontierMinutes { get { return Day * 1440 + (int)(Hour * 60f); } }
        internal int CampWorks { get; private set; }
        internal int CampResidents { get; private set; }
        internal int Parts { get; private set; }
        internal int LiftedOre { get; private set; }
        internal int WorkshopState { get; private set; }
        internal int WorkshopReadyAt { get; private set; }
        internal int WorkshopRecipe { get; private set; }
        internal bool WorkshopMachine { get; private set; }
        internal bool WorkshopWorker { get; private set; }
        internal bool MineRailBuilt { get; private set; }
        internal int DockWorks { get; private set; }
        internal int FerryTrips { get; private set; }
        internal int PowerGrid { get; private set; }
        internal bool PowerRepaired { get; private set; }
        internal int StorePayable { get; private set; }
        internal int StoreStock { get; private set; }
        internal int StorePrice { get; private set; }
        internal int StoreGoodIndex { get; private set; }
        internal bool StoreRented { get; private set; }
        internal int MailRun { get; private set; }
        internal int MailNotes { get; private set; }
        internal int RescueStage { get; private set; }
        internal int RescuePlan { get; private set; }
        internal PointF RescueWalker { get; private set; }
        internal int NatureLog { get; private set; }
        internal int NatureClaimed { get; private set; }
        internal bool FerryPassenger { get; private set; }
        /// <summary>
        /// PowerGrid is a bit set: 1 powers the clinic, 2 the workshop and 4 the stations.
        /// </summary>
        internal bool ElectricClinic { get { return (PowerGrid & 1) != 0; } }
        internal bool ElectricWorkshop { get { return (PowerGrid & 2) != 0; } }
        internal bool ElectricStations { get { return (PowerGrid & 4) != 0; } }

        internal int CropStage(int i)
        {
            // crops[i] holds the minute the plot ripens, and 0 means empty. Before that minute the
            // stage is 1 if dry or 2 if watered. From that minute on it is 3.
            return crops[i] == 0 ? 0 : FrontierMinutes < crops[i] ? (watered[i] ? 2 : 1) : 3;
        }
        /// <summary>
        /// Even plot indices grow berries and odd ones grow vines.
        /// </summary>
        internal static Item CropItem(int i) { return i % 2 == 0 ? Item.Berry : Item.Vine; }
        internal int FriendScore(int i) { return friends[i]; }
        internal int ToolHealth(int i) { return toolHealth[i]; }
        /// <summary>
        /// reinforcedTools holds one bit per tool index.
        /// </summary>
        internal bool Reinforced(int i) { return (reinforcedTools & (1 << i)) != 0; }
        internal bool ImportantFrontierCell(Point cell)
        {
            // A cell counts as important if it holds any frontier location or activity site, a
            // rail station or its entrance, or a field, mail or rescue cell. The fixed block x
            // 22..28, y 9..11 also counts, as do the three camp fixtures once a camp plot is
            // chosen.
            foreach (ValueTuple<FrontierSite, Point, string, string> location in FrontierLocations.All)
                if (location.Item2 == cell) return true;
            foreach (ValueTuple<ActivityKind, Point, string> site in ActivitySites.All)
                if (site.Item2 == cell) return true;
            for (int i = 0; i < RailDistrict.Stations.Length; i++)
                if (cell == RailDistrict.Stations[i] || cell == EntranceCell(i)) return true;
            if (FrontierLocations.Field.Contains(cell) ||
                Array.IndexOf(FrontierLocations.Mail, cell) >= 0 ||
                Array.IndexOf(FrontierLocations.Rescue, cell) >= 0 ||
                (cell.X >= 22 && cell.X <= 28 && cell.Y >= 9 && cell.Y <= 11)) return true;
            return CampPlot >= 0 && (cell == CampFixture(CampPlot, 0) || cell == CampFixture(CampPlot, 1) ||
                cell == CampFixture(CampPlot, 2));
        }
        private bool PlotHasWater(Point cell)
        {
            // Checks the 3×3 block centred on the plot. Only terrain that ChartTerrain reports
            // counts, so water in an uncharted cell is ignored.
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                {
                    Terrain terrain;
                    if (Map.ChartTerrain(new Point(cell.X + x, cell.Y + y), out terrain) && terrain == Terrain.Water) return true;
                }
            return false;
        }
        private void RefreshFarmIrrigation()
        {
            // Only dry growing plots (stage 1) next to water are watered automatically. Their
            // ripening minute is pulled 85 minutes earlier, limited from below by the first
            // argument of Math.Max.
            for (int i = 0; i < crops.Length; i++)
                if (CropStage(i) == 1 && PlotHasWater(FrontierLocations.Plots[i]))
                { watered[i] = true; crops[i] = Math.Max(FrontierMinutes + 15, crops[i] - 85); }
        }
        internal bool AtFrontier(FrontierSite site)
        {
            // Sites respond within 1.27 units.
            return FrontierCanAct && Near(FrontierLocations.Get(site).Item2, 1.27f);
        }
        private bool InteractFrontier()
        {
            // Riding a frontier vehicle takes priority over every other interaction, and it works
            // even when FrontierCanAct would be false.
            if (OnFrontierVehicle) { UseVehicle(); return true; }
            if (!FrontierCanAct) return false;
            // MailRun works as a bit set whenever it is non-zero. Bit i+1 set means stop i has
            // been delivered. For example, MailRun 5 leaves stop 0 pending and marks stop 1 done.
            for (int i = 0; MailRun > 0 && i < FrontierLocations.Mail.Length; i++)
                if ((MailRun & (1 << (i + 1))) == 0 && Near(FrontierLocations.Mail[i], 1.1f)) { DeliverFrontierMail(i); return true; }
            // Rescue stages 1 to 3 each wait at clue Rescue[stage-1]. Reaching the third clue
            // moves the walker there and opens the rescue activity. Earlier clues add a note and
            // route to the next clue.
            if (RescueStage >= 1 && RescueStage <= 3 && Near(FrontierLocations.Rescue[RescueStage - 1], 1.35f))
            {
                RescueStage++;
                if (RescueStage == 4) { RescueWalker = World.Middle(FrontierLocations.Rescue[2]); OpenActivity(ActivityKind.FrontierRescue); }
                else { StoryNote(RescueStage == 2 ? "看到泥地脚印，向东延伸。" : "捡到沾水的测量记录，救援对象就在前面。"); MarkManualRoute(FrontierLocations.Rescue[RescueStage - 1]); }
                return true;
            }
            // If the rescue activity was closed before a plan was picked, standing at the last
            // clue reopens it.
            if (RescueStage == 4 && RescuePlan == 0 && Near(FrontierLocations.Rescue[2], 1.35f)) { OpenActivity(ActivityKind.FrontierRescue); return true; }
            // The first site in FrontierLocations.All within reach is chosen and becomes the desk
            // that the opened activity works on.
            foreach (var site in FrontierLocations.All)
                if (AtFrontier(site.Item1))
                {
                    FrontierDesk = site.Item1;
                    OpenActivity(ActivityKind.FrontierDesk);
                    return true;
                }
            return false;
        }
        internal string FrontierPrompt()
        {
            // Checks follow the same order as InteractFrontier, so the prompt shown always names
            // the action that pressing interact would take.
            if (OnFrontierVehicle) return FrontierVehicleStatus;
            if (!FrontierCanAct) return null;
            for (int i = 0; MailRun > 0 && i < FrontierLocations.Mail.Length; i++)
                if ((MailRun & (1 << (i + 1))) == 0 && Near(FrontierLocations.Mail[i], 1.1f)) return "邮路 · " + FrontierLocations.MailNames[i];
            if (RescueStage >= 1 && RescueStage <= 3 && Near(FrontierLocations.Rescue[RescueStage - 1], 1.35f)) return "检查救援线索";
            if (RescueStage == 4 && RescuePlan == 0 && Near(FrontierLocations.Rescue[2], 1.35f)) return "与测量员商量救援方式";
            foreach (var site in FrontierLocations.All)
                if (AtFrontier(site.Item1)) return site.Item3;
            return null;
        }
    }
}
