/*
 * Handles the player's direct actions in the survival game: eating and drinking from backpack
 * slots, feeding and burning campfires, steering beasts around fire protection, build costs, camp
 * chests and gates, the city story that follows the first chapter, and stagecoach journeys with
 * roadside checks. Most actions first return early when the player is dead or a dialogue is open,
 * then report through SetMessage and an Emit event. The city story is a step counter, CityStep,
 * running from 0 to 8 and moved on by AdvanceCity. statements holds the collected evidence as
 * bits, and gateSequence keeps the floodgates in order. InteractCoach and SignInspection move
 * CoachPhase from Waiting to Inspecting to Return and back to Moving.
 */
using System;
using System.Drawing;
using System.IO;
using SelreVio.Standalone;

namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        const int ArchiveRoom = 21;
        const int CanteenRoom = 25;
        /// <summary>
        /// ChapterFinished compares ChapterStep with this value, and IsChapterLeg stops matching
        /// legs once it is reached.
        /// </summary>
        const int ChapterComplete = 9;
        /// <summary>
        /// The coach fare in cents.
        /// </summary>
        const int PassengerFare = 100;

        internal Point? OpenChestCell;
        internal const int MaxPins = 128;
        internal const int MaxJournal = 120;
        /// <summary>
        /// Evidence bits: 1, 2 and 4 are the three testimonies; 8 and 16 are the two dock findings;
        /// 32 means the stock slip was requested from house 29. It is saved as one byte with 63 as
        /// its bound.
        /// </summary>
        int statements;
        /// <summary>
        /// 0 before any gate is pulled, 1 after the west gate, 2 after the east gate.
        /// </summary>
        int gateSequence;
        /// <summary>
        /// 0 until relief is sent, then the chosen option plus one.
        /// </summary>
        int reliefChoice;
        /// <summary>
        /// Position of the escorted worker; it is saved only while CityStep is 4.
        /// </summary>
        PointF workerPosition;
        /// <summary>
        /// Set once the player meets the worker at the spillway in step 4. From then on
        /// UpdateCityEscort makes him follow, and CityTarget points at the refuge.
        /// </summary>
        bool workerFollowing;
        bool dinnerReturnTaken;

        internal TowerTask Lookout;
        internal int Day = 1;
        internal bool Sneaking;
        internal const int TowerStone = 6;
        internal const int TowerRope = 2;
        internal const int AlbumLimit = 64;
        internal const int WalletCap = 99999999;
        internal bool RestChestOpen, LodgeChestOpen;
        int trailEvidence, archiveDecision, signalLights;
        PointF courier;
        PointF lastEscortTrail;
        const float FieldReach = 1.8f;
        bool fieldRear, alternateLead;
        int rescueTeamReady, reinforcedTools;
        float lanternWearClock;
        int vehicleDirection, vehicleOre;
        float ferryDrift;

        const float DoorReachSquared = 1.23F;
        internal HouseSite Room;
        internal PointF IndoorPosition;
        float nextSale;
        int marketSold;
        const int MetroStockWidth = 4;
        const int FirstMetroStreetShop = 87, MetroStockStores = 10;
        bool metroRepairAccepted;
        float metroClock;
        int metroArrivingDirection;
        float nextMiningSwing;
        PointF noiseAt;
        float noiseUntil, noiseRadius;
        internal const float TramSpeed = 1.7F;
        float tramPause, tramProgress;
        internal const int RestHouseId = 15;
        internal GuideSearch Rescue;
        internal int GuideClues;
        internal int RestRepairs;

        PointF castFrom;
        float nextCastAt;
        internal bool EscortStarted;
        internal const float MaxStamina = 100F;
        internal bool WantsSprint;
        bool exhausted;
        float recoverAfter;
        internal const float LobbyGateY = 4f, TrackLifetime = 44f;
        const int TrackLimit = 180;
        int gear;
        float nextBranchSound, nextTrackEntry;
        float lampDryAt;
        TrailSearch search;
        Point lastRouteCell;
        int plannedRevision;
        bool plannedFlood;
        bool plannedLog;
        const float HouseReach = 2.35F;
        bool carpenterAdvice;
        Conversation conversation;
        HouseSite talkingHouse;
        PointF speakerPosition;
        internal DeliveryTask Delivery;
        internal bool RelicChart;
        internal int RelicNotes;
        bool revolverSelected;
        float readyToFire;
        internal const int RequiredWood = 10;
        internal const float BuildRange = 4F, ChopRange = 3.5F;
        float spawnDelay, messageTime;

        internal int Collected;
        internal int DialogueLine;
        internal float PlayTime;
        internal Quest Task;

        internal void ReportActivityMessage(string message) { SetMessage(message); }
        /// <summary>
        /// Checked in priority order: an active raft, then a pending work order at stage 0 within
        /// 1.65, then the first activity site within 1.3. Returns null when none applies.
        /// </summary>
        internal string ActivityPrompt()
        {
            if (RaftActive) return "漂流木筏 · 交互打捞漂浮箱";
            if (WorkOrder >= 0 && WorkStage == 0 && Near(WorkOrders[WorkOrder].Item2, 1.65F)) { return WorkOrders[WorkOrder].Item1; }
            foreach (var site in ActivitySites.All)
                if (Near(site.Item2, 1.3F)) return site.Item3;
            return null;
        }
        /// <summary>
        /// Counted live from the pack, so spending wood anywhere is reflected at once.
        /// </summary>
        internal int Wood { get { return Pack.Quantity(Item.Wood); } }

        /// <summary>
        /// Slots outside 0–15 are ignored. Wood feeds a nearby fire, gear toggles, and food is
        /// eaten; any other item does nothing.
        /// </summary>
        internal void UseBackpackSlot(int slot)
        {
            if (slot < 0 || slot >= Backpack.SlotCount || Health <= 0 || IsDialogueOpen) return;
            var item = Pack[slot].Item;
            if (item == Item.Wood) { FeedFire(); return; }
            if (Backpack.IsGear(item)) { ToggleEquipment(item); return; }
            if (!Backpack.IsFood(item)) return;
            if (item == Item.Tea)
            {
                // Full stamina keeps the tea unspent instead of wasting it.
                if (Stamina >= MaxStamina) { SetMessage("体力已满，热茶已保留。"); return; }
                if (!Pack.ConsumeFood(slot)) return;
                // The gain is worked out before stamina changes, so the message reports the real
                // amount. At stamina 85 it is ceil(min(30, 15)) = 15, and stamina ends at 100.
                int restored = (int)Math.Ceiling(Math.Min(30F, MaxStamina - Stamina));
                RestoreStamina(Math.Min(MaxStamina, Stamina + 30F));
                SetMessage("喝下热茶 · 回复 " + restored + " 点体力");
                Emit(GameEventType.HerbUsed, Player);
                return;
            }
            // Food is refused at full health before ConsumeFood, so nothing is used up.
            if (Health >= 100) { SetMessage("生命已满，补给已保留。"); Emit(GameEventType.InventoryRejected, Player); return; }
            if (!Pack.ConsumeFood(slot)) return;
            // Grilled fish gives 25, soup 30, herb 35 and other food 20, capped at what reaches
            // 100. An herb at health 90 gives min(35, 10) = 10.
            int gained = Math.Min(item == Item.GrilledFish ? 25 : item == Item.Soup ? 30 : item == Item.Herb ? 35 : 20, 100 - Health);
            Health += gained;
            SetMessage((item == Item.GrilledFish ? "吃下烤鱼" : item == Item.Soup ? "喝下热汤" : item == Item.Herb ? "使用草药" : "吃下干粮") + " · 回复 " + gained + " 点生命");
            Emit(GameEventType.HerbUsed, Player);
        }
        void BackpackFull()
        {
            SetMessage("背包空间不足。");
            Emit(GameEventType.InventoryRejected, Player);
        }

        void BurnFires(float delta)
        {
            // Fires burn four times as fast at night (1 against .25 per second), scaled by the
            // weather factor. FireExpired runs for each fire that runs out.
            Map.DecreaseFuel(delta * (IsNight ? 1 : .25F), FuelWeatherFactor, FireExpired);
        }

        void FireExpired(Campfire fire)
        {
            // Only a player within 8 units (64 squared) sees the message, but the event is always
            // emitted.
            if (DistanceSquared(Player, fire.Center) < 64)
                SetMessage("篝火熄灭了 · 添柴可以重新点燃。");
            Emit(GameEventType.FireOut, fire.Center);
        }

        internal void FeedFire()
        {
            if (Health <= 0 || IsDialogueOpen) return;
            if (Indoors || Swimming || CoachSeated) { SetMessage("要在室外的篝火旁才能添柴。"); return; }
            var fire = Map.NearbyFire(Player);
            // A fire with more than 104 fuel counts as full. The message below reports the first
            // failing check, in the same order as this test.
            if (fire == null || Wood < Campfire.WoodPerRefill || fire.Fuel > 104)
            {
                SetMessage(fire == null ? "靠近篝火后再添柴。" : Wood < Campfire.WoodPerRefill ? "添柴需要 2 个木材。" : "这堆篝火的燃料已经充足。");
                Emit(GameEventType.FeedRejected, fire == null ? Player : fire.Center);
                return;
            }
            // Read before the refill, so the message can tell a relit fire from a topped-up one.
            bool extinguished = fire.Fuel <= 0;
            if (!Pack.TrySpend(Item.Wood, Campfire.WoodPerRefill)) return;
            Map.RefillFire(fire);
            SetMessage(extinguished ? "篝火重新点燃 · 野兽退回黑暗。" : "添入 2 个木材 · 火势变旺了。");
            Emit(GameEventType.FireFed, fire.Center);
        }

        /// <summary>
        /// beastProtection is the protection the beast stands inside, and protection falls back
        /// to the one around the player. Returns false and clears AtFireEdge when neither exists,
        /// or when the beast is outside and more than 1.4 beyond the edge of the player's fire.
        /// </summary>
        bool AvoidCampfire(Beast beast, float delta)
        {
            var beastProtection = Map.ProtectionAt(beast.Position);
            var protection = beastProtection ?? Map.ProtectionAt(Player);
            if (protection == null || beastProtection == null && DistanceSquared(beast.Position, protection.Center) > (protection.Radius + 1.4F) * (protection.Radius + 1.4F))
            {
                beast.AtFireEdge = false;
                return false;
            }
            var away = Normalize(new PointF(beast.Position.X - protection.Center.X, beast.Position.Y - protection.Center.Y));
            // A beast exactly on the centre would get a zero vector, so it is pushed along +X
            // instead.
            if (away == PointF.Empty) away = new PointF(1, 0);
            // The repel event fires only on the first frame at the edge, not every frame.
            if (!beast.AtFireEdge) Emit(GameEventType.BeastRepelled, beast.Position, away);
            beast.AtFireEdge = true;
            // Clearing wind-up and recovery cancels any attack in progress.
            beast.Windup = beast.Recovery = 0;
            if (beastProtection != null) { MoveBeast(beast, away, delta * 1.22F, false); return true; }
            var distance = (float)Math.Sqrt(DistanceSquared(beast.Position, protection.Center));
            // Positive inside Radius + 0.6 and negative beyond it, so the beast settles on that
            // ring. With radius 5 at distance 6: (5.6 − 6) × 1.35 = −0.54, pulling it inward while
            // Orbit carries it sideways.
            float pressure = (protection.Radius + .6F - distance) * 1.35F;
            var around = Normalize(new PointF(-away.Y * beast.Orbit + away.X * pressure, away.X * beast.Orbit + away.Y * pressure));
            MoveBeast(beast, around, delta * .64F, true);
            // A blocked beast reverses its orbit and circles the other way.
            if (!beast.Moving) beast.Orbit = -beast.Orbit;
            return true;
        }


        internal int BuildCost(Construction kind)
        {
            // Each cost is one lower while the player is in house 64 and bit 4 of LodgeFurniture
            // is set.
            int shedCost = Room != null && Room.Id == 64 && (LodgeFurniture & 4) != 0 ? -1 : 0;
            switch (kind)
            {
                case Construction.Campfire: return 10 + shedCost;
                case Construction.Wall: return WallCost + shedCost;
                case Construction.Storage: return 8 + shedCost;
                case Construction.Gate: return 5 + shedCost;
                case Construction.Shelter: return 9 + shedCost;
                // An unknown construction kind throws rather than returning a cost.
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        internal static string BuildName(Construction kind)
        {
            switch (kind)
            {
                case Construction.Campfire: return "篝火";
                case Construction.Wall: return "木墙";
                case Construction.Storage: return "储物箱";
                case Construction.Gate: return "木门";
                case Construction.Shelter: return "雨棚";
                default: return "建筑";
            }
        }

        /// <summary>
        /// The nearest camp object is treated as a chest if the map has one there; otherwise it is
        /// a gate to toggle.
        /// </summary>
        bool InteractCamp()
        {
            var campObject = Map.NearestCampObject(Player);
            if (!campObject.HasValue) return false;
            var cell = campObject.Value;
            var center = World.Middle(cell);
            Backpack chest;
            if (Map.TryChest(cell, out chest))
            {
                OpenChestCell = cell;
                Emit(GameEventType.ChestOpened, center);
                return true;
            }
            // && binds tighter than ||, so both halves need the gate open. Closing is refused when
            // the player or a beast is within about 0.92 units of the gate centre; opening is
            // never blocked.
            if (Map.GateOpen(cell) && DistanceSquared(Player, center) < .85F ||
                Map.GateOpen(cell) && Beasts.Exists(beast => DistanceSquared(beast.Position, center) < .85F))
            { SetMessage("门口有东西挡着。"); return true; }
            Map.ToggleGate(cell);
            SetMessage(Map.GateOpen(cell) ? "打开了营地木门。" : "关上了营地木门。");
            Emit(GameEventType.GateChanged, center);
            return true;
        }

        internal bool TransferStorage(int slot, bool fromPack)
        {
            // The lodge chest wins over the rest chest. With neither flag set, the chest comes
            // from the open camp cell, and the call fails if there is none.
            var chest = LodgeChestOpen ? LodgeChest : RestChest;
            if ((!LodgeChestOpen && !RestChestOpen) && (!OpenChestCell.HasValue || !Map.TryChest(OpenChestCell.Value, out chest))) return false;
            // Equipped items must be taken off first, so gear in use never leaves the pack.
            if (fromPack && slot >= 0 && slot < Backpack.SlotCount && Equipped(Pack[slot].Item))
            { SetMessage("卸下装备后才能存入储物箱。"); return false; }
            var done = fromPack ? Pack.Transfer(slot, chest) : chest.Transfer(slot, Pack);
            SetMessage(done ? fromPack ? "物资已存入储物箱。" : "物资已取回背包。" : "该物品无法转移，或目标空间不足。");
            // The event sits at the camp chest when one is open, otherwise at the player.
            if (done) Emit(GameEventType.StorageChanged, OpenChestCell.HasValue ? World.Middle(OpenChestCell.Value) : Player);
            return done;
        }

        internal int CityStep { get; private set; }
        internal int HearingChoice { get; private set; }
        internal bool CityWorkerVisible { get { return CityStep == 4; } }
        internal PointF CityWorker { get { return workerPosition; } }
        /// <summary>
        /// Objective text for each step. Step 3 changes with gateSequence, and step 8 or above gets
        /// the closing line.
        /// </summary>
        internal string CityOrder
        {
            get
            {
                switch (CityStep)
                {
                    case 0: return "第一章之后，去锦河工务档案馆查看河港扣货后的紧急报告。";
                    case 1: return "问装罐工、货仓值班员和工人街食堂。三方证词可以按任意顺序收集。";
                    case 2: return "去城西泄洪渠查水位，寻找被困的维修工。";
                    case 3: return gateSequence == 0 ? "先扳西侧闸柄，把急流引出存货区。" : "再扳东侧闸柄，给被困的维修工留出过河通道。";
                    case 4: return "回渠边带维修工去西门避雨点。他会沿你的脚印走。";
                    case 5: return "在河港装卸点追查备用零件。可以查封纸，也可以从仓房调取货单。";
                    case 6: return "去市政广场安排第一批补给。食堂、河港、公用冷库都在等这批货。";
                    case 7: return "到档案馆进行听证。三方证词与零件证据会影响可签下的复工协议。";
                    default: return "紧急调拨已落实，罐头厂按听证协议恢复生产。";
                }
            }
        }
        internal Point CityTarget
        {
            get
            {
                switch (CityStep)
                {
                    // Points at the first missing testimony, in the order picketers, house 29,
                    // canteen. With bits 1 and 2 set, it points at the canteen.
                    case 1: return (statements & 1) == 0 ? CityStory.Picketers : (statements & 2) == 0 ? VillageMap.Houses[29].Cell : VillageMap.Houses[CanteenRoom].Cell;
                    case 2: return CityStory.Spillway;
                    case 3: return gateSequence == 0 ? CityStory.WestGate : CityStory.EastGate;
                    case 4: return workerFollowing ? CityStory.Refuge : CityStory.Spillway;
                    // Once bit 32 is set, the target moves from the dock to house 29 for the slip.
                    case 5: return (statements & 32) != 0 ? VillageMap.Houses[29].Cell : CityStory.NightDock;
                    case 6: return CityStory.Relief;
                    default: return VillageMap.Houses[ArchiveRoom].Cell;
                }
            }
        }
        bool IsCityMarker(Point p)
        {
            // Active only in steps 1–7. Step 1 also keeps the picketers marked, and step 4 the
            // refuge, even when CityTarget points elsewhere.
            return CityStep > 0 && CityStep < 8 && (p == CityTarget || CityStep == 1 && p == CityStory.Picketers || CityStep == 4 && p == CityStory.Refuge);
        }
        bool CityCounter(HouseSite house)
        {
            // Counter talks start only after the chapter is finished and stop once the hearing is
            // done.
            if (!ChapterFinished || CityStep == 8) return false;
            if (house.Id == ArchiveRoom && CityStep == 0)
            {
                // Starting the story sets flood level 1 and Shutdown 1 together, the same pairing
                // ReadCityStory restores for steps 1–3 before the west gate.
                CityStep = 1; Shutdown = 1; Map.SetCityFlood(1); FollowJob(TrackedJob.Shutdown);
                OpenDialogue("锦河档案员", new[] {
                    archiveDecision == 1 ? "公开的账本把人都引到了广场。港工要求重核扣货，厂里等不及了。" : "档案馆封存了你的副本。河港却扣了下一批备件，工人误以为是厂主转卖了。",
                    "今天开工的钟响了三次，传送带一动没动。食堂只有半天口粮。分别问装罐工、仓管和食堂，再来判断他们的话。"
                }, Conversation.Road, Player);
                if (DawnCheckpoint != null) DawnCheckpoint();
                return true;
            }
            // The hearing panel opens through the event, and ChooseCityAction settles it.
            if (house.Id == ArchiveRoom && CityStep == 7) { Emit(GameEventType.CityDecision, Player); return true; }
            if (CityStep == 1 && house.Id == 29 && (statements & 2) == 0)
            { CityStatement(2, "河港仓管", "我留下了备用件，对。堆场外的人已经三周没领工钱。我想逼厂里来谈，没想到雨会涨那么快。"); return true; }
            if (CityStep == 1 && house.Id == CanteenRoom && (statements & 4) == 0)
            { CityStatement(4, "工人街食堂师傅", "两边都在说自己吃了亏。维修工阿芒跑去泄洪渠检查过水，大家吵得太大声，没人听见他求援。"); return true; }
            // In step 5 a visit to house 29 always advances, whether or not the slip was requested
            // at the dock.
            if (CityStep == 5 && house.Id == 29)
            { statements |= 16; AdvanceCity("仓管签发了实际存单。备件在港库，账上记的收货人却是城外承包商。"); return true; }
            return false;
        }
        void CityStatement(int bit, string who, string line)
        {
            statements |= bit;
            // Bits 1, 2 and 4 together make 7. The third testimony moves the story to the spillway
            // in any order, and earlier ones only refresh the tracker.
            if ((statements & 7) == 7) AdvanceCity("三份口供都对上了。维修工可能困在泄洪渠，先把人找回来。");
            else RefreshJob();
            OpenDialogue(who, new[] { line }, Conversation.Road, Player);
        }
        bool CityInteraction()
        {
            if (CityStep == 1 && Near(CityStory.Picketers, 1.35F))
            {
                if ((statements & 1) == 0) CityStatement(1, "装罐工恩娜", "上周机器缺油，我们就报过。今早河港扣了备件，厂里却要我们照常上班。先把欠的工钱和安全问题说清楚。");
                else SetMessage("问问仓管和食堂师傅，看看他们知道什么。");
                return true;
            }
            if (CityStep == 2 && Near(CityStory.Spillway, 1.4F))
            {
                AdvanceCity("阿芒困在渠边。先开西闸泄压，再扳东闸，混着杂物的水就能绕开他。");
                OpenDialogue("维修工阿芒", new[] { "我爬上了护边。先扳西边引流闸，等另一条沟有水再开东闸。别两边一起开！" }, Conversation.Road, Player);
                return true;
            }
            if (CityStep == 3 && (Near(CityStory.WestGate, 1.35F) || Near(CityStory.EastGate, 1.35F)))
            {
                // The west gate must come first and lowers the flood to 2. The east gate clears
                // it, places the worker at the spillway and advances to step 4. Any other pull
                // only repeats the order.
                if (gateSequence == 0 && Near(CityStory.WestGate, 1.35F)) { gateSequence = 1; Map.SetCityFlood(2); StoryNote("西闸打开，水流改道，轮到东闸了。"); RefreshJob(); }
                else if (gateSequence == 1 && Near(CityStory.EastGate, 1.35F)) { gateSequence = 2; Map.SetCityFlood(0); workerPosition = World.Middle(CityStory.Spillway); workerFollowing = false; AdvanceCity("东闸开启，阿芒可以动了。回泄洪渠边接他。"); }
                else SetMessage("先西后东，沿泄洪渠检查闸柄。");
                return true;
            }
            if (CityStep == 4 && !workerFollowing && Near(CityStory.Spillway, 1.4F))
            { workerFollowing = true; RefreshJob(); StoryNote("阿芒会跟着你。带他到西门的高地。"); return true; }
            // Dock and relief choices open through the event, and ChooseCityAction resolves them.
            if (CityStep == 5 && Near(CityStory.NightDock, 1.3F)) { Emit(GameEventType.CityDecision, Player); return true; }
            if (CityStep == 6 && Near(CityStory.Relief, 1.35F)) { Emit(GameEventType.CityDecision, Player); return true; }
            return false;
        }
        /// <summary>
        /// Returns title, body and three options. Steps 5 and 6 have their own panels, and every
        /// other step gets the hearing. Option order matches choice indices 0–2.
        /// </summary>
        internal (string name, string prompt, string first, string second, string third) CityPrompt()
        {
            if (CityStep == 5) return ValueTuple.Create("河港封条", "港库封条有复压的痕迹。恩娜说箱上有螺纹印，港工说只有库管能开门。", "辨认铅封和螺纹印", "沿河港外侧查备用钥匙", "去装卸仓请仓管出具原始存单");
            if (CityStep == 6) return ValueTuple.Create("第一批补给", "阿芒找回的备件够修机器，但还得决定先接济谁。不同的人已经等了一整天。", "先给工人街食堂和断粮家庭", "先给河港卸货班，恢复短驳", "先给公共冷库，保存逾期鲜鱼");
            return ValueTuple.Create("锦河听证", "三方证词、维修工口述与备件凭证摊在桌上。你可以提出先决条件，供复工代表签字。", "公开对账，先补欠薪（提高货运工钱）", "保留证人身份，签鲜货限期保供", "工人、港口和食堂共同监管（驿站补给降价）");
        }
        internal bool ChooseCityAction(int choice)
        {
            if (choice < 0 || choice > 2) return false;
            // The 1.5 reach is a little wider than the 1.3 needed to open the panel, so a small
            // drift keeps the choice valid.
            if (CityStep == 5 && Near(CityStory.NightDock, 1.5F))
            {
                // Requesting the slip sets bit 32 without advancing; the step finishes at house 29
                // in CityCounter.
                if (choice == 2) { statements |= 32; RefreshJob(); SetMessage("到装卸仓柜台调取存单。"); return true; }
                if (choice == 1 && !Sneaking) { SetMessage("港口巡工还在。退出面板，压低身子再靠近。"); return false; }
                // Choice 0 records the seal (8) and choice 1 the key (16). Choice 1 needs
                // Sneaking.
                statements |= choice == 0 ? 8 : 16;
                AdvanceCity(choice == 0 ? "找到备件铅封，足以证明箱子在港库扣留过。" : "查到库门钥匙和一份被更换的领料单。");
                return true;
            }
            if (CityStep == 6 && Near(CityStory.Relief, 1.5F))
            { reliefChoice = choice + 1; FactoryPriority = choice == 1 ? 2 : choice == 2 ? 1 : 0; AdvanceCity("紧急补给已经发出。现在带着物证去档案馆出席听证。"); return true; }
            if (CityStep == 7 && Room != null && Room.Id == ArchiveRoom)
            {
                // Shutdown is set to 7 only here, past AdvanceCity's cap of 5. If relief left
                // FactoryPriority at 0, the hearing sets it: choice 0 gives 2, others 1.
                HearingChoice = choice + 1; CityStep = 8; Shutdown = 7; if (FactoryPriority == 0) FactoryPriority = choice == 0 ? 2 : 1;
                // The payout is 2200 when relief went to the canteen first, otherwise 1850.
                Credit(reliefChoice == 1 ? 2200 : 1850);
                string text = choice == 0 ? "旧货单开始公开审查，工人先领到欠款，罐头厂随后分批复工。" : choice == 1 ? "罐头厂按限期协议开工，证人名单封存，设备每班检查。" : "仓管、装罐工和食堂共同签收货单。复工铃响了，广场的卸货队重新排了起来。";
                StoryNote(text); RefreshJob();
                if (DawnCheckpoint != null) DawnCheckpoint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shutdown follows the step but never passes 5; moving to step 6 gives Shutdown 5.
        /// </summary>
        void AdvanceCity(string note)
        { CityStep++; Shutdown = Math.Min(5, CityStep); StoryNote(note); RefreshJob(); }

        void UpdateCityEscort(float delta)
        {
            // The worker follows only outdoors, off the coach, with no dialogue open, and only
            // after being met.
            if (!CityWorkerVisible || !workerFollowing || IsDialogueOpen || Indoors || CoachSeated) return;
            FollowRoadTraveler(ref workerPosition, delta);
            // Arrival needs the player within 1.9 of the refuge and the worker within 3 units (9
            // squared) of its centre.
            if (Near(CityStory.Refuge, 1.9F) && DistanceSquared(workerPosition, World.Middle(CityStory.Refuge)) < 9)
                AdvanceCity("阿芒已安全抵达。他说备件的原封条在河港，官方货单有人动过。");
        }

        /// <summary>
        /// Five bytes and a bool, plus two floats only in step 4. ReadCityStory must read the same
        /// fields in the same order.
        /// </summary>
        void WriteCityStory(BinaryWriter writer)
        {
            writer.Write((byte)CityStep); writer.Write((byte)statements); writer.Write((byte)gateSequence);
            writer.Write((byte)reliefChoice); writer.Write((byte)HearingChoice); writer.Write(workerFollowing);
            if (CityStep == 4) { writer.Write(workerPosition.X); writer.Write(workerPosition.Y); }
        }
        void ReadCityStory(BinaryReader r)
        {
            // Each field is read with its largest value in the story as the second argument: step
            // 8, evidence bits 63, gate 2, choices 3.
            CityStep = SaveStore.ReadIntByte(r, 8); statements = SaveStore.ReadIntByte(r, 63); gateSequence = SaveStore.ReadIntByte(r, 2);
            reliefChoice = SaveStore.ReadIntByte(r, 3); HearingChoice = SaveStore.ReadIntByte(r, 3); workerFollowing = r.ReadBoolean();
            if (CityStep == 4) workerPosition = ReadStoryPoint(r);
            // Steps 1–3 restore flood 1 before the west gate and 2 after it; every other step
            // clears the flood.
            Map.SetCityFlood(CityStep > 0 && CityStep < 4 ? gateSequence == 0 ? 1 : 2 : 0);
        }

        internal int ChapterStep { get; private set; }
        internal int SurveyStep { get; private set; }
        internal int DinnerStep { get; private set; }
        internal CoachStop CoachMenuStop { get; private set; }
        internal JourneyKind Journey { get; private set; }
        internal CoachPhase CoachPhase { get; private set; }
        internal CoachRoute CoachRoute { get; private set; }
        internal float CoachDistance { get; private set; }
        internal int InspectionIndex { get; private set; }
        internal bool CoachSeated { get { return Journey != JourneyKind.None && (CoachPhase == CoachPhase.Moving || CoachPhase == CoachPhase.Waiting); } }
        internal bool CoachMoving { get { return CoachSeated && CoachPhase == CoachPhase.Moving; } }
        internal bool ChapterFinished { get { return ChapterStep == ChapterComplete; } }
        internal bool SurveyFinished { get { return SurveyStep == 3; } }
        internal bool DinnerFinished { get { return DinnerStep == 4; } }
        /// <summary>
        /// The coach has no stored position and is always sampled along the route at CoachDistance.
        /// </summary>
        internal PointF CoachPosition { get { PointF unused; return CoachRoute.Sample(CoachDistance, out unused); } }
        internal PointF CoachDirection { get { PointF direction; CoachRoute.Sample(CoachDistance, out direction); return direction; } }
        /// <summary>
        /// The inspection flag lies 4.5 units further along the route than the coach.
        /// </summary>
        internal PointF InspectionPosition { get { PointF unused; return CoachRoute.Sample(CoachDistance + 4.5F, out unused); } }
        internal string InspectionName { get { return CoachRoute.Inspections[InspectionIndex]; } }
        internal bool HasInspection { get { return Journey != JourneyKind.None && (CoachPhase == CoachPhase.Inspecting || CoachPhase == CoachPhase.Return); } }

        internal string SurveyTitle { get { return "老桥守望"; } }
        internal string DinnerTitle { get { return "夜班工人的晚餐"; } }
        /// <summary>
        /// Odd chapter steps below 9 are coach legs, indexed by ChapterStep / 2; step 3 is leg 1.
        /// </summary>
        internal bool IsChapterLeg(CoachStop stop) { return (ChapterStep & 1) == 1 && ChapterStep < ChapterComplete && CoachRoutes.Chapter[ChapterStep / 2].From == stop; }
        internal bool IsStationNearby(CoachStop stop)
        {
            // The squared distance is compared with 1.8, so the reach is about 1.34 units.
            return DistanceSquared(Player, World.Middle(Map.CoachPlatform(stop))) <= 1.8F;
        }
        internal string CoachHint
        {
            get
            {
                // Checked in priority order: a waiting coach, a moving coach, the inspection flag
                // within √3, the parked coach within about 2.1, then any of the six stations.
                if (Indoors) return null;
                if (CoachPhase == CoachPhase.Waiting && CoachSeated) return "马车停靠 · 下车检查路况";
                if (CoachMoving) return CoachRoute.Name + " · 至" + CoachRoutes.Name(CoachRoute.To);
                if (HasInspection && CoachPhase == CoachPhase.Inspecting && DistanceSquared(Player, InspectionPosition) <= 3) return InspectionName;
                if (HasInspection && DistanceSquared(Player, CoachPosition) <= 4.5F) return "阿洛的马车 · 回到车上";
                for (int i = 0; i < CoachRoutes.MaxStops; i++) if (IsStationNearby((CoachStop)i)) return "驿路马车 · 车夫阿洛";
                return null;
            }
        }

        bool InteractCoach()
        {
            if (Journey != JourneyKind.None)
            {
                if (CoachMoving) { SetMessage("马车正在行进。抵达驿站或查验点会停靠。"); return true; }
                if (CoachPhase == CoachPhase.Waiting)
                {
                    CoachPhase = CoachPhase.Inspecting;
                    // The player is set down 1.35 behind the coach, clamped at the route start. If
                    // that spot is blocked, the player stays put and is moved off an obstacle only
                    // if the current spot is blocked.
                    PointF edge = CoachRoute.Sample(Math.Max(0, CoachDistance - 1.35F), out _);
                    if (CanStand(edge, 0.22F)) Player = edge; else if (!CanStand(Player, 0.22F)) MoveOffNewObstacle();
                    SetMessage("往车头方向走，找到路边的查验旗。");
                    Emit(GameEventType.CoachAction, Player);
                    return true;
                }
                // The check opens only within 1.5 units (2.25 squared) of the flag.
                if (CoachPhase == CoachPhase.Inspecting && DistanceSquared(Player, InspectionPosition) <= 2.25F)
                { Emit(GameEventType.InspectionOpened, InspectionPosition); return true; }
                if (DistanceSquared(Player, CoachPosition) <= 4.5F)
                {
                    // Boarding from Return moves InspectionIndex on, so the next stop reads the
                    // next check entry.
                    if (CoachPhase == CoachPhase.Inspecting) SetMessage("先到查验旗旁完成路检。");
                    else { InspectionIndex++; CoachPhase = CoachPhase.Moving; Player = CoachPosition; SetMessage("货单已记好。阿洛重新发车。"); Emit(GameEventType.CoachAction, Player); if (DawnCheckpoint != null) DawnCheckpoint(); }
                    return true;
                }
            }
            // During a journey every other case returns false; the station menu opens only with no
            // journey under way.
            if (Journey != JourneyKind.None) return false;
            for (int i = 0; i < CoachRoutes.MaxStops; i++)
                if (IsStationNearby((CoachStop)i))
                {
                    CoachMenuStop = (CoachStop)i;
                    Emit(GameEventType.CoachOpened, Player);
                    return true;
                }
            return false;
        }
        internal bool SignInspection(int choice)
        {
            if (Journey == JourneyKind.None || CoachPhase != CoachPhase.Inspecting || DistanceSquared(Player, InspectionPosition) > 2.25F) return false;
            // A wrong entry keeps the phase at Inspecting so the player can try again.
            if (choice != CorrectEntry) { SetMessage("记录和现场不符，再查看一次查验单。"); return false; }
            CoachPhase = CoachPhase.Return; StoryNote("完成路检 · " + InspectionName, InspectionPosition);
            return true;
        }
        /// <summary>
        /// The answer alternates between 0 and 1 with each check, offset by the starting stop; From
        /// 3 at index 0 gives 1.
        /// </summary>
        internal int CorrectEntry { get { return (InspectionIndex + (int)CoachRoute.From) % 2; } }
        internal string[] FieldEntry
        {
            get {
                // Dinner and survey journeys use their own lists, and freight uses the list of the
                // current chapter leg.
                if (Journey == JourneyKind.Dinner) return FoodChecks[InspectionIndex];
                if (Journey == JourneyKind.Survey) return BridgeChecks[InspectionIndex];
                return FreightChecks[ChapterStep / 2][InspectionIndex];
            }
        }
        internal bool StoryCounterStaffed(HouseSite house)
        {
            // The archive is staffed at FieldStep 13 or during the city story before the hearing
            // ends; the canteen until the dinner story is finished.
            return house.Id == ArchiveRoom && (FieldStep == 13 || ChapterFinished && CityStep < 8) || house.Id == CanteenRoom && !DinnerFinished;
        }
    }
}
