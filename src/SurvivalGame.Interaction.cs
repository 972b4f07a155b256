/*
 * Covers walking-route planning, movement inside tram and metro cabins, village dialogue and
 * errands, market trading, relic notes, revolver fire and the save fields for these, all working
 * on shared game state such as Player, Hour, Health, Pack and Map. SetRoute only prepares a
 * TrailSearch, and UpdateRoute then advances it a step per call, adopts the finished trail and
 * tracks the player's progress along it, replanning when the player or the terrain changes.
 * Interact hands the key press to handlers in a fixed priority order. Conversations are opened by
 * OpenDialogue, and AdvanceDialogue applies their effects only after the last line is passed. Save
 * helpers write and read their fields in the same order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        /// <summary>
        /// Index in Trail of the furthest route cell the player has reached. UpdateRoute only
        /// searches forward from it, so it never moves back.
        /// </summary>
        internal int TrailIndex { get; private set; }

        /// <summary>
        /// Clears any previous plan and, for a non-null target, records the terrain revision, ford
        /// state and road state so UpdateRoute can replan when any of them changes. Passing null
        /// just stops routing. The search itself is only created here and is run later by
        /// UpdateRoute.
        /// </summary>
        internal void SetRoute(Point? target)
        {
            RouteTarget = target;
            search = null; Trail = null; TrailIndex = 0; TrailStatus = "";
            if (!target.HasValue) return;
            lastRouteCell = World.Cell(Player);
            plannedRevision = Map.TerrainRevision;
            plannedFlood = Map.FordsClosed; plannedLog = Map.RoadCleared;
            var targetCell = target.Value;
            // When the target lies on a house, the route ends at that house's door; otherwise it
            // ends at the walkable cell nearest the target cell's centre.
            HouseSite house, targetHouse = VillageMap.TryHouse(targetCell, out house) ? house : VillageMap.HouseAt(World.Middle(targetCell), 0);
            // The finish is searched without the line-of-walk check, because only the player's
            // start must be reachable in a straight line.
            Point? finish = FindAccess(targetHouse == null ? World.Middle(targetCell) : VillageLife.Door(targetHouse), false);
            Point? start = FindAccess(Player, true);
            // If either end has no walkable cell within three rings, no search is made and the
            // status text explains why.
            if (start == null || finish == null) { TrailStatus = "目的地附近没有可走的路线"; return; }
            search = new TrailSearch(Map, start.Value, finish.Value, SwimRoute); TrailStatus = "正在规划前往目的地";
        }
        /// <summary>
        /// Looks through square rings of radius 0 to 3 around the spot's cell and returns the
        /// walkable cell whose centre is closest to the spot. It stops after the first ring that
        /// yields any cell, so a nearer ring always wins over a farther one. It returns null when
        /// none of the 49 cells qualify.
        /// </summary>
        private Point? FindAccess(PointF spot, bool fromPlayer)
        {
            var spotCell = World.Cell(spot);
            Point? access = null;
            float best = float.MaxValue;
            for (int ring = 0; ring <= 3 && access == null; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Keeps only cells on the ring's border, so each cell is tested once across
                    // all rings. For example, ring 2 tests 16 of its 25 cells.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                    var candidate = new Point(spotCell.X + dx, spotCell.Y + dy);
                    // A walking cost of 0 marks a cell that cannot be entered, and such cells are
                    // never chosen.
                    if (Map.WalkingCost(candidate, false) == 0) continue;
                    var point = World.Middle(candidate);
                    float squared = DistanceSquared(spot, point);
                    if (squared >= best) continue;
                    if (fromPlayer) // 从当前位置规划时不穿过地形边界。
                    {
                        // Takes about nine samples per unit of distance, with at least one. A
                        // distance of 1.2 gives ceil(10.8) = 11 samples. Sampling starts at 1, so
                        // it checks the end point but skips the start.
                        int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(squared) * 9));
                        bool clean = true;
                        for (int sample = 1; sample <= steps && clean; sample++)
                            clean = Map.ChartStand(new PointF(
                                spot.X + (point.X - spot.X) * sample / steps,
                                spot.Y + (point.Y - spot.Y) * sample / steps));
                        if (!clean) continue;
                    }
                    access = candidate;
                    best = squared;
                }
            return access;
        }
        /// <summary>
        /// On each call it refreshes the tracked job, and it does nothing while there is no target
        /// or the player is riding a coach or tram. It replans on any world change, advances a
        /// pending search by one step, adopts the finished trail and then matches the player's cell
        /// against it.
        /// </summary>
        internal void UpdateRoute()
        {
            RefreshJob();
            if (!RouteTarget.HasValue || CoachMoving || OnTram) return;
            Point cell = World.Cell(Player);
            // 只有玩家离开最近一次规划时采样过的路线格，才视为需要改道。
            bool movedSincePlan() => Trail.IndexOf(cell) < 0 && cell != lastRouteCell;
            // SetRoute creates a fresh search, which the branch below starts advancing in this
            // same call.
            if (plannedRevision != Map.TerrainRevision || plannedFlood != Map.FordsClosed || plannedLog != Map.RoadCleared)
                SetRoute(RouteTarget);
            if (search != null)
            {
                search.Advance();
                if (!search.Done) return;
                Trail = search.Result; search = null;
                // Recording the cell means a failed search is retried only after the player steps
                // into another cell (see the Trail null check below).
                if (Trail == null) { TrailStatus = "两地之间暂时无法通行"; lastRouteCell = cell; return; }
                TrailIndex = 0;
                if (movedSincePlan()) { SetRoute(RouteTarget); return; }
            }
            else if (cell == lastRouteCell) return;
            bool moved = cell != lastRouteCell;
            lastRouteCell = cell;
            if (Trail == null) { if (moved) SetRoute(RouteTarget); return; }
            // The search starts from TrailIndex, so stepping back onto an earlier cell is not
            // found and, since the cell changed, starts a replan.
            int found = Trail.IndexOf(cell, TrailIndex);
            if (found >= 0) TrailIndex = found;
            else if (moved) { SetRoute(RouteTarget); return; }
            // The last trail cell is the access cell found near the target, so the exact target
            // cell gets a different status from merely reaching its neighbourhood.
            if (TrailIndex == Trail.Count - 1) { TrailStatus = cell == RouteTarget.Value ? "已到达目的地" : "已到达目标附近"; return; }
            // With 6 trail cells and TrailIndex 2, this reports 3 cells left.
            TrailStatus = $"步行路线 · 余 {Trail.Count - 1 - TrailIndex} 格";
        }
        internal bool CabinSeated { get; private set; }
        internal bool CabinReversed { get; private set; }
        internal bool CabinOutside { get; private set; }
        /// <summary>
        /// The outside view can be toggled only while riding a tram or metro.
        /// </summary>
        internal void ToggleCabinView() { if (OnTram || OnMetro) CabinOutside = !CabinOutside; }
        /// <summary>
        /// Flipping the facing direction only applies when seated and looking at the inside of the
        /// cabin.
        /// </summary>
        internal void RotateCabinView() { if ((OnTram || OnMetro) && CabinSeated && !CabinOutside) CabinReversed = !CabinReversed; }
        private void ResetCabin() { CabinWalker = new PointF(6f, 2.5f); CabinSeated = false; CabinOutside = false; CabinReversed = false; }
        /// <summary>
        /// Moves the standing walker inside the cabin. Input is rotated 45 degrees by mixing its
        /// axes with 1/√2, then scaled by 3.6 per unit of delta and clamped to the cabin floor (X
        /// 0.6–11.4, Y 1.34–3.66). For example, travel (1, 0) with delta 0.1 moves both coordinates
        /// by about 0.255.
        /// </summary>
        private void MoveCabin(float delta, PointF travel)
        {
            if (CabinSeated || CabinOutside || travel == PointF.Empty) return;

            PointF screen = new PointF((travel.X + travel.Y) * 0.70710677f, (travel.X - travel.Y) * 0.70710677f);
            CabinWalker = new PointF(Math.Max(0.6f, Math.Min(11.4f, CabinWalker.X + screen.X * 3.6f * delta)),
                Math.Max(1.34f, Math.Min(3.66f, CabinWalker.Y + screen.Y * 3.6f * delta)));
        }
        /// <summary>
        /// Handles the interact key in the cabin in priority order: from the outside view it leaves
        /// if the vehicle waits; if seated it stands up; if the vehicle waits and the walker is
        /// near either end it leaves; otherwise it sits on a seat within about 0.92 units. If none
        /// apply, it shows a hint.
        /// </summary>
        private void InteractCabin()
        {
            if (CabinOutside)
            {
                if (MetroWaiting) LeaveMetro();
                else if (TramWaiting) LeaveTram(TramLeg);
                else SetMessage("车辆在行驶，按 F4 回到车厢。");
                return;
            }
            // Standing up puts the walker in the aisle on the same side as the seat, at 1.86 or
            // 3.13 depending on which half of the cabin the seat lies in.
            if (CabinSeated) { CabinSeated = false; CabinWalker = new PointF(CabinWalker.X, CabinWalker.Y < 2.5f ? 1.86f : 3.13f); return; }
            // Only X positions below 1.7 or above 10.3 count as being at a door.
            if ((MetroWaiting || TramWaiting) && (CabinWalker.X < 1.7f || CabinWalker.X > 10.3f))
            {
                if (OnMetro) LeaveMetro(); else LeaveTram(TramLeg);
                return;
            }
            foreach (PointF seat in CabinSeats)
            {
                if (DistanceSquared(CabinWalker, seat) < 0.85f)
                {
                    CabinWalker = seat; CabinSeated = true; return;
                }
            }
            SetMessage(TramWaiting || MetroWaiting ? "走到车厢两端的车门旁下车。" : "靠近座位按交互键坐下。");
        }

        /// <summary>
        /// Cabin state is saved only while OnTram, and the reader uses the same test, so OnTram
        /// must already be restored before ReadCabin runs or the stream falls out of step.
        /// </summary>
        private void WriteCabin(BinaryWriter w) { if (OnTram) WriteCabinPosition(w); }
        private void WriteCabinPosition(BinaryWriter w) { w.Write(CabinWalker.X); w.Write(CabinWalker.Y); w.Write(CabinSeated); w.Write(CabinOutside); w.Write(CabinReversed); }
        private void ReadCabin(BinaryReader r, int version) { if (OnTram) ReadCabinPosition(r, version); }
        /// <summary>
        /// Positions are read within the same bounds MoveCabin clamps to. Saves older than version
        /// 18 carry no facing flag, so it stays false; the &amp;&amp; also skips that read for
        /// them.
        /// </summary>
        private void ReadCabinPosition(BinaryReader r, int version)
        {
            CabinWalker = new PointF(SaveStore.ReadReal(r, 0.6f, 11.4f), SaveStore.ReadReal(r, 1.34f, 3.66f));
            CabinSeated = r.ReadBoolean(); CabinOutside = r.ReadBoolean(); CabinReversed = version >= 18 && r.ReadBoolean();
        }
        /// <summary>
        /// Returns the visible villager within 2.5 units of the player, optionally only of one
        /// role. Villagers who are hidden or whose house counter is staffed for a story scene are
        /// skipped. Because the comparison is &lt;=, a later house at an equal distance replaces an
        /// earlier one.
        /// </summary>
        internal HouseSite NearbyVillager(HouseRole? role = null)
        {
            HouseSite best = null;
            float bestDistance = 6.25f;
            foreach (var house in VillageMap.Houses)
            {
                if (role.HasValue && role.Value != house.Role) continue;
                var pose = VillageLife.Get(house, Hour, Map.VillageBridgeOpen, DenProgress == 5);
                if (StoryCounterStaffed(house) || !pose.Visible) continue;
                float distance = DistanceSquared(Player, pose.Position);
                if (distance <= bestDistance) { bestDistance = distance; best = house; }
            }
            return best;
        }
        /// <summary>
        /// DialogueLine is clamped to the last line, so the text stays readable even after the
        /// index passes the end. An empty line set gives an empty string.
        /// </summary>
        internal string DialogueText => dialogueLines.Length != 0 ? dialogueLines[Math.Min(DialogueLine, dialogueLines.Length - 1)] : "";
        internal bool IsDialogueOpen => conversation != Conversation.None;
        internal int WallCost => carpenterAdvice ? 3 : 4;

        /// <summary>
        /// Marks each village as discovered once, when the player comes within about 3.74 units of
        /// its centre. HashSet.Add returns false for known ids, so the event fires only once. It
        /// then completes the river quest near the east camp and starts the chief's talk
        /// automatically within about 1.6 units. Both are skipped while a dialogue is open.
        /// </summary>
        private void TrackVillageAndQuest()
        {
            foreach (var village in VillageMap.Villages)
            {
                var centered = World.Middle(village.Center);
                if (DistanceSquared(Player, centered) <= 14f && discoveredVillages.Add(village.Id))
                    Emit(GameEventType.VillageDiscovered, centered, PointF.Empty, village.Name);
            }
            if (IsDialogueOpen) return;
            if (Task == Quest.ExploreRiver && DistanceSquared(Player, World.Middle(VillageMap.EastCamp)) <= 4f)
            {
                Task = Quest.Completed; SetMessage("已到达河东营地。可以继续沿小路探索。");
                Emit(GameEventType.QuestCompleted, World.Middle(VillageMap.EastCamp), PointF.Empty, null);
                return;
            }
            var chiefPose = VillageLife.Get(VillageMap.Houses[0], Hour, Map.VillageBridgeOpen, DenProgress == 5);
            // Passing false means a full backpack during the report stage shows nothing here, so
            // walking past does not repeat the warning.
            if (chiefPose.Visible && DistanceSquared(Player, chiefPose.Position) < 2.6f) TalkToChief(false);
        }
        /// <summary>
        /// Returns the house whose cell centre is nearest the player, within a squared distance of
        /// just over 5.52 (about 2.35 units). The continue applies only to houses that are too far,
        /// and a later house at an equal distance wins.
        /// </summary>
        internal HouseSite NearbyHouse()
        {
            HouseSite best = null; float bestDistance = 5.5224996f;
            foreach (var house in VillageMap.Houses)
            {
                float distance = DistanceSquared(Player, World.Middle(house.Cell));
                if (distance > bestDistance) continue; best = house; bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Stops at the first handler that accepts the key press. Swimming sits in the chain, so
        /// while swimming every handler after it is skipped. Chief quest talk takes priority over
        /// any nearer villager. Otherwise the nearest visible villager is used, or failing that the
        /// nearest house.
        /// </summary>
        internal void Interact()
        {
            if (Health <= 0 || IsDialogueOpen) return;
            if (Indoors) { InteractIndoors(); return; }
            if (InteractFrontier() || Swimming || InteractMetro() || InteractActivities() || InteractRail() || InteractExpansion() || InteractCoach()) return;
            if (InteractRoad()) return;
            if (TryEnterHouse()) return;
            if (InteractCamp() || InteractRelic()) return;
            if (TowerInteraction()) return;
            if (NearbyVillager(HouseRole.Chief) != null && TalkToChief(true)) return;
            var house = NearbyVillager() ?? NearbyHouse();
            if (house == null) return;
            if (house.Role == HouseRole.Chief && TalkToChief(true)) return;
            var pose = VillageLife.Get(house, Hour, Map.VillageBridgeOpen, DenProgress == 5);
            // A house found only by distance may have its villager hidden for the night; the
            // player is told to come back and a rejection event is emitted.
            if (!pose.Visible) { SetMessage(house.Name + " · 村民已休息，06:00 后再来。"); Emit(GameEventType.InventoryRejected, Player, PointF.Empty, null); return; }
            TalkAtHouse(house, pose.Position);
        }

        /// <summary>
        /// Opens the chief's introduction or report talk and returns true when it did so or
        /// reported a full pack. It returns false in every other quest stage, so the caller can go
        /// on to other handlers.
        /// </summary>
        private bool TalkToChief(bool explainFull = false)
        {
            var pose = VillageLife.Get(VillageMap.Houses[0], Hour, Map.VillageBridgeOpen, DenProgress == 5);
            if (Task == Quest.FindVillage) OpenDialogue("村长", Introduction, Conversation.Introduction, pose.Position);
            else if (Task == Quest.ReturnToChief)
            {
                // Room for 8 wood is checked before talking, but AdvanceDialogue checks again when
                // adding, because the pack can change while the dialogue is open.
                if (Pack.CanAdd(Item.Wood, 8)) OpenDialogue("村长", Report, Conversation.Report, pose.Position);
                else if (explainFull) BackpackFull();
            }
            else return false;
            return true;
        }
        /// <summary>
        /// Special errand talks take over first. The house is stored in talkingHouse so
        /// ApplyHouseService can act on it when the dialogue closes, and lines for one-time
        /// services change once the house id is in claimedHouses.
        /// </summary>
        private void TalkAtHouse(HouseSite house, PointF location)
        {
            if (SpecialVillageTalk(house, location)) return;
            talkingHouse = house; bool received = claimedHouses.Contains(house.Id);
            string[] lines; lines = house.Role switch {
                HouseRole.Chief => new[] { "红土村沿三条小路建成。东边过桥，北边的小路通往北岔村。" },
                HouseRole.Carpenter => new[] { carpenterAdvice ? "用我教的方法，木墙只需 3 个木材。" : "我教你一道省料的榫口。以后砌一段木墙只要 3 个木材。" },
                HouseRole.Supply => new[] { received ? "此前留给你的木材已领走。沿路还能找到树。" : "这里留了 5 个木材。拿去添柴，等火势弱了再用。" },
                HouseRole.Medic => new[] { received ? "草药已经领过了。受伤时可从背包取用。" : "收好这份草药。受伤后在背包里使用，可回复最多 35 点生命。" },
                HouseRole.Inn => new[] { received ? "这间旅屋仍能遮风避雨。" : "坐一会儿，旅人的歇脚床可以恢复最多 20 点生命。" },
                HouseRole.Kitchen => new[] { received ? "锅里又热着汤，可惜今天这一份已喝过了。" : "尝一碗热汤，可以恢复最多 20 点生命。" },
                HouseRole.Archive => new[] { "旧航记上画着北岔的瞭望台。修好它，可以从高处认出林间小径。" },
                HouseRole.Textile => new[] { "剑麻坡的纤维送到这里。织布机把它们织成帆布。营业时可以在柜前交易。" },
                HouseRole.Cannery => new[] { "我们收本河的鲜鱼。清理、入罐、贴签，都在这一间厂房里完成。" },
                HouseRole.Depot => new[] { "北边是运原料的车道，南面是工人街。工厂的货从西门货运站发往各村。" },
                HouseRole.RowHouse => new[] { "这条街住着织布工、打包工和车夫。早上他们从广场边走去上班。" },
                _ => new[] { "看路牌。向北能到北岔村，循东边的小路过桥能到河东驿村。" }
            };
            OpenDialogue(house.Name, lines, Conversation.House, location);
        }
        private void OpenDialogue(string speaker, string[] lines, Conversation mode, PointF position)
        {
            // Opening always starts at the first line, replacing any previous conversation.
            Speaker = speaker; dialogueLines = lines; conversation = mode; speakerPosition = position; DialogueLine = 0;
            Emit(GameEventType.DialogueOpened, position, PointF.Empty, null);
        }
        internal void AdvanceDialogue()
        {
            if (!IsDialogueOpen) return; DialogueLine++;
            if (DialogueLine < dialogueLines.Length)
            {
                Emit(GameEventType.DialogueLine, speakerPosition, PointF.Empty, null);
                return;
            }
            var finished = conversation; conversation = Conversation.None;
            Emit(GameEventType.DialogueClosed, speakerPosition, PointF.Empty, null);
            if (finished == Conversation.Introduction)
            { Task = IsNight ? Quest.WaitForDawn : Quest.Gather; FollowJob(TrackedJob.Camp); Emit(IsNight ? GameEventType.QuestWaiting : GameEventType.QuestAccepted, Player, PointF.Empty, null); }
            else if (finished == Conversation.Report)
            {
                if (Pack.TryAdd(Item.Wood, 8))
                {
                    Task = Quest.ExploreRiver;
                    SetMessage("领取 8 个木材 · 沿东边小路过桥。");
                    Emit(GameEventType.RewardReceived, Player, PointF.Empty, null);
                }
                else BackpackFull();
            }
            else if (finished == Conversation.House) ApplyHouseService(talkingHouse);
            else if (finished == Conversation.AcceptDelivery || finished == Conversation.FinishDelivery) CompleteDeliveryDialogue(finished);
            else FinishStoryConversation(finished);
            // Cleared after every close, so a house service is never applied to a later
            // conversation.
            talkingHouse = null;
        }
        /// <summary>
        /// Grants a house's one-time service after its talk. Supply and medic rewards are marked
        /// claimed only after the item fits, so with a full pack the player can come back later.
        /// The carpenter advice is kept in its own flag rather than in claimedHouses.
        /// </summary>
        private void ApplyHouseService(HouseSite house)
        {
            string note = null;
            if (house.Role == HouseRole.Carpenter && !carpenterAdvice) { carpenterAdvice = true; note = "学会省料榫口 · 木墙耗材降到 3"; }
            else if (house.Role == HouseRole.Supply && !claimedHouses.Contains(house.Id))
            {
                if (!Pack.TryAdd(Item.Wood, 5)) { BackpackFull(); return; }
                claimedHouses.Add(house.Id); note = "领取营地物资 · +5 木材";
            }
            else if (house.Role == HouseRole.Medic && !claimedHouses.Contains(house.Id))
            {
                if (!Pack.TryAdd(Item.Herb, 1)) { BackpackFull(); return; }
                claimedHouses.Add(house.Id); note = "草药已收入背包";
            }
            else if ((house.Role == HouseRole.Kitchen || house.Role == HouseRole.Inn) && Health < 100 && claimedHouses.Add(house.Id))
            {
                int gained = Math.Min(20, 100 - Health); Health += gained; note = $"恢复体力 · +{gained} 生命";
            }
            if (note != null) { SetMessage(note); Emit(GameEventType.HouseService, World.Middle(house.Cell), PointF.Empty, note); }
        }

        internal void ReportCheckpoint(GameEventType type)
        {
            // Any event type other than loaded or saved is reported as a failure.
            string note = type == GameEventType.CheckpointLoaded ? "已继续上次的存档" : type == GameEventType.CheckpointSaved ? "进度已存档" : "未能读取或写入存档";
            SetMessage(note); Emit(type, Player, PointF.Empty, note);
        }

        /// <summary>
        /// Houses 3 and 11 start and end the medicine errand. Offering it needs no errand started
        /// and an hour from 6 up to but not including 19. Handing over needs the parcel to be
        /// carried. In every other case the house uses its normal lines.
        /// </summary>
        private bool SpecialVillageTalk(HouseSite house, PointF location)
        {
            if (house.Id == 3 && Delivery == DeliveryTask.Available && Hour >= 6 && Hour < 19)
            {
                OpenDialogue("红土草药师", new[] { "河东旅店有人等着用药。把这包药交给旅店老板。",
                    "大雨时别下浅滩。走红土村东边的木桥，或者走瞭望台地图标出的捷径。" }, Conversation.AcceptDelivery, location);
                return true;
            }
            if (house.Id == 11 && Delivery == DeliveryTask.Carrying)
            {
                OpenDialogue("河东旅店老板", new[] { "药送到了！幸亏你走的是桥，浅滩一涨水就很难过。",
                    "带走这张储物箱图纸。你可以在自己的营地放箱子了。" }, Conversation.FinishDelivery, location);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The errand state is checked again when the dialogue closes. Accepting adds the parcel
        /// before changing state, so a full pack leaves the errand unstarted. Finishing needs the
        /// parcel to be spent from the pack; otherwise nothing changes.
        /// </summary>
        private void CompleteDeliveryDialogue(Conversation finished)
        {
            if (finished == Conversation.AcceptDelivery && Delivery == DeliveryTask.Available)
            {
                if (!Pack.TryAdd(Item.MedicineParcel, 1)) { BackpackFull(); return; }
                Delivery = DeliveryTask.Carrying; FollowJob(TrackedJob.Delivery); SetMessage("雨夜送药 · 药包已装入背包。");
                Emit(GameEventType.DeliveryAccepted, Player, PointF.Empty, null);
            }
            else if (finished == Conversation.FinishDelivery && Delivery == DeliveryTask.Carrying && Pack.TrySpend(Item.MedicineParcel, 1))
            {
                Delivery = DeliveryTask.Delivered; SetMessage("药包已交付 · 学会建造储物箱。");
                Emit(GameEventType.DeliveryFinished, Player, PointF.Empty, null);
            }
        }

        /// <summary>
        /// Markets trade from 8:00 up to 17:00, and house 18 stays shut while CanneryStopped is
        /// set.
        /// </summary>
        internal bool MarketOpen(VillageMarket market) => Hour >= 8f && Hour < 17f && (market.House.Id != 18 || !CanneryStopped);
        /// <summary>
        /// Returns the first open market in VillageMarket.All that the player can reach. Indoors,
        /// that means being in that market's room within about 2.28 units of its service point.
        /// Outdoors, the trader must be working and within 2.5 units.
        /// </summary>
        internal VillageMarket NearbyMarket()
        {
            if (Hour < 8f || Hour >= 17f || IsDialogueOpen || Health <= 0) return null;
            foreach (var market in VillageMarket.All)
            {
                if (!MarketOpen(market)) continue;
                if (Indoors) { if (Room == market.House && DistanceSquared(IndoorPosition, RoomPlan.For(Room.Role).Service) <= 5.2f) return market; continue; }
                var pose = VillageLife.Get(market.House, Hour, Map.VillageBridgeOpen, DenProgress == 5);
                if (pose.Working && DistanceSquared(Player, pose.Position) <= 6.25f) return market;
            }
            return null;
        }
        internal bool Trade(VillageMarket market, int index)
        {
            // The market must still be the one NearbyMarket returns, compared by reference, so a
            // market chosen earlier cannot trade after the player walks away or it closes. The
            // index must also fall within the offers available to this game.
            if (market == null || !ReferenceEquals(NearbyMarket(), market) || index < 0 || index >= market.Count(this)) return false;
            ExchangeOffer offer = market.OfferAt(index);
            // A single Exchange call takes the cost and gives the goods. The final pair passes an
            // empty item with amount 0.
            if (!Pack.Exchange(offer.Wanted, offer.Cost, offer.Goods, offer.Amount, Item.Empty, 0))
            { SetMessage("物资不足，或背包没有可用格位。"); Emit(GameEventType.InventoryRejected, Player, PointF.Empty, null); return false; }
            SetMessage("交换完成 · 物品已收入背包。"); Emit(GameEventType.TradeMade, Player, PointF.Empty, null); return true;
        }
        internal void MarketGuide() => SetMessage(Hour < 8f || Hour >= 17f ? "交易时段为 08:00–17:00。" : "靠近村里的商人或锦河城的工厂柜台可以交易。");
        /// <summary>
        /// The first inspection sets RelicChart, tracks the relic job and opens a two-line dialogue
        /// in Tower mode, which ends through FinishStoryConversation. Later inspections only show a
        /// reminder.
        /// </summary>
        internal void InspectRuins()
        {
            if (RelicChart) { SetMessage("桌上还摊着原来的测绘图。两处坐标已记在地图上。"); return; }
            RelicChart = true; FollowJob(TrackedJob.Relics); string note = "在西林旧测绘室找到地图和日记残页。两处标记可能藏着同一队人的手稿。";
            OpenDialogue("旧测绘图", new[] { "桌上有一张褪色地图，边角压着一页日记。", "西边的第一个标记记着渡河路线。东南面的另一个标记旁写着：‘离开前把记录放在这里。’" }, Conversation.Tower, Player);
            Emit(GameEventType.RelicClue, Player, PointF.Empty, note);
        }
        /// <summary>
        /// Each relic cache owns one bit of RelicNotes: index 0 is bit 1 and index 1 is bit 2, so a
        /// value of 3 means both are found. Only the first cache within about 1.45 units is
        /// handled, and a cache already found only repeats a notice.
        /// </summary>
        private bool InteractRelic()
        {
            if (!RelicChart) return false;
            for (int index = 0; index < VillageMap.RelicCaches.Length; index++)
            {
                var point = World.Middle(VillageMap.RelicCaches[index]);
                if (DistanceSquared(Player, point) > 2.1f) continue;
                int bit = 1 << index;
                if ((RelicNotes & bit) != 0) { SetMessage("这里的测绘记录已收录。"); return true; }
                RelicNotes |= bit;
                string note = index == 0 ? "找到渡河记录。考察队在大雨里改走了木桥，沿岸留下了绳结记号。" : "找到最后一页手稿。考察队离开林地前，把完整路线留给了下一位旅人。";
                if (RelicNotes == 3) note += " 两处记录已拼合。";
                SetMessage("找到一段测绘记录 · 已收入旅行日记。"); Emit(GameEventType.RelicClue, point, PointF.Empty, note); return true;
            }
            return false;
        }
        private void WriteWayfarer(BinaryWriter writer)
        {
            // The reader must follow the same order: errand state, chart flag, relic bits, then
            // camp storage.
            writer.Write((int)Delivery); writer.Write(RelicChart); writer.Write(RelicNotes); Map.WriteCampStorage(writer);
        }
        private void ReadWayfarer(BinaryReader reader)
        {
            // The errand state is read in the range 0–2 and the relic bits in 0–3.
            Delivery = (DeliveryTask)SaveStore.ReadInt(reader, 0, 2); RelicChart = reader.ReadBoolean(); RelicNotes = SaveStore.ReadInt(reader, 0, 3);
            // The save is rejected when carrying the errand does not match holding exactly one
            // parcel, or when relic notes exist without the chart. The pack must therefore be
            // loaded before this runs.
            if ((Delivery == DeliveryTask.Carrying) != (Pack.Quantity(Item.MedicineParcel) == 1) || (!RelicChart && RelicNotes != 0)) throw new InvalidDataException();
            Map.ReadCampStorage(reader);
        }

        /// <summary>
        /// Falls back to the axe whenever the pack holds no revolver, even if the revolver is still
        /// selected.
        /// </summary>
        internal Item HeldWeapon => revolverSelected && Pack.Quantity(Item.Revolver) > 0 ? Item.Revolver : Item.Axe;
        internal void SelectWeapon(Item item)
        {
            if (item == Item.Revolver && Pack.Quantity(Item.Revolver) == 0) { SetMessage("背包里还没有左轮。可以到新和枪械铺购买。"); return; }
            revolverSelected = item == Item.Revolver;
        }
        /// <summary>
        /// Fires along the aimed direction for up to 8 units. It refuses to fire in many states, on
        /// village ground and before the 0.65 cooldown ends. The shot stops at the first blocking
        /// cell, measured to that cell's centre. Among beasts in a lane 0.55 units to either side,
        /// the nearest one with clear line of sight is hit. Each candidate shrinks hitDistance, so
        /// only closer beasts can replace it.
        /// </summary>
        internal void UseRevolver(PointF destination)
        {
            if (HeldWeapon != Item.Revolver || Health <= 0 || IsDialogueOpen || Indoors || InRailStation || OnTram || CoachSeated || Swimming) return;
            if (VillageMap.IsVillageGround(World.Cell(Player))) { SetMessage("村庄和城市内收起武器。"); return; }
            if (PlayTime < readyToFire) return;
            const float LaneWidth = 0.55f, Range = 8f;
            PointF direction = Normalize(new PointF(destination.X - Player.X, destination.Y - Player.Y));
            // A destination on the player gives no direction, so nothing fires and the cooldown is
            // not started.
            if (direction == PointF.Empty) return;
            readyToFire = PlayTime + 0.65f;
            PointF geometricEnd = new PointF(Player.X + direction.X * Range, Player.Y + direction.Y * Range);
            Point? blocked = Raycast(Player, geometricEnd, Range);
            float geometricHit = blocked.HasValue ? (float)Math.Sqrt(DistanceSquared(Player, World.Middle(blocked.Value))) : Range;
            Beast target = null; float hitDistance = geometricHit;
            foreach (var beast in Beasts)
            {
                if (beast.Retreat > 0 || VillageMap.IsVillageGround(World.Cell(beast.Position))) continue;
                float offsetX = beast.Position.X - Player.X, offsetY = beast.Position.Y - Player.Y;
                float along = offsetX * direction.X + offsetY * direction.Y;
                // along is the distance ahead of the player and across is the sideways offset.
                // With direction (1, 0) and offset (3, 0.4): along = 3 and across = −0.4, which is
                // inside the lane.
                float across = offsetX * direction.Y - offsetY * direction.X;
                if (along <= 0 || along >= hitDistance || Math.Abs(across) > LaneWidth) continue;
                if (Raycast(Player, beast.Position, Range).HasValue) continue;
                target = beast; hitDistance = along;
            }
            PointF end = new PointF(Player.X + direction.X * hitDistance, Player.Y + direction.Y * hitDistance);
            // The shot always emits an effect line to the end point and makes noise with radius
            // 14, whether or not it hits.
            Emit(GameEventType.RevolverFired, Player, end, null); MakeNoise(Player, 14f);
            if (target == null) { SetMessage("没有击中野兽。"); return; }
            target.Windup = 0f; target.Recovery = 0.75f; target.Alert = 0f;
            // The first hit makes the beast retreat for 2.5; the second and any later hit, for 9.
            // Beasts already retreating are skipped by the lane search.
            target.Retreat = ++target.RevolverHits >= 2 ? 9f : 2.5f;
            SetMessage(target.RevolverHits >= 2 ? "变异野兽被击退，逃向林中。" : "击中变异野兽，它暂时退开。"); Emit(GameEventType.BeastRepelled, target.Position, PointF.Empty, null);
        }
        internal Construction Selected { get; private set; }
        /// <summary>
        /// Night runs from 18:00 to just before 6:00 and wraps past midnight.
        /// </summary>
        internal bool IsNight { get { return Hour >= 18f || Hour < 6f; } }
        internal event Action<GameEvent> Feedback;
        internal event Action DawnCheckpoint;
        internal readonly Backpack Pack = new Backpack(true);
        internal readonly Dictionary<Point, PinKind> Pins = new Dictionary<Point, PinKind>();
        internal readonly List<JournalEntry> Journal = new List<JournalEntry>();
        internal PointF AtlasOrigin = new PointF(-14f, -23f);
        internal readonly List<AlbumPhoto> Photos = new List<AlbumPhoto>();
        internal readonly Backpack RestChest = new Backpack(false);
        internal int CampPlot { get; private set; } = -1;
        private int cardsPrizeDay = -1, boardPrizeDay = -1;
        private int storeSaleSlot = -1;
        private int campMealDay = -1;
        private readonly Queue<PointF> footprints = new Queue<PointF>();
        private readonly byte[] friends = new byte[3];
        private readonly byte[] toolHealth = new byte[] { 100, 100, 100 };
        private readonly int[] crops = new int[FrontierLocations.Plots.Length];
        private readonly bool[] watered = new bool[FrontierLocations.Plots.Length];
        internal int WorkOrder { get; private set; } = -1;
        private int workCompletedDay = -1;
        private readonly int[] marketBids = new int[MarketGoods.Length];
        private int marketDay = -1;
        internal readonly Backpack LodgeChest = new Backpack(false);
        private int raftDay = -1;
        internal int LetterRecipient { get; private set; } = -1;
        private int metroRepairDay = -1;
        private readonly byte[] metroNightJobs = new byte[3];
        internal int MetroStation { get; private set; } = -1;
        private readonly byte[] metroStocks = new byte[40];
        private int metroStockDay = -1;
        internal int TramLeg { get; private set; } = -1;
        internal readonly RoadJob[] RoadJobs = new RoadJob[3];

        internal PointF GuidePosition = World.Middle(RiverDistrict.LostGuide);
        internal PointF EscortPosition = World.Middle(RiverDistrict.EscortStart);
        internal int MetroFrom { get; private set; } = -1;

        internal float Stamina { get; private set; } = MaxStamina;
        internal int RailStation { get; private set; } = -1;
        internal int TicketFrom { get; private set; } = -1;
        internal int TicketTo { get; private set; } = -1;
        internal readonly List<TrailMark> Tracks = new List<TrailMark>();
        internal string TrailStatus { get; private set; } = "";

        internal PointF CabinWalker { get; private set; } = new PointF(6f, 2.5f);
        private readonly HashSet<int> claimedHouses = new HashSet<int>();
        private readonly HashSet<int> discoveredVillages = new HashSet<int>();
        /// <summary>
        /// Starts empty so DialogueText returns an empty string before any talk.
        /// </summary>
        private string[] dialogueLines = Array.Empty<string>();
        internal string Speaker { get; private set; } = "村长";
        internal readonly World Map = new World();
        internal readonly List<Beast> Beasts = new List<Beast>();
        private readonly Random random = new Random();
        internal PointF Player = new PointF(18.5f, 18.5f);
        internal int Health = 100;
        internal float Hour = 9f;
        internal string Message = "";
        /// <summary>
        /// Refreshes the map around the starting position, then loads eight more areas before the
        /// first frame.
        /// </summary>
        internal SurvivalGame()
        {
            Map.Refresh(Player, PointF.Empty);
            for (int grow = 0; grow < 8; grow++) Map.LoadNextArea();
        }
    }
}
