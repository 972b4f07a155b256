/*
 * Handles house interiors, location names and the village side activities: odd jobs, the railway
 * stall, the flea market, the rented lodge, raft salvage, letters and metro job status. Indoors,
 * movement uses IndoorPosition in room coordinates while Player keeps the world position near the
 * door. OpenActivity records which panel is open, and the panel then calls the action methods.
 * Daily limits compare stored day numbers with Day and reset lazily. WriteActivities and
 * ReadActivities keep one field order, and the metro properties derive status from Hour, Sky, Day
 * and repair state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SelreVio;

namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        internal bool Indoors { get { return Room != null; } }

        private bool TryEnterHouse()
        {
            // The house with Id 64 is the lodge and opens only once rented. The first
            // house whose door is in reach wins, and the avatar starts at the room entrance.
            foreach (HouseSite house in VillageMap.Houses)
                if ((house.Id != 64 || LodgeRented) && DistanceSquared(Player, VillageLife.Door(house)) <= DoorReachSquared)
                { Room = house; IndoorPosition = RoomPlan.Entrance; Emit(GameEventType.EnteredHouse, Player, PointF.Empty, LocationName()); return true; }
            return false;
        }

        private void InteractIndoors()
        {
            // Interacting near the entrance (within about 1.17) leaves the house. Player moves to
            // the door only if it is standable, otherwise it stays put and is nudged off any
            // obstacle.
            if (DistanceSquared(IndoorPosition, RoomPlan.Entrance) < 1.38f)
            {
                PointF outside = VillageLife.Door(Room);
                if (CanStand(outside, 0.22f, false)) Player = outside;
                Room = null;
                if (!CanStand(Player, 0.22f, false)) MoveOffNewObstacle();
                Emit(GameEventType.LeftHouse, Player, PointF.Empty, LocationName());
                return;
            }
            // Everything below needs the avatar within about 2.07 of the room's service point.
            if (DistanceSquared(IndoorPosition, RoomPlan.For(Room.Role).Service) > 4.3f) return;
            // The checks run in priority order, and the first one that handles the interaction
            // ends it.
            if (Room.Id == 65) { OpenActivity(ActivityKind.Work); return; }
            if (Room.Id == 64) { OpenActivity(ActivityKind.Lodge); return; }
            if (ExpansionCounter(Room) || StoryAtHouse(Room)) return;
            if (Room.Role == HouseRole.RestStop) { Emit(GameEventType.RestOpened, Player); return; }
            if (SpeakToWitness(Room)) return;
            if (Room.Role == HouseRole.Ruin) { InspectRuins(); return; }
            if (SpecialVillageTalk(Room, Player)) return;
            if (Room.Role == HouseRole.Chief && TalkToChief(true)) return;
            // Ordinary talk is available only from 06:00 to 18:59.
            if (Hour < 6 || Hour >= 19) { SetMessage("屋内的人正在休息。这里可以躲雨和避开野兽。"); return; }
            TalkAtHouse(Room, Player);
        }

        private void MoveInside(PointF travel, float delta, float speedMultiplier)
        {
            if (IsDialogueOpen || travel == PointF.Empty) return;
            RoomPlan room = RoomPlan.For(Room.Role);
            // Rest stop walkability depends on RestRepairs, while other rooms always pass 7.
            int rest = Room.Role == HouseRole.RestStop ? RestRepairs : 7;
            PointF motion = Normalize(new PointF(travel.X - travel.Y, travel.X + travel.Y));
            // X and Y move separately, so a blocked axis still lets the avatar slide along the
            // other.
            PointF nextX = new PointF(IndoorPosition.X + motion.X * delta * 4.1f * speedMultiplier, IndoorPosition.Y);
            if (Room.Id == 64 ? LodgeWalkable(nextX) : room.Walkable(nextX, rest)) IndoorPosition = nextX;
            PointF nextY = new PointF(IndoorPosition.X, IndoorPosition.Y + motion.Y * delta * 4.1f * speedMultiplier);
            if (Room.Id == 64 ? LodgeWalkable(nextY) : room.Walkable(nextY, rest)) IndoorPosition = nextY;
        }

        internal string LocationName()
        {
            // The first matching mode names the location: vehicle, metro, station, raft, house,
            // mine, swimming, then the map ground.
            if (OnFrontierVehicle)
                switch (DrivenVehicle)
                {
                    case FrontierVehicle.Freight: return "红岔货运 · 驾驶中";
                    case FrontierVehicle.Ferry: return "红土河 · 手划渡船";
                    default: return "废弃矿区 · 运矿车";
                }
            if (OnMetro) return "锦河地铁 · 南线";
            if (MetroVenueRoom != MetroVenue.None) return MetroVenueRoom == MetroVenue.OldLine ? "锦河地铁 · 停用旧线" : MetroCommerce.VenueName(MetroVenueRoom);
            if (InMetroStation) return SouthDistrict.Names[MetroStation] + (InMetroPlatform ? " · B2 双向站台" : " · B1 站厅");
            if (RaftActive) return "白石河 · 漂流木筏";
            if (InRailStation) return RailDistrict.StationNames[RailStation] + (OnPlatform ? " · 站台" : " · 售票厅");
            if (Room != null) return Room.Name + " · " + RoomPlan.For(Room.Role).Name;
            if (Underground) return Swimming ? "废弃矿区 · 地下水道" : ExpansionSites.GalleryAt(World.Cell(Player)) == 1 ? "废弃矿区 · 赭石铜矿道" : ExpansionSites.GalleryAt(World.Cell(Player)) == 2 ? "废弃矿区 · 深层铁矿道" : "废弃矿区 · 旧矿巷";
            if (Swimming) return "河道 · 游泳";
            Terrain ground;
            // The TryGround result is ignored, and ground is passed on whatever its value.
            Map.TryGround(World.Cell(Player), out ground);
            return VillageMap.Location(World.Cell(Player), ground);
        }

        // ---------------- jobs, market and home ----------------

        internal ActivityKind Activity { get; private set; }
        internal int WorkStage { get; private set; }
        internal int StallGood { get; private set; }
        internal int StallStock { get; private set; }
        internal int StallCash { get; private set; }
        internal bool LodgeRented { get; private set; }
        internal int LodgeFurniture { get; private set; }

        private bool LodgeWalkable(PointF p)
        {
            // The lodge floor is a fixed rectangle. Each installed piece, bit index i of
            // LodgeFurniture, blocks its bounds plus a 0.2 margin.
            if (p.X < 0.35f || p.X > 11.65f || p.Y < 0.45f || p.Y > 7.8f) return false;
            for (int index = 0; index < LodgeItems.Length; index++)
                if ((LodgeFurniture & 1 << index) != 0 && RectangleF.Inflate(LodgeItems[index].Bounds, 0.2f, 0.2f).Contains(p)) return false;
            return true;
        }
        internal bool RaftActive { get; private set; }
        internal int RaftSalvage { get; private set; }
        internal int LetterDay { get; private set; }
        internal int ReceivedLetters { get; private set; }
        internal int FestivalWins { get; private set; }

        private bool InteractActivities()
        {
            if (CoachSeated || OnTram || InRailStation || Underground) return false;
            if (RaftActive)
            {
                // On the raft, interaction always means salvage.
                Salvage();
                return true;
            }
            if (Near(SouthDistrict.OldWorkOffice, 1.15f)) { OpenActivity(ActivityKind.Work); return true; }
            // At the job site with stage 0, the job's material is spent if it has one. Stage 1
            // then routes the player back to ActivitySites.All[0] to be paid.
            if (WorkOrder >= 0 && WorkStage == 0 && Near(WorkOrders[WorkOrder].Item2, 1.65f))
            {
                var order = WorkOrders[WorkOrder];
                if (order.Item3 != Item.Empty && !Pack.TrySpend(order.Item3, order.Item4)) { SetMessage("还需要 " + order.Item4 + " 件委托材料。"); return true; }
                WorkStage = 1;
                MarkManualRoute(ActivitySites.All[0].Item2);
                StoryNote("工作完成。回锦河人力市场结算工资。");
                return true;
            }
            foreach (var activity in ActivitySites.All)
                if ((activity.Item1 != ActivityKind.Lodge || !LodgeRented) && Near(activity.Item2, 1.3f))
                {
                    // Only the festival site matching FestivalLocation opens; any other festival
                    // site marks the real venue instead. The lodge desk is skipped once rented,
                    // since the lodge is entered by its door.
                    if (activity.Item1 == ActivityKind.Festival && activity.Item2 != FestivalLocation)
                    {
                        MarkManualRoute(FestivalLocation);
                        SetMessage("今天的节日活动在别处，已在地图上标出会场。");
                        return true;
                    }
                    OpenActivity(activity.Item1);
                    return true;
                }
            return false;
        }

        internal void OpenActivity(ActivityKind activity)
        {
            Activity = activity;
            Emit(GameEventType.ActivityOpened, Player);
        }

        internal void WorkAction(int index)
        {
            if (index < 0 || index >= WorkOrders.Length) return;
            // Only one job at a time. After a payout, workCompletedDay blocks a new job until Day
            // changes.
            if (WorkOrder < 0)
            {
                if (workCompletedDay == Day) { SetMessage("今天的临工已经结算，明天再来。"); return; }
                WorkOrder = index; WorkStage = 0; MarkManualRoute(WorkOrders[index].Item2); StoryNote("接下工作 · " + WorkOrders[index].Item1);
            }
            else if (WorkStage == 1 && index == WorkOrder)
            {
                Credit(WorkOrders[index].Item5); workCompletedDay = Day; WorkOrder = -1; WorkStage = 0; StoryNote("人力市场已结算工资。");
            }
            else SetMessage("先完成当前工作，再回来结算。");
        }

        internal void StockStall(int i)
        {
            if (i < 0 || i >= StallGoods.Length) return;
            // The stall holds one kind of good, up to 12 items.
            if (StallStock >= 12) { SetMessage("摊位只摆得下 12 件货。"); return; }
            if (StallStock > 0 && StallGood != i) { SetMessage("先售完当前摊位上的物资。"); return; }
            if (!Pack.TrySpend(StallGoods[i], 1)) { SetMessage("背包里没有这件货物。"); return; }
            // The first item sets the first sale 5 PlayTime units ahead.
            if (StallStock == 0) nextSale = PlayTime + 5;
            StallGood = i; StallStock++; SetMessage("已上架，等乘客来买。");
        }

        internal void CollectStall()
        {
            if (StallCash == 0) { SetMessage("还没有售出的货。"); return; }
            // Collection is capped by the wallet's room, and the rest stays on the stall. For
            // example, StallCash 500 with 200 of room collects 200 and leaves 300.
            int amount = Math.Min(StallCash, WalletCap - Cents);
            if (amount == 0) { SetMessage("钱包已满，收入留在摊位。"); return; }
            StallCash -= amount; Credit(amount); SetMessage("收取摊位收入 " + MoneyText(amount) + "。");
        }

        private void TickStall()
        {
            // Sales happen only with stock, below the cash cap, from 07:00 to 19:59, with the
            // player within 4.8 of the stall site, once nextSale is reached.
            if (StallStock == 0 || StallCash >= 99999499 || Hour < 7 || Hour >= 20 || !Near(ActivitySites.All[1].Item2, 4.8f) || PlayTime < nextSale) return;
            bool trainHere = OnTram || TramDepot == 1;
            // A train at the depot or a tram ride shortens the gap to the next sale from 11 to 6.
            nextSale = PlayTime + (trainHere ? 6 : 11);
            StallStock--;
            StallCash += ShopPrice(StallGoods[StallGood]) + 45;
            SetMessage("铁路摊位有乘客买走了一件货。");
            Emit(GameEventType.TradeMade, Player);
        }

        internal int MarketPrice(int i)
        {
            if (marketDay != Day) return MarketGoods[i].Item2;
            // Each bargain takes 45 off the base price, with a floor of base×75/100.
            // Bids count only on marketDay, so another day shows base prices.
            return Math.Max(MarketGoods[i].Item2 * 75 / 100, MarketGoods[i].Item2 - marketBids[i] * 45);
        }
        internal bool MarketAvailable(int i) { return marketDay != Day || (marketSold & 1 << i) == 0; }

        internal void MarketAction(int i, bool bargain)
        {
            if (i < 0 || i >= MarketGoods.Length) return;
            // The first market action of a new day clears sales and bids.
            if (marketDay != Day) { marketDay = Day; marketSold = 0; Array.Clear(marketBids, 0, marketBids.Length); }
            if (!MarketAvailable(i)) { SetMessage("这件今天已经卖出，明日补货。"); return; }
            if (bargain)
            {
                // Each item allows 1–3 bargains per day, fixed by Day and the item's index.
                int limit = 1 + World.Hash(Day + 2, i) % 3;
                if (marketBids[i] >= limit) { SetMessage("老板摇头，这已经是今天的底价。"); return; }
                marketBids[i]++; SetMessage("谈成了新价格 " + MoneyText(MarketPrice(i)) + "。");
            }
            else
            {
                int price = MarketPrice(i);
                if (Cents < price) { SetMessage("余额不足。"); return; }
                // Money and bag space are checked before paying, so a failure changes nothing.
                if (!Pack.TryAdd(MarketGoods[i].Item1, 1)) { BackpackFull(); return; }
                TryPay(price); marketSold |= 1 << i; StoryNote("二手集市成交，东西已放进背包。");
            }
        }

        internal void LodgeAction(int action)
        {
            if (!LodgeRented)
            {
                // Before renting, any action rents the lodge.
                if (!TryPay(850)) { SetMessage("租用铁路小屋需要 8.50 元。"); return; }
                LodgeRented = true; StoryNote("铁路小屋已租下，从门口进屋布置。");
                return;
            }
            if (Room == null || Room.Id != 64) return;
            if (action < 3)
            {
                if ((LodgeFurniture & 1 << action) != 0) { SetMessage("这件家具已经装好了。"); return; }
                // Bits 0, 1 and 2 cost 4, 5 and 6 wood.
                int[] prices = { 4, 5, 6 };
                if (!Pack.TrySpend(Item.Wood, prices[action])) { SetMessage("木材不足。"); return; }
                LodgeFurniture |= 1 << action; StoryNote("家具已装好。");
            }
            else if (action == 3 && (LodgeFurniture & 1) != 0)
            {
                // Sleeping needs piece 0. It advances to the next day at 06:00, heals 25 capped at
                // 100, restores stamina and weather, then fires DawnCheckpoint if anyone
                // listens.
                Day++; Hour = 6; Health = Math.Min(100, Health + 25); RestoreStamina(MaxStamina); RefreshWeather(false); StoryNote("在自己的铁路小屋休息到天亮。"); DawnCheckpoint?.Invoke();
            }
            else if (action == 4 && (LodgeFurniture & 2) != 0) { LodgeChestOpen = true; Emit(GameEventType.ChestOpened, Player); }
            else SetMessage("先安装对应家具。");
        }

        internal void LaunchRaft()
        {
            if (RaftActive || !Near(ActivitySites.RaftLaunch, 1.4f)) return;
            if (!Pack.TrySpendPair(Item.Wood, 4, Item.Rope, 1)) { SetMessage("下水需要 4 木材和 1 绳索。"); return; }
            // The salvage mask resets only on a new day, so each crate pays once per day across
            // several launches.
            if (raftDay != Day) { RaftSalvage = 0; raftDay = Day; }
            RaftActive = true;
            Player = new PointF(121.5f, 46.5f);
            CancelPlacement();
            StoryNote("木筏顺流出发。左右划桨，靠近漂浮箱按交互键打捞。");
        }

        private void TickRaft(float delta, PointF travel)
        {
            float cross = (travel.X - travel.Y) * 0.70710677f;
            // X stays in the 120.25–122.75 channel. Y drifts downstream at 2.1, or 2.8 in a
            // downpour, capped at 86.5. From the launch at 46.5 that is 40 units, about 19 time
            // units at 2.1.
            Player = new PointF(Math.Max(120.25f, Math.Min(122.75f, Player.X + cross * delta * 2.1f)), Math.Min(86.5f, Player.Y + delta * (Sky == Weather.Downpour ? 2.8f : 2.1f)));
            Map.Refresh(Player, new PointF(0, 1)); Map.LoadNextArea();
            if (Player.Y < 86.5f) return;
            RaftActive = false; Player = World.Middle(ActivitySites.RaftLand);
            if (!CanStand(Player, 0.22f, false)) MoveOffNewObstacle();
            StoryNote("木筏抵达下游登陆点。");
        }

        private void Salvage()
        {
            for (int i = 0; i < ActivitySites.Crates.Length; i++)
                if ((RaftSalvage & 1 << i) == 0 && Near(ActivitySites.Crates[i], 1.55f))
                {
                    // Crate 0 gives wood, crate 1 rations and the rest cloth, two each plus 95
                    // cents.
                    Item loot = i == 1 ? Item.Ration : i == 0 ? Item.Wood : Item.Canvas;
                    if (!Pack.TryAdd(loot, 2)) { BackpackFull(); return; }
                    RaftSalvage |= 1 << i; Credit(95);
                    StoryNote("打捞到漂浮货箱，物资和 0.95 元零钱已入账。");
                    return;
                }
            SetMessage("把木筏划到漂浮箱旁再打捞。");
        }

        internal void PostLetter(int index)
        {
            if (index < 0 || index >= PenPals.Length) return;
            // Only one letter can be out at a time, and its reply is ready from Day+2.
            if (LetterRecipient >= 0) { SetMessage("上一封信的回信还在路上。"); return; }
            if (!TryPay(35)) { SetMessage("寄信需要 0.35 元邮资。"); return; }
            LetterRecipient = index; LetterDay = Day + 2; StoryNote("信已发给" + PenPals[index] + "。两天后到邮局取回信。");
        }

        internal void CollectLetter()
        {
            if (LetterRecipient < 0 || Day < LetterDay) { SetMessage("今天没有新的回信。"); return; }
            Item[] special = { Item.Canvas, Item.Ration, Item.Rope };
            // The gift and note are chosen by recipient index, and the letter is cleared only
            // after the gift fits in the pack.
            if (!Pack.TryAdd(special[LetterRecipient], 1)) { BackpackFull(); return; }
            string[] news = {
                "记录员回信：考察站往西还能看见旧河床。信里夹了一块记号帆布。",
                "驿站老板回信：暴雨时不要走低地。下次路过，拿上这份干粮。",
                "巡林人回信：北坡最近清静了。寄来一捆绳索，望你一路平安。"
            };
            StoryNote(news[LetterRecipient]); LetterRecipient = -1; ReceivedLetters++;
        }

        private void WriteActivities(BinaryWriter w)
        {
            // Values that may be −1 are stored +1 to fit a byte. The order must match
            // ReadActivities.
            w.Write((byte)(WorkOrder + 1)); w.Write((byte)WorkStage); w.Write(workCompletedDay);
            w.Write((byte)StallGood); w.Write((byte)StallStock); w.Write(StallCash);
            w.Write(marketDay); w.Write((byte)marketSold); foreach (int bid in marketBids) w.Write((byte)bid);
            w.Write(LodgeRented); w.Write((byte)LodgeFurniture); LodgeChest.Write(w);
            w.Write(RaftActive); w.Write((byte)RaftSalvage); w.Write(raftDay);
            w.Write((byte)(LetterRecipient + 1)); w.Write(LetterDay); w.Write(ReceivedLetters);
            w.Write(FestivalWins);
            w.Write(cardsPrizeDay); w.Write(boardPrizeDay);
            WritePhotos(w);
        }

        private void ReadActivities(BinaryReader r)
        {
            // Each read gets the allowed range for its field, and subtracting 1 undoes the +1
            // offset.
            WorkOrder = SaveStore.ReadIntByte(r, WorkOrders.Length) - 1; WorkStage = SaveStore.ReadIntByte(r, 1); workCompletedDay = SaveStore.ReadInt(r, -1, 1000000);
            StallGood = SaveStore.ReadIntByte(r, StallGoods.Length - 1); StallStock = SaveStore.ReadIntByte(r, 12); StallCash = SaveStore.ReadInt(r, 0, WalletCap);
            marketDay = SaveStore.ReadInt(r, -1, 1000000); marketSold = SaveStore.ReadIntByte(r, 15); for (int i = 0; i < marketBids.Length; i++) marketBids[i] = SaveStore.ReadIntByte(r, 3);
            LodgeRented = r.ReadBoolean(); LodgeFurniture = SaveStore.ReadIntByte(r, 7); LodgeChest.Read(r, false);
            RaftActive = r.ReadBoolean(); RaftSalvage = SaveStore.ReadIntByte(r, 7); raftDay = SaveStore.ReadInt(r, -1, 1000000);
            // LetterDay allows up to 1000002 because it is set to Day+2.
            LetterRecipient = SaveStore.ReadIntByte(r, PenPals.Length) - 1; LetterDay = SaveStore.ReadInt(r, 0, 1000002); ReceivedLetters = SaveStore.ReadInt(r, 0, int.MaxValue);
            FestivalWins = SaveStore.ReadInt(r, 0, int.MaxValue);
            cardsPrizeDay = SaveStore.ReadInt(r, -1, 1000000); boardPrizeDay = SaveStore.ReadInt(r, -1, 1000000);
            ReadPhotos(r);
        }

        // ---------------- Jinhe metro: passenger jobs ----------------

        internal int MetroBagStage { get; private set; }
        internal bool OldLineLogged { get; private set; }
        internal bool OldLineDrained { get; private set; }
        internal int MetroNightJob(int i) { return metroNightJobs[i]; }
        /// <summary>
        /// Counts night jobs at stage 3, so it is 0–3.
        /// </summary>
        internal int MetroNightReputation { get { return (metroNightJobs[0] == 3 ? 1 : 0) + (metroNightJobs[1] == 3 ? 1 : 0) + (metroNightJobs[2] == 3 ? 1 : 0); } }
        /// <summary>
        /// In a downpour, 15:00–20:59 closes the storm stop unless the repair was done today.
        /// </summary>
        internal bool MetroStormClosed { get { return Day != metroRepairDay && Sky == Weather.Downpour && Hour >= 15 && Hour < 21; } }
        /// <summary>
        /// Service starts at 06:00 and ends at 23:00, or runs to midnight with ElectricStations.
        /// </summary>
        internal bool MetroServiceHours { get { return Hour >= 6 && (Hour < 23 || ElectricStations); } }
        internal bool MetroInLastHour { get { return Hour >= (ElectricStations ? 23 : 22) && MetroServiceHours; } }
        /// <summary>
        /// The storm closes only station 4.
        /// </summary>
        internal bool MetroStopOpen(int station) { return MetroServiceHours && (station != 4 || !MetroStormClosed); }
        internal bool AtMetroInfo { get { return InMetroStation && !InMetroPlatform && !MetroPaidArea && MetroVenueRoom == MetroVenue.None && MetroLayout.Close(MetroWalker, MetroCitySites.Info); } }
        internal string MetroStatus()
        {
            if (!MetroServiceHours) return "停运 · 06:00 首班车";
            if (MetroStormClosed) return "暴雨 · 南渠桥站临时封闭";
            if (!ElectricStations) return Hour >= 22 ? "末班车时段 · 23:00 收车" : "正常运行 · 06:00–23:00";
            return Hour >= 23 ? "末班车时段 · 00:00 收车" : "正常运行 · 06:00–00:00";
        }
        /// <summary>
        /// Stage 2 points to stop 5, stage 3 to stop 3 and every other stage to stop 1.
        /// </summary>
        internal Point MetroBagTarget { get { return SouthDistrict.Stops[MetroBagStage == 2 ? 5 : MetroBagStage == 3 ? 3 : 1]; } }
        internal string MetroBagOrder
        {
            get
            {
                switch (MetroBagStage)
                {
                    case 0: return "南站换乘站 B1 服务台有位乘客在找药包。";
                    case 1: return "在南站换乘站服务台查昨晚的末班车记录。";
                    case 2: return "到南埠站 B1 服务台领取终点清车时找到的药包。";
                    case 3: return "把药包送到南河公园站 B1，转交药草铺的值班人。";
                    default: return "药包已交还，药草铺已收到急用药。";
                }
            }
        }
        internal string MetroRepairOrder
        {
            get
            {
                if (!metroRepairAccepted) return MetroStormClosed ? "可到锦河人力市场接抽水抢修。" : MetroRepairCompleted ? "上次抢修已结算，南渠桥站排水正常。" : "暴雨封站时，锦河人力市场会张贴抽水抢修。";
                return "到南渠桥站的旧线入口下楼，带 2 木材和 1 绳索到泵房。";
            }
        }
        /// <summary>
        /// The target is the work office until the repair is accepted, then stop 4.
        /// </summary>
        internal Point MetroRepairTarget { get { return metroRepairAccepted ? SouthDistrict.Stops[4] : SouthDistrict.WorkOffice; } }
        /// <summary>
        /// Completed means a repair day is recorded, none is pending and the station is not
        /// storm-closed now.
        /// </summary>
        internal bool MetroRepairCompleted { get { return metroRepairDay >= 0 && !metroRepairAccepted && !MetroStormClosed; } }

    }
}
