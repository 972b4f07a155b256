/*
 * Runs one slice of the survival game: a per-frame tick, player harvesting and building, and the
 * night beasts, followed by fixed trade, quest and layout tables. Update is the single entry point
 * for each frame. It always advances the clock, fires and tracks, then hands movement to whichever
 * transport mode is active, and only on foot does it go on to area loading, quests and beasts.
 * Harvest, BeginPlacement, CraftKit and Construct are called from input and share the Pack
 * inventory and the Task quest state with Update and ChangePhase. Raycast, Move and CanStand are
 * the common collision helpers used by the player, by placement checks and by beasts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelreVio.Standalone {
    internal sealed partial class SurvivalGame {
        /// <summary>
        /// Per-beast AI state. Windup, Recovery and Cooldown are countdown timers for the attack
        /// cycle. Retreat is a countdown during which the beast flees. Age delays any action just
        /// after spawning. Orbit is a side sign of -1 or 1, picked at random by TrySpawn and 1 by
        /// default.
        /// </summary>
        internal sealed class Beast {
            internal PointF Position;
            internal PointF Direction;
            internal float Windup;
            internal float Recovery;
            internal float Cooldown;
            internal float WalkDistance;
            internal float Age;
            internal bool Moving;
            internal bool AtFireEdge;
            internal int RevolverHits;
            internal float Retreat;
            internal bool StoryBeast;
            internal float Alert;
            internal PointF PatrolCenter;
            internal PointF KnownTarget;
            internal float TrackDistance;
            internal float Orbit = 1;
        }

        /// <summary>
        /// Set by BeginPlacement and cleared by CancelPlacement or by the first Construct that
        /// passes PlacementProblem.
        /// </summary>
        internal bool Placing { get; private set; }

        /// <summary>
        /// travel is this frame's movement input, and PointF.Empty means no input. isOffscreen is
        /// used only to choose beast spawn points, so new beasts never appear in view.
        /// </summary>
        internal void Update(float delta, PointF travel, Func<PointF, bool> isOffscreen) {
            PlayTime += delta;
            if (messageTime > 0 && (messageTime -= delta) <= 0) Message = "";
            bool night = IsNight;
            float previousHour = Hour;
            // A full 24-hour day takes 240 units of delta. For example, delta 10 moves Hour
            // forward by exactly 1. The modulo wraps past midnight.
            Hour = (Hour + delta * 24f / 240f) % 24f;
            // A wrap leaves Hour below its previous value, and that is how a new day is detected.
            // Veins are resynced once per new day, or on every tick while underground.
            if (Hour < previousHour) { Day++;
                Map.SyncVeins(Day, Player);
            } else if (Underground) Map.SyncVeins(Day, Player);
            RefreshWeather(true);
            BurnFires(delta);
            AgeTracks(delta);
            // IsNight was sampled before Hour changed, so ChangePhase runs exactly on the tick
            // that crosses dusk or dawn. Sprinting is reset on every tick, not only on a phase
            // change.
            if (night != IsNight) ChangePhase(); Sprinting = false;
            // A downed player still sees time, fires and tracks advance, but nothing below this
            // line runs.
            if (Health <= 0) return;
            TickStall();
            TickFrontierLife(delta);
            // Transport modes are checked in a fixed priority order, and each ends the tick early,
            // so at most one of them moves the player per frame.
            if (OnFrontierVehicle) {
                MoveDrivenVehicle(delta, travel); RecoverStamina(delta); return;
            } if (OnMetro) {
                MoveCabin(delta, travel);
                AdvanceMetro(delta);
                RecoverStamina(delta);
                return;
            } if (InMetroStation) {
                WalkMetro(delta, travel);
                RecoverStamina(delta);
                return;
            } if (RaftActive) { TickRaft(delta, travel); return; }
            // A tram rider's cabin movement does not end the tick. The || short-circuits, so
            // AdvanceCoach is skipped whenever AdvanceTram returns true.
            if (OnTram) MoveCabin(delta, travel);
            if (AdvanceTram(delta) || AdvanceCoach(delta)) { RecoverStamina(delta); return; }
            if (InRailStation) { MoveRailLobby(travel, delta); RecoverStamina(delta); return; }
            if (!IsDialogueOpen) MoveExplorer(delta, travel);
            // The map streams in only while the player is actually moving outdoors with no
            // dialogue open. AreaEntered fires only when that refresh shifts Map.Center.
            if (Indoors) return; if (travel != PointF.Empty && !IsDialogueOpen) { Point before = Map.Center; Map.Refresh(Player, travel); if (Map.Center != before) Emit(GameEventType.AreaEntered, Player); }
            Map.LoadNextArea(); if (travel != PointF.Empty) CheckStationEntrance();
            if (InRailStation) return; TrackVillageAndQuest();
            UpdateRoadLife(delta);
            UpdateChapterEscort(delta);
            // By day, and only above ground, story beasts keep updating while ordinary beasts stay
            // frozen. Any beast whose cell has no ground is dropped. The return below keeps
            // night-only logic out of daytime and underground play.
            UpdateCityEscort(delta); if (!IsNight && !Underground) { foreach (Beast beast in Beasts) if (beast.StoryBeast) UpdateBeast(beast, delta); Beasts.RemoveAll(beast => beast.StoryBeast && !Map.TryGround(World.Cell(beast.Position), out _)); } if (!IsNight || Underground) return;
            foreach (Beast beast in Beasts) UpdateBeast(beast, delta);
            Beasts.RemoveAll(beast => !Map.TryGround(World.Cell(beast.Position), out _));
            spawnDelay -= delta;
            // New beasts spawn only when the timer expires, fewer than 4 are alive, and the player
            // is off village ground. The timer keeps counting down below zero until all three
            // conditions hold.
            if (spawnDelay <= 0 && Beasts.Count < 4 && !VillageMap.IsVillageGround(World.Cell(Player))) {
                // Spawning slows to one try every 9 units only after the den is confirmed and
                // while the player stands at a cell with Y < 0 and X < 28. Everywhere else it is
                // every 2.5. The delay is reset before TrySpawn, so a failed placement still waits
                // a full interval.
                spawnDelay = DenProgress == 5 && World.Cell(Player).Y < 0 && World.Cell(Player).X < 28 ? 9 : 2.5f;
                TrySpawn(isOffscreen);
            }
        }

        /// <summary>
        /// Runs once per dusk or dawn crossing. It reads IsNight after the change, so the first
        /// branch is dusk.
        /// </summary>
        private void ChangePhase() {
            if (IsNight) {
                // The first beast can appear 1.2 units after dusk instead of waiting a normal
                // spawn interval.
                spawnDelay = 1.2f; Emit(GameEventType.Sunset, Player);
                // Night arriving while the gather quest is unfinished fails it, and the message
                // below then uses the general nightfall text.
                if (Task == Quest.Gather) { Task = Quest.Failed; Emit(GameEventType.QuestFailed, Player); }
                SetMessage(Task == Quest.SurviveNight ? "守到天亮 · 记得添柴维持火光。" : "天黑了。留意林子边缘。");
            } else {
                Emit(GameEventType.Sunrise, Player); SetMessage("天亮了，林子恢复了平静。");
                // Dawn removes every beast, story beasts included, and emits a departure event for
                // each one first.
                foreach (Beast beast in Beasts) Emit(GameEventType.BeastDeparted, beast.Position); Beasts.Clear();
                // These two transitions cannot chain, because WaitForDawn becomes Gather and not
                // SurviveNight. SurviveNight advances only if the player is alive.
                if (Task == Quest.WaitForDawn) { Task = Quest.Gather; Emit(GameEventType.QuestAccepted, Player); }
                if (Task == Quest.SurviveNight && Health > 0) { Task = Quest.ReturnToChief; Emit(GameEventType.DawnReached, Player); }
                if (Health > 0) DawnCheckpoint?.Invoke();
            }
        }

        /// <summary>
        /// The ray runs from the player toward the click, limited to ChopRange. The first blocking
        /// cell it meets is tested as a vein, then a resource, then a tree, and the first match
        /// wins.
        /// </summary>
        internal void Harvest(PointF target) {
            if (Health <= 0 || IsDialogueOpen || Indoors || InRailStation || CoachSeated || OnTram || MetroInterior || RaftActive || OnFrontierVehicle || Swimming) return;
            PointF direction = Normalize(new PointF(target.X - Player.X, target.Y - Player.Y));
            Emit(GameEventType.HarvestSwing, Player, direction);
            Point? hit = Raycast(Player, target, ChopRange);
            if (hit.HasValue && Map.TryVein(hit.Value, out int vein)) { MineVein(hit.Value, vein); return; }
            if (hit.HasValue && Map.TryResource(hit.Value, out Item resource)) {
                // Berries give 3, other resources give 2, and stone gives 3 plus the number of
                // picks carried. For example, 2 picks yield 5 stone.
                int amount = resource == Item.Berry ? 3 : resource == Item.Stone ? 3 + Pack.Quantity(Item.Pick) : 2;
                // Items are added before the node is removed, so a full pack leaves the resource
                // in the world.
                if (!Pack.TryAdd(resource, amount)) { BackpackFull(); return; }
                Map.CollectResource(hit.Value);
                string name = resource == Item.SisalFiber ? " 剑麻纤维" : resource == Item.Berry ? " 野果" : resource == Item.Stone ? " 石料" : " 藤蔓";
                string summary = "+" + amount + name;
                SetMessage("采集完成 · " + summary);
                Emit(GameEventType.ResourceGathered, World.Middle(hit.Value), text: summary);
                MakeNoise(World.Middle(hit.Value), 10);
                return;
            } if (hit.HasValue && Map.HasTree(hit.Value)) {
                if (!CheckTool(0)) return;
                if (!Pack.TryAdd(Item.Wood, 5)) { BackpackFull(); return; }
                Map.Chop(hit.Value);
                WearTool(0, 4);
                // Gather progress is capped at 10, the amount the campfire step in Construct
                // requires. Two chops reach it.
                if (Task == Quest.Gather) Collected = Math.Min(RequiredWood, Collected + 5);
                SetMessage("获得 5 个木材");
                Emit(GameEventType.TreeChopped, World.Middle(hit.Value), direction);
                MakeNoise(World.Middle(hit.Value), 16);
            } else {
                SetMessage("靠近树木，再沿无遮挡的方向点击采集。");
                // The miss effect is drawn along the aim direction at the click distance, clamped
                // to ChopRange.
                float length = Math.Min(ChopRange, (float)Math.Sqrt(DistanceSquared(Player, target)));
                Emit(GameEventType.HarvestMissed, new PointF(Player.X + direction.X * length, Player.Y + direction.Y * length));
            }
        }

        internal bool BeginPlacement(Item kit) {
            if (!IsKit(kit) || Pack.Quantity(kit) == 0 || Health <= 0 || IsDialogueOpen) return false;
            if (Indoors || InRailStation || CoachSeated || OnTram || MetroInterior || RaftActive || OnFrontierVehicle || Swimming) { SetMessage("在室外空地上可以放置。"); return false; }
            EarthTool = EarthMode.Off;
            // Assumes kit items run from CampfireKit in the same order as the Construction enum.
            // Kit() below is the inverse mapping.
            Selected = (Construction)(int)(kit - (int)Item.CampfireKit);
            Placing = true; Emit(GameEventType.ConstructionSelected, Player); return true;
        }

        internal void CancelPlacement() => Placing = false;
        /// <summary>
        /// Kit items form the contiguous enum range CampfireKit through ShelterKit, inclusive.
        /// </summary>
        internal static bool IsKit(Item item) => item >= Item.CampfireKit && item <= Item.ShelterKit;
        internal static Item Kit(Construction kind) => (Item)((int)Item.CampfireKit + (int)kind);

        internal bool CraftKit(Construction kind) {
            if (Health <= 0 || IsDialogueOpen) return false;
            // The storage blueprint stays locked until the delivery task reaches Delivered.
            if (kind == Construction.Storage && Delivery != DeliveryTask.Delivered) {
                SetMessage("完成雨夜送药后解锁储物箱图纸。"); return false;
            } if (Wood < BuildCost(kind)) { SetMessage("木材不足，需要 " + BuildCost(kind) + " 个木材。"); return false; }
            // Wood is swapped for one kit in a single Exchange call, and a false result is
            // reported as a full backpack.
            if (!Pack.Exchange(Item.Wood, BuildCost(kind), Kit(kind), 1)) { BackpackFull(); return false; }
            SetMessage("已制作" + BuildName(kind) + "，点击背包里的成品可放置。"); Emit(GameEventType.WorkbenchCrafted, Player); return true;
        }

        /// <summary>
        /// Returns null when the cell can be built on, or otherwise the message to show. Checks run
        /// in order: swimming, reach, then road lanes, then occupancy.
        /// </summary>
        internal string PlacementProblem(Point cell) {
            PointF target = World.Middle(cell);
            if (Swimming) return "上岸后才能放置。";
            // Squared distance 16 means the cell centre must be within 4 units of the player.
            if (DistanceSquared(Player, target) > 16) return "离放置位置太远。";
            // Also rejected: cells whose centre is within about 0.95 units of the player or of any
            // beast, and cells hidden behind a solid tile or house within 4 units.
            if (CoachRoutes.Reserved(cell) || CoachRoutes.VillageCrossing.Contains(cell) || CoachRoute?.Contains(cell) == true) return "车道需要留空，请在路肩外放置。"; if (!RiverDistrict.CanBuild(cell) || Map.Solid(cell) || VillageMap.HouseAt(target, 0.5f) != null || Map.TryBuilding(cell, out _) || Map.TryGround(cell, out Terrain ground) && ground == Terrain.Ford ||
                DistanceSquared(Player, target) < 0.9f || Beasts.Exists(beast => DistanceSquared(beast.Position, target) < 0.9f) ||
                Raycast(Player, target, BuildRange) != null) return "这里被占用或有遮挡，请换一块空地。";
            return null;
        }

        internal void Construct(Point cell) {
            if (!Placing || Health <= 0 || IsDialogueOpen || Indoors || CoachSeated) return;
            PointF target = World.Middle(cell);
            string problem = PlacementProblem(cell);
            if (problem != null) { SetMessage(problem); Emit(GameEventType.ConstructionRejected, target); return; }
            // Placement mode ends before the kit is spent, so a missing kit also exits placement.
            Placing = false;
            if (!Pack.TrySpend(Kit(Selected), 1)) { SetMessage("背包中缺少这件成品。"); return; }
            Map.Build(cell, Selected);
            Emit(GameEventType.ConstructionPlaced, target); MakeNoise(target, 9);
            // Building a campfire after collecting 10 during the gather quest moves the quest on
            // to SurviveNight.
            if (Selected == Construction.Campfire && Task == Quest.Gather && Collected >= RequiredWood) {
                Task = Quest.SurviveNight; SetMessage("营地已点燃 · 守到天亮，再回红土村。"); Emit(GameEventType.CampEstablished, target);
            } else SetMessage(Selected == Construction.Campfire ? "点燃了篝火。" : "建造了" + BuildName(Selected) + "。");
        }

        /// <summary>
        /// Samples points every 0.08 units from source toward target, stopping at the smaller of
        /// their distance and range. It returns the first solid cell or the cell of the first house
        /// hit, or null if nothing blocks. Sampling starts one step out, so the source cell itself
        /// never blocks.
        /// </summary>
        private Point? Raycast(PointF source, PointF target, float range) {
            float length = (float)Math.Sqrt(DistanceSquared(source, target));
            if (length < 0.001f) return null;
            float reach = Math.Min(length, range);
            // For example, length 5 and range 2 give reach 2 and 25 steps, with the last sample
            // exactly 2 units out.
            int steps = Math.Max(1, (int)Math.Ceiling(reach / 0.08f));
            for (int index = 1; index <= steps; index++) {
                float fraction = index * reach / (steps * length);
                PointF point = new PointF(source.X + (target.X - source.X) * fraction, source.Y + (target.Y - source.Y) * fraction);
                Point cell = World.Cell(point);
                if (Map.SolidTile(cell, false)) return cell;
                HouseSite house = VillageMap.HouseAt(point, 0f);
                if (house != null) return house.Cell;
            }
            return null;
        }

        private void TrySpawn(Func<PointF, bool> isOffscreen) {
            // Up to 24 random tries. If all fail, no beast spawns this interval.
            for (int attempt = 0; attempt < 24; attempt++) {
                double angle = random.NextDouble() * Math.PI * 2;
                // Candidates lie on a ring 13 to 41 units from the player.
                double distance = 13 + random.NextDouble() * 28;
                PointF candidate = new PointF(Player.X + (float)(Math.Cos(angle) * distance), Player.Y + (float)(Math.Sin(angle) * distance));
                if (isOffscreen(candidate) && CanStand(candidate, 0.3f) && Map.ProtectionAt(candidate) == null && !RiverDistrict.City.Contains(World.Cell(candidate)) &&
                    !Beasts.Exists(other => DistanceSquared(other.Position, candidate) < 1.5f)) {
                    // The patrol centre lies 36% of the way from the spawn point to the player.
                    // For a spawn 20 units away, it ends up 12.8 units from the player.
                    PointF center = new PointF(candidate.X * 0.64f + Player.X * 0.36f, candidate.Y * 0.64f + Player.Y * 0.36f);
                    Beasts.Add(new Beast { Position = candidate, PatrolCenter = center, Orbit = random.Next(2) == 0 ? -1 : 1 });
                    Emit(GameEventType.BeastSpawned, candidate);
                    return;
                }
            }
        }

        /// <summary>
        /// Priority order: fleeing, spawn grace, campfire avoidance, a strike in progress,
        /// recovery, starting an attack in reach, then patrol or chase.
        /// </summary>
        private void UpdateBeast(Beast beast, float delta) {
            if (beast.Retreat > 0) {
                beast.Retreat = Math.Max(0f, beast.Retreat - delta); beast.Moving = false;
                PointF away = Normalize(new PointF(beast.Position.X - Player.X, beast.Position.Y - Player.Y));
                MoveBeast(beast, away, delta, false);
                return;
            }
            beast.Age += delta; beast.Moving = false;
            // Age advances only outside retreat, so a new beast stands still for its first 0.45
            // units.
            if (beast.Age < 0.45f) return;
            if (AvoidCampfire(beast, delta)) return;
            // Squared 1.45 means within about 1.2 units.
            bool inReach = DistanceSquared(beast.Position, Player) <= 1.45f;
            if (beast.Windup > 0) {
                beast.Windup -= delta;
                if (beast.Windup <= 0) {
                    beast.Recovery = 0.24f;
                    // The hit lands only if the player is still in reach when the windup ends, is
                    // not inside a protected area, and nothing solid lies within 1.3 units between
                    // them. Moving away during the windup dodges it.
                    if (inReach && Map.ProtectionAt(Player) == null && !Raycast(beast.Position, Player, 1.3f).HasValue) {
                        // Each hit deals 15, and Health never drops below 0, which is the value
                        // the PlayerDown check tests.
                        Health = Math.Max(0, Health - 15);
                        SetMessage(Health > 0 ? "野兽扑中了你" : "你倒下了");
                        Emit(GameEventType.PlayerHit, Player, beast.Direction);
                        if (Health == 0) Emit(GameEventType.PlayerDown, Player, beast.Direction);
                    }
                }
                return;
            }
            if (beast.Recovery > 0) { beast.Recovery -= delta; return; }
            // Cooldown counts down only outside windup and recovery. A beast that stays in reach
            // therefore strikes every 0.42 + 0.24 + 0.95 = 1.61 units.
            beast.Cooldown -= delta;
            if (inReach && !Raycast(beast.Position, Player, 1.3f).HasValue) {
                if (beast.Cooldown <= 0) {
                    beast.Windup = 0.42f; beast.Cooldown = 0.95f;
                    // The facing is locked when the windup starts. The later hit reuses it as the
                    // knockback direction in its events.
                    beast.Direction = Normalize(new PointF(Player.X - beast.Position.X, Player.Y - beast.Position.Y));
                    Emit(GameEventType.BeastAttack, beast.Position, beast.Direction);
                }
                return;
            }
            PointF aim = BeastPatrolTarget(beast, delta);
            PointF chase = Normalize(new PointF(aim.X - beast.Position.X, aim.Y - beast.Position.Y));
            // Beasts move at 53% speed unless Alert is positive.
            MoveBeast(beast, chase, delta * (beast.Alert > 0 ? 1.0f : 0.53f), true);
        }

        /// <summary>
        /// Speed is 3.25 units per unit of delta, with a 0.28 collision radius. Direction, walked
        /// distance and tracks update only when the beast actually moved, so a blocked beast keeps
        /// its previous facing.
        /// </summary>
        private void MoveBeast(Beast beast, PointF direction, float delta, bool keepOutside) {
            PointF before = beast.Position;
            PointF next = Move(beast.Position, Scale(direction, delta * 3.25f), 0.28f, keepOutside);
            float distance = (float)Math.Sqrt(DistanceSquared(next, before));
            if (distance > 0) {
                LeaveTracks(beast, next, distance);
                beast.Direction = direction; beast.WalkDistance += distance; beast.Moving = true;
            }
            beast.Position = next;
        }

        /// <summary>
        /// Motion is split into sub-steps of at most 0.15 on the larger axis. Each sub-step tries X
        /// and then Y separately, so a mover blocked on one axis still slides along the other. For
        /// example, motion (0.4, 0.1) uses 3 sub-steps. With keepOutside set, steps into protected
        /// areas are refused.
        /// </summary>
        private PointF Move(PointF from, PointF motion, float radius, bool keepOutside = false, bool canSwim = false) {
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(motion.X), Math.Abs(motion.Y)) / 0.15f));
            for (int index = 0; index < steps; index++) {
                PointF horizontal = new PointF(from.X + motion.X / steps, from.Y);
                if (CanStand(horizontal, radius, canSwim) && (!keepOutside || Map.ProtectionAt(horizontal) == null)) from = horizontal;
                PointF vertical = new PointF(from.X, from.Y + motion.Y / steps);
                if (CanStand(vertical, radius, canSwim) && (!keepOutside || Map.ProtectionAt(vertical) == null)) from = vertical;
            }
            return from;
        }

        /// <summary>
        /// Tests the four corners of a square with half-width radius, plus any overlap with a
        /// village house.
        /// </summary>
        private bool CanStand(PointF point, float radius, bool canSwim = false) => VillageMap.HouseAt(point, radius) == null && !Map.SolidTile(World.Cell(new PointF(point.X - radius, point.Y - radius)), canSwim) &&
            !Map.SolidTile(World.Cell(new PointF(point.X + radius, point.Y - radius)), canSwim) && !Map.SolidTile(World.Cell(new PointF(point.X - radius, point.Y + radius)), canSwim) &&
            !Map.SolidTile(World.Cell(new PointF(point.X + radius, point.Y + radius)), canSwim);

        /// <summary>
        /// Every message stays up for 3.5 units of time, and Update clears it when the timer
        /// runs out.
        /// </summary>
        private void SetMessage(string message) { Message = message; messageTime = 3.5f; }
        private void Emit(GameEventType type, PointF position, PointF direction = default(PointF), string text = null) {
            // Each event is recorded before listeners are notified.
            GameEvent item = new GameEvent(type, position, direction, text); Record(item); Feedback?.Invoke(item);
        }
        internal static float DistanceSquared(PointF first, PointF second) {
            float x = first.X - second.X, y = first.Y - second.Y; return x * x + y * y;
        }
        internal static PointF Normalize(PointF vector) {
            // A zero vector returns PointF.Empty, so callers aiming at their own position get no
            // motion.
            float length = (float)Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y); return length > 0 ? Scale(vector, 1 / length) : PointF.Empty;
        }
        private static PointF Scale(PointF vector, float multiplier) => new PointF(vector.X * multiplier, vector.Y * multiplier);
        /// <summary>
        /// Each row pairs a start stop and an end stop with an item and two integers. The routes
        /// run both ways: EastBank–Jinhe and Wetland–Sisal.
        /// </summary>
        internal static readonly (CoachStop From, CoachStop To, Item Item, int Amount, int Fare)[] Freight = {
            (CoachStop.EastBank, CoachStop.Jinhe, Item.Fish, 2, 625),
            (CoachStop.Jinhe, CoachStop.EastBank, Item.Canvas, 1, 780),
            (CoachStop.Wetland, CoachStop.Sisal, Item.Rope, 1, 450),
            (CoachStop.Sisal, CoachStop.Wetland, Item.SisalFiber, 2, 550)
        };
        internal static readonly Item[] TradeGoods = {
            Item.Wood, Item.Stone, Item.Vine, Item.Berry, Item.Fish, Item.Rope, Item.SisalFiber, Item.Canvas,
            Item.GrilledFish, Item.Ration, Item.Lantern, Item.Herb
        };
        /// <summary>
        /// Four groups of checks with 5, 6, 5 and 6 entries. Each Slip call takes a scene text and
        /// two choice labels.
        /// </summary>
        private static readonly string[][][] FreightChecks = {
            new[] { Slip("红土被昨夜的雨冲开了。路牌卧在泥里，箭头上的白漆还在。", "循白漆朝向扶正路牌", "将箭头转向林子"), Slip("里程桩上依次刻着十八、十九。被藤遮住的下一根只露出一个“二”字。", "补记第二十桩", "补记第十二桩"), Slip("桥头载重牌上画着两个货箱，阿洛的第三箱可以先卸下。", "分两趟过桥", "登记三箱同时通行"), Slip("最外面的箱子正往车沿滑，松绳还挂在栏杆上。", "把箱子拉回车内系牢", "把箱子移到车沿"), Slip("界石刻着分叉的树枝，和北岔工匠寄来的印记一样。", "登记北岔界碑", "登记河东渡口") },
            new[] { Slip("树根旁有两个包，只有褪色的帆布包缝着北岭邮戳。", "收回有邮戳的包", "收走没有标记的包"), Slip("水线停在第三道黑刻痕，离最上面的红线还有一掌。", "登记三格、低于红线", "登记水已漫过红线"), Slip("木栏的两端仍牢固，中段有一道新裂缝。", "标记中段待修", "登记整段完好"), Slip("风折的树枝横在车辙上，路肩还有足够的空地。", "把断枝移到路肩", "把断枝叠进车辙"), Slip("旧旗遇雨掉色。北岭这段的图例是蓝旗，邮袋里还有一面。", "挂上蓝色路线旗", "挂上红土村的黄旗"), Slip("工匠给的防水封签有分叉树纹，箱盖留着同样的压印。", "压上树纹封签", "用空白纸片盖住压印") },
            new[] { Slip("草绳旁散落着三捆长纤维，第四个位置只有一截空绳。", "入账三捆剑麻", "入账四捆剑麻"), Slip("下坡的右车辙没过了尺上的白线，左边仍是硬土。", "标记右辙下陷", "标记左辙下陷"), Slip("货架上层的黄铜搭扣弹开了，下层已经锁紧。", "扣好上层搭扣", "松开下层搭扣"), Slip("蓝名牌写着纺线作坊，货单也是纤维原料。", "将纤维送往纺线作坊", "将纤维送往装罐车间"), Slip("剑麻叶形的界标倒在坡脚，石座上的缺口正朝上坡。", "按石座缺口立回界标", "把界标放上马车") },
            new[] { Slip("对岸的摆渡人举着一盏绿灯，泊位图上绿色表示可以靠岸。", "亮起绿灯回应", "登记渡口关闭"), Slip("印章盒里有一枚齿轮纹封条，与锦河工务站的信笺相同。", "取走齿轮纹封条", "取走渔行鱼纹封条"), Slip("到站钟停在六点一刻，值班员刚在同一栏画了记号。", "把 06:15 录入车次栏", "把 06:50 录入车次栏"), Slip("货箱西侧的雨布翘起来，水珠已落在箱盖上。", "拉紧西侧雨布", "卷起西侧雨布"), Slip("回程挂钩挂在外环，内环上的保险扣还敞着。", "归入内环并扣紧", "保持开扣出发"), Slip("三张封签齐全，目的地一栏还空着。阿洛递过档案馆的收件条。", "写入锦河工务档案馆", "写入河东渔行") }
        };
        /// <summary>
        /// A single flat set of six Slip entries for the bridge, in the same prompt-and-two-choices
        /// form.
        /// </summary>
        private static readonly string[][] BridgeChecks = {
            Slip("南岸水线没过第二格，第三格仍干燥。", "记录两格水位", "记录三格水位"), Slip("左侧踏板钉帽突起，右侧紧贴木梁。", "给左踏板挂检修牌", "给右踏板挂检修牌"), Slip("原有四根护桩，第二根的位置只剩一个泥洞。", "记录缺失一根", "记录缺失三根"), Slip("量杆拔出来，最下面两段沾满了淤泥。", "记录淤深两段", "记录河床见底"), Slip("旧限载标的图例是单车过桥，车队在岸边排成一列。", "登记一次一辆", "登记并行双车"), Slip("站旗已经磨破，河东归站旗的标识是一条白浪。", "换上白浪旗", "换上剑麻叶旗")
        };
        /// <summary>
        /// Four Slip entries for the food run, in the same form.
        /// </summary>
        private static readonly string[][] FoodChecks = {
            Slip("师傅的订货条写着粗盐，盐棚里还有一袋相似的白砂糖。", "核对印章，收下粗盐", "收下砂糖"), Slip("冷库交来三块完整冰砖。碎冰另装在地上的小桶里。", "确认三块整冰", "将碎冰也记作整砖"), Slip("保温篓的内衬完整，盖沿的铜扣还没合上。", "合紧铜扣保冷", "敞着篓盖通风"), Slip("渔户留了两尾带蓝色订签的河鱼，正好是夜班两份晚餐。", "按蓝签装入保温篓", "把两尾鱼留在岸边")
        };
        internal static readonly Item[] StoreGoods = {Item.Ration, Item.GrilledFish, Item.Tea, Item.CopperOre};
        private static readonly Point MineCartEnd = new Point(318, -257);
        /// <summary>
        /// Each row holds a title, a target cell, an item, a count and an integer. The first row
        /// asks for Item.Empty with count 0.
        /// </summary>
        internal static readonly ValueTuple<string, Point, Item, int, int>[] WorkOrders = {
            ("南站开仓清点", new Point(88, 39), Item.Empty, 0, 420),
            ("红岔道班补料", new Point(19, 32), Item.Wood, 4, 630),
            ("新和市集送干粮", new Point(181, 25), Item.Ration, 2, 680)
        };
        internal static readonly Item[] StallGoods = {Item.Fish, Item.Ration, Item.CopperOre};
        /// <summary>
        /// Each row pairs a sold item with an integer.
        /// </summary>
        internal static readonly ValueTuple<Item, int>[] MarketGoods = {
            (Item.Lantern, 620), (Item.Pick, 450), (Item.Canvas, 280), (Item.DryBag, 580)
        };
        /// <summary>
        /// Furniture is placed by four float values and a kind.
        /// </summary>
        internal static readonly Furniture[] LodgeItems = {
            new Furniture(1.45f, 1.2f, 2.15f, 3.2f, FurnitureKind.Bed),
            new Furniture(8.8f, 5.4f, 1.8f, 1.2f, FurnitureKind.Chest),
            new Furniture(8.6f, 1.2f, 2.1f, 1.7f, FurnitureKind.Table)
        };
        internal static readonly string[] PenPals = {"旧考察站记录员", "木棉驿站老板", "红岔巡林人"};
        internal static readonly ValueTuple<Item, int>[] RailRefreshments = {
            (Item.Ration, 75), (Item.GrilledFish, 145), (Item.Soup, 110), (Item.Tea, 60)
        };
        /// <summary>
        /// Each of the leading integers 0 to 5 appears exactly once across the six rows.
        /// </summary>
        private static readonly ValueTuple<int, Item, string, int, int>[] FreightOrder = {
            (1, Item.Wood, "木材", 3, 460), (2, Item.Stone, "石料", 2, 520), (0, Item.CopperOre, "铜矿", 1, 750),
            (4, Item.Canvas, "帆布", 1, 580), (5, Item.Wood, "木材", 4, 670), (3, Item.IronOre, "铁矿", 2, 890)
        };
        internal static readonly string[] JobNames = {"移开西林倒木", "补齐工坊原料", "护送木匠到作坊"};
        internal static readonly string[] JobDetails = {
            "到红土村西南的小路，用斧头清除横在路上的倒木。回来领取 2 份干粮。",
            "交付 6 份木材和 2 份石料，工匠会把一卷工坊帆布留给你。",
            "从村东出发，沿运货道护送木匠到河东木作棚。回来领取草药。"
        };
        internal static readonly Point RestRally = new Point(47, -9);
        internal static readonly PointF LobbyCounter = new PointF(3, 5.55f);
        internal static readonly PointF LobbyBoarding = new PointF(6, 1.65f);
        /// <summary>
        /// Two rows of four seats at y 1.35 and 3.65, with the same x positions in both rows.
        /// </summary>
        internal static readonly PointF[] CabinSeats = {
            new PointF(2, 1.35f), new PointF(4.5f, 1.35f), new PointF(7.5f, 1.35f), new PointF(10, 1.35f),
            new PointF(2, 3.65f), new PointF(4.5f, 3.65f), new PointF(7.5f, 3.65f), new PointF(10, 3.65f)
        };

        /// <summary>
        /// The chief's opening dialogue, shown line by line. Its last line sets the 10-wood
        /// campfire goal that Construct enforces.
        /// </summary>
        private static readonly string[] Introduction = {
            "旅人，你沿红土小路到了红土村。先在村里歇一歇吧。",
            "天黑后野兽会避开火光。篝火会慢慢变弱，记得添柴。",
            "天黑前砍够 10 个木材，建一堆篝火。守到天亮，再回来找我。"
        };
        /// <summary>
        /// Dialogue shown after surviving the first night.
        /// </summary>
        private static readonly string[] Report = {
            "你守过了第一夜。收下这 8 个木材，路上还用得着。",
            "沿村口的东边小路过桥。河东驿村的路牌旁有一处营地，去那儿看看。"
        };
        private enum Conversation { None, Introduction, Report, House, Tower, AcceptDelivery, FinishDelivery,
            Road, DinnerAccept }
    }

    internal readonly struct Stack {
        internal readonly Item Item;
        internal readonly int Count;
        /// <summary>
        /// A zero count always stores Item.Empty, so every empty stack looks the same. Negative
        /// counts are kept as given.
        /// </summary>
        internal Stack(Item item, int count) { Item = count == 0 ? Item.Empty : item; Count = count; }
    }
}
