/*
 * Runs the underground metro district of the south side. The player walks a small local plane
 * (MetroWalker) inside one station at a time, either the unpaid concourse, the paid concourse, the
 * platform or one venue room, and each area has its own walkability rules. Train doors follow a
 * shared 16-unit clock. Use and prompt methods check the same positions in the same order, so the
 * hint shown always matches what pressing the key will do. Quest progress (lost bag, pump repair,
 * three night jobs), betting state, heard rumours and finished songs live in fields that the Write
 * and Read methods must handle in matching order.
 */
using System;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        internal void AcceptMetroRepair()
        {
            // Taking the repair needs the Work panel open, the player within 1.6 of the work office,
            // and the storm closure in force; otherwise only a hint is shown.
            if (Activity != ActivityKind.Work || !Near(SouthDistrict.WorkOffice, 1.6f) || !MetroStormClosed) { SetMessage("请在暴雨封站时到锦河人力市场领取抢修。"); return; }
            metroRepairAccepted = true;
            StoryNote("接下南渠桥站抽水抢修。入口在 B1 站厅右侧。");
            MarkManualRoute(SouthDistrict.Stops[4]);
        }

        internal void AdvanceMetroBag()
        {
            // The bag quest moves forward one stage per call, and only at an info desk whose cell
            // is the current MetroBagTarget, so each stage needs a visit to a different place;
            // stage 4 is final and later calls do nothing.
            if (!AtMetroInfo || MetroBagStage >= 4 || World.Cell(Player) != MetroBagTarget) return;
            MetroBagStage++;
            // The credit is in cents: the completion note reports 550 as 5.50.
            if (MetroBagStage == 4) Credit(550);
            string note = MetroBagStage == 1 ? "乘客阿川的药包遗落在末班车。先查发车记录。"
                        : MetroBagStage == 2 ? "记录显示药包随车到了南埠。清车人员将它存到了 B1 服务台。"
                        : MetroBagStage == 3 ? "从南埠失物柜取回药包。南河公园站的药铺在等它。"
                        : "雨夜失物委托已完成，收到 5.50 元。";
            StoryNote(note);
            // While stages remain, the route follows the new target; on completion the route is
            // cleared only if it still points at Stops[3], so a route the player set elsewhere is
            // kept.
            if (MetroBagStage < 4) MarkManualRoute(MetroBagTarget);
            else if (RouteTarget == SouthDistrict.Stops[3]) MarkManualRoute(null);
        }

        bool UseMetroCity()
        {
            // Inside the old line every press is used up (returns true), even away from any
            // fixture, so that the general message is shown instead of other handlers.
            if (MetroVenueRoom == MetroVenue.OldLine)
            {
                if (MetroLayout.Close(MetroWalker, MetroCitySites.Pump)) { RepairOldPump(); return true; }
                if (MetroLayout.Close(MetroWalker, MetroCitySites.Archive)) {
                    if (!LampLit) { SetMessage("看不清记录。打开背包，装备随身提灯。"); return true; }
                    if (!OldLineLogged) { OldLineLogged = true; StoryNote("旧线工务记录：北侧检修栈道能绕过积水，泵房的进水口已堵塞。"); }
                    // Night job 0 moves from 1 (accepted) to 2 (score found) only here and only
                    // with the lamp lit, then routes to the music hall stop for the hand-in.
                    if (metroNightJobs[0] == 1) { metroNightJobs[0] = 2; StoryNote("从旧线档案柜里找到了乐师遗失的琴谱。"); MarkManualRoute(SouthDistrict.Stops[4]); }
                    return true; }
                for (int exit = 0; exit < 2; exit++)
                {
                    var point = exit == 0 ? MetroCitySites.WestExit : MetroCitySites.EastExit;
                    if (!MetroLayout.Close(MetroWalker, point)) continue;
                    // The west exit leads to station 2 and the east exit to station 4; going back
                    // to the station you came from is always allowed, but crossing to the other
                    // one needs the drained line.
                    int station = exit == 0 ? 2 : 4;
                    if (station != MetroStation && !OldLineDrained) { SetMessage("隔离门还锁着，修好排水后才能穿行。"); return true; }
                    // EnterMetroStation resets the walker to the entrance, so the walker is moved
                    // to the old door afterwards to place the player at the tunnel door in the
                    // concourse.
                    EnterMetroStation(station, false); MetroWalker = MetroCitySites.OldDoor; return true;
                }
                SetMessage("备好提灯。北侧检修栈道可以绕过积水，西侧有泵房。"); return true;
            }
            if (AtMetroInfo) { OpenActivity(ActivityKind.MetroInfo); return true; }
            // The old door opens only from the unpaid concourse of a station that has one, and the
            // walker starts at the exit on that station's side.
            if (!InMetroPlatform && !MetroPaidArea && MetroVenueRoom == MetroVenue.None && MetroCitySites.HasOldDoor(MetroStation) &&
                MetroLayout.Close(MetroWalker, MetroCitySites.OldDoor)) {
                MetroVenueRoom = MetroVenue.OldLine;
                MetroWalker = MetroStation == 2 ? MetroCitySites.WestExit : MetroCitySites.EastExit;
                Emit(GameEventType.EnteredHouse, Player, PointF.Empty, "停用的旧地铁线"); return true;
            }
            if (MetroVenueRoom == MetroVenue.Casino && MetroLayout.Close(MetroWalker, MetroCitySites.CasinoHost)) { OpenActivity(ActivityKind.MetroRegulars); return true; }
            // Watching the dice table during night job 1 (state 1) records the evidence, moves the
            // job to state 2, and still opens the dice game.
            if (MetroVenueRoom == MetroVenue.Casino && metroNightJobs[1] == 1 && MetroLayout.Close(MetroWalker, MetroCommerce.DiceTable)) {
                metroNightJobs[1] = 2; StoryNote("观察骰桌：有人摇骰时袖口夹了一枚备用骰子。回去告诉赌场老板。"); OpenActivity(ActivityKind.CasinoDice); return true; }
            return false;
        }

        void RepairOldPump()
        {
            // The flag is read before any change because a drained line normally ends the repair,
            // while an accepted repair job must still run and pay even if the line is already
            // drained.
            bool taskRepair = metroRepairAccepted;
            if (OldLineDrained && !taskRepair) { SetMessage("排水畅通。可以走旧线往返南坊与南渠。"); return; }
            if (!LampLit) { SetMessage("泵房太暗，请先装备随身提灯。"); return; }
            if (!Pack.TrySpendPair(Item.Wood, 2, Item.Rope, 1)) { SetMessage("维修需要 2 木材和 1 绳索。"); return; }
            OldLineDrained = true;
            if (taskRepair) {
                // Recording the day and clearing the accepted flag closes the job, so a second
                // pump visit takes the early "already drained" path.
                metroRepairDay = Day; metroRepairAccepted = false; Credit(720);
                StoryNote("排水已恢复，南渠桥站重新开放。抢修工资 7.20 元已结清。");
                if (RouteTarget == SouthDistrict.Stops[4]) MarkManualRoute(null);
            } else StoryNote("旧线已排空，南坊市场与南渠桥之间的地下步行捷径开放。");
        }

        /// <summary>
        /// Maps each job's stored state (0 not taken, 1 accepted, 2 middle step, 3 done) to a hint
        /// and a target cell. Job 0 uses the music hall and casino stops, job 1 the casino stop,
        /// and job 2 the door cell of house 88 or the Stops[5] desk.
        /// </summary>
        internal (string Hint, Point Target) MetroNightTask(int job)
        {
            var music = SouthDistrict.Stops[4]; var casino = SouthDistrict.Stops[2]; var midnight = World.Cell(VillageLife.Door(VillageMap.Houses[88]));
            if (job == 0) return metroNightJobs[0] switch { 1 => ("装备提灯，到南坊或南渠的旧线档案柜找琴谱。", casino), 2 => ("将找到的琴谱交给青音楼的茶桌客人。", music), 3 => ("琴谱已归还。", music), _ => ("去青音楼右侧茶桌找乐师。", music) };
            if (job == 1) return metroNightJobs[1] switch { 1 => ("到赌场右边骰桌观察摇骰。", casino), 2 => ("回赌场中间找老板，说出发现的证据。", casino), 3 => ("争执已查清。", casino), _ => ("去南坊地下赌场找中间的老板。", casino) };
            return metroNightJobs[2] switch { 1 => ("准备一碗热汤，送至南埠站 B1 服务台的夜班员。", SouthDistrict.Stops[5]), 3 => ("最后一单已送到。", midnight), _ => ("去南坊夜宵铺找柜台老板接单。", midnight) };
        }

        internal void ActOnMetroNightJob(int job)
        {
            if (job < 0 || job >= metroNightJobs.Length) return;
            int state = metroNightJobs[job];
            // Because && binds tighter than ||, job 2 counts as "near" either inside room 88 or at
            // the info desk of station 5.
            bool nearBoss = job == 0 ? MetroVenueRoom == MetroVenue.MusicHall && MetroLayout.Close(MetroWalker, MetroCommerce.Guests) :
                           job == 1 ? MetroVenueRoom == MetroVenue.Casino && MetroLayout.Close(MetroWalker, MetroCitySites.CasinoHost) :
                           Room?.Id == 88 || AtMetroInfo && MetroStation == 5;
            // Away from the job's giver, the call only routes the player there and repeats the
            // current hint.
            if (!nearBoss) { MarkManualRoute(MetroNightTask(job).Target); SetMessage(MetroNightTask(job).Hint); return; }
            // A job can be taken only from state 0, and job 2 only inside room 88, not at the
            // delivery desk.
            if (state == 0 && !(job == 2 && Room?.Id != 88)) { metroNightJobs[job] = 1; StoryNote("接下委托 · " + MetroCitySites.NightJobs[job] + "。"); }
            else if (job == 2 && state == 1 && AtMetroInfo && MetroStation == 5) {
                if (!Pack.TrySpend(Item.Soup, 1)) { SetMessage("需要一碗热汤。可在夜宵铺购买或自己烹饪。"); return; }
                // Job 2 pays only when a soup was actually spent; without one the state stays 1.
                FinishMetroNightJob(job, 470);
            } else if (state == 2 && job == 0) FinishMetroNightJob(job, 480);
            // Finished jobs clear the route only when it still points at that job's target, and
            // show no hint.
            if (metroNightJobs[job] == 3) { if (RouteTarget == MetroNightTask(job).Target) MarkManualRoute(null); return; }
            MarkManualRoute(MetroNightTask(job).Target);
            SetMessage(MetroNightTask(job).Hint);
        }
        void FinishMetroNightJob(int job, int reward) { metroNightJobs[job] = 3; Credit(reward); StoryNote(MetroCitySites.NightJobs[job] + "已完成 · 收到 " + MoneyText(reward) + "。"); }

        /// <summary>
        /// Job 1 ends here rather than in ActOnMetroNightJob: it needs state 2 at the casino host,
        /// and only the spare-die answer completes it, paying 520; a wrong answer leaves the state
        /// unchanged so the player can try again.
        /// </summary>
        internal void ReportDiceEvidence(bool spareDie)
        {
            if (metroNightJobs[1] != 2 || MetroVenueRoom != MetroVenue.Casino || !MetroLayout.Close(MetroWalker, MetroCitySites.CasinoHost)) return;
            if (!spareDie) { SetMessage("连开同一点也可能是巧合。再想想你在骰盅旁看到的实物。"); return; }
            FinishMetroNightJob(1, 520); if (RouteTarget == SouthDistrict.Stops[2]) MarkManualRoute(null);
        }

        /// <summary>
        /// Checks run in the same order as in UseMetroCity; null means this area offers no action
        /// here.
        /// </summary>
        string MetroCityPrompt(string key)
        {
            if (MetroVenueRoom == MetroVenue.OldLine)
            {
                if (MetroLayout.Close(MetroWalker, MetroCitySites.Pump)) return key + " 查看排水泵";
                if (MetroLayout.Close(MetroWalker, MetroCitySites.Archive)) return key + " 翻查旧线档案";
                if (MetroLayout.Close(MetroWalker, MetroCitySites.WestExit)) return key + " 往南坊市场站";
                if (MetroLayout.Close(MetroWalker, MetroCitySites.EastExit)) return key + " 往南渠桥站";
                return null;
            }
            if (AtMetroInfo) return key + " 服务台 · " + MetroStatus();
            if (MetroVenueRoom == MetroVenue.Casino && MetroLayout.Close(MetroWalker, MetroCitySites.CasinoHost)) return key + " 与老板交谈";
            if (MetroVenueRoom == MetroVenue.None && !InMetroPlatform && !MetroPaidArea && MetroCitySites.HasOldDoor(MetroStation) &&
                MetroLayout.Close(MetroWalker, MetroCitySites.OldDoor)) return key + " 进入旧隧道";
            return null;
        }

        void WriteMetroCity(BinaryWriter writer)
        {
            // The field order here must match ReadMetroCity exactly, and the nightlife and stock
            // data follow in their own methods.
            writer.Write(metroRepairDay); writer.Write(metroRepairAccepted); writer.Write((byte)MetroBagStage);
            // metroNightJobs is written as raw bytes with no length, so the reader depends on the
            // array keeping the same length.
            writer.Write(OldLineLogged); writer.Write(OldLineDrained); writer.Write(metroNightJobs); WriteMetroStocks(writer);
        }

        void ReadMetroCity(BinaryReader reader)
        {
            metroRepairDay = SaveStore.ReadInt(reader, -1, Day); metroRepairAccepted = reader.ReadBoolean();
            // The stored values are read through SaveStore helpers with upper bounds 4 and 3, the
            // highest bag stage and the highest job state.
            MetroBagStage = SaveStore.ReadIntByte(reader, 4); OldLineLogged = reader.ReadBoolean(); OldLineDrained = reader.ReadBoolean();
            for (int i = 0; i < metroNightJobs.Length; i++) metroNightJobs[i] = (byte)SaveStore.ReadIntByte(reader, 3); ReadMetroStocks(reader);
            // A walker position that the current area rules reject makes the whole load fail
            // instead of leaving the player stuck.
            if (InMetroStation && !MetroWalkable(MetroWalker)) throw new InvalidDataException();
        }

        internal MetroVenue MetroVenueRoom { get; private set; }
        internal FestivalCards CasinoCards { get; private set; }
        internal int CasinoStake { get; private set; }
        internal int HeardMetroRumors { get; private set; }
        internal int CompletedMetroSongs { get; private set; }
        /// <summary>
        /// Good night reputation (2 or more) lowers the room from 165 to 115.
        /// </summary>
        internal int MetroRoomPrice => MetroNightReputation >= 2 ? 115 : 165;
        internal bool AtMetroKiosk => InMetroStation && !InMetroPlatform && !MetroPaidArea && MetroVenueRoom == MetroVenue.None &&
            MetroLayout.Close(MetroWalker, MetroCommerce.Kiosk);
        /// <summary>
        /// Null whenever the player is not at a kiosk, so callers must check before listing goods.
        /// </summary>
        internal Item[] MetroCounterGoods => AtMetroKiosk ? MetroCommerce.Kiosks[MetroStation].Goods : null;

        bool MetroVenueWalkable(PointF at)
        {
            // All venue rooms share the vertical limits 1 to 9.58.
            if (at.Y < 1 || at.Y > 9.58f) return false;
            // In the old line, the band from X 8.05 to 10.65 is flooded for Y of 2.9 and above
            // until drained; for example (9, 5) is blocked but (9, 2), the north walkway, is open.
            if (MetroVenueRoom == MetroVenue.OldLine) return OldLineDrained || at.X < 8.05f || at.X > 10.65f || at.Y < 2.9f;
            // The two casino tables block the band Y 4 to 5.36 at X 2.65–5.75 and 12.25–15.35.
            if (MetroVenueRoom == MetroVenue.Casino) return !(at.Y > 4 && at.Y < 5.36f && (at.X > 2.65f && at.X < 5.75f || at.X > 12.25f && at.X < 15.35f));
            // Any other room uses the music hall layout: the stage band across the top, plus two
            // furniture blocks.
            return !(at.X > 4 && at.X < 14 && at.Y < 3.62f || at.X > 13.1f && at.X < 15.5f && at.Y > 5.15f && at.Y < 6.24f ||
                     at.X > 2.7f && at.X < 5 && at.Y > 5.55f && at.Y < 6.52f);
        }

        bool UseMetroCommerce()
        {
            // Inside a venue every press counts as handled, and the exit point always takes
            // priority over the tables and hosts.
            if (MetroVenueRoom != MetroVenue.None)
            {
                if (MetroLayout.Close(MetroWalker, MetroCommerce.VenueExit))
                    { MetroVenueRoom = MetroVenue.None; MetroWalker = MetroCommerce.Passage; Emit(GameEventType.LeftHouse, Player, PointF.Empty); }
                else if (MetroVenueRoom == MetroVenue.Casino) {
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.CardTable)) OpenActivity(ActivityKind.CasinoCards);
                    else if (MetroLayout.Close(MetroWalker, MetroCommerce.DiceTable)) OpenActivity(ActivityKind.CasinoDice);
                    else SetMessage("左边是二十一点，右边是单双骰。"); }
                else if (MetroLayout.Close(MetroWalker, MetroCommerce.Stage)) OpenActivity(ActivityKind.MetroMusic);
                else if (MetroLayout.Close(MetroWalker, MetroCommerce.Guests)) OpenActivity(ActivityKind.MetroRumors);
                else if (MetroLayout.Close(MetroWalker, MetroCommerce.Host)) OpenActivity(ActivityKind.MetroRooms);
                else SetMessage("舞台前可以听曲或跟奏，右侧茶桌能打听消息，左侧可订客房。");
                return true;
            }
            // Kiosks are reached only from the unpaid concourse (see AtMetroKiosk).
            if (AtMetroKiosk) { Emit(GameEventType.ShopOpened, Player, PointF.Empty); return true; }
            var venue = MetroCommerce.VenueAt(MetroStation);
            // Entering a venue puts the walker at the venue exit point, and leaving returns it to
            // the passage, so the two points link the rooms.
            if (!InMetroPlatform && !MetroPaidArea && venue != MetroVenue.None &&
                MetroLayout.Close(MetroWalker, MetroCommerce.Passage))
                { MetroVenueRoom = venue; MetroWalker = MetroCommerce.VenueExit; Emit(GameEventType.EnteredHouse, Player, PointF.Empty, MetroCommerce.VenueName(venue)); return true; }
            return false;
        }

        string MetroCommercePrompt(string key)
        {
            if (MetroVenueRoom != MetroVenue.None)
            {
                if (MetroLayout.Close(MetroWalker, MetroCommerce.VenueExit)) return key + " 返回站厅";
                if (MetroVenueRoom == MetroVenue.Casino) {
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.CardTable)) return key + " 四人二十一点";
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.DiceTable)) return key + " 单双骰"; }
                else {
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.Stage)) return key + " 听曲 / 跟奏";
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.Guests)) return key + " 打听消息";
                    if (MetroLayout.Close(MetroWalker, MetroCommerce.Host)) return key + " 订客房";
                }
                return null;
            }
            if (AtMetroKiosk) return key + " " + MetroCommerce.Kiosks[MetroStation].Hint;
            var venue = MetroCommerce.VenueAt(MetroStation);
            if (!InMetroPlatform && !MetroPaidArea && venue != MetroVenue.None &&
                MetroLayout.Close(MetroWalker, MetroCommerce.Passage)) return key + " 前往" + MetroCommerce.VenueName(venue);
            return null;
        }

        internal void StartCasinoHand(int stake)
        {
            // Only one hand runs at a time, and the stake must be one of MetroCommerce.Stakes.
            if (MetroVenueRoom != MetroVenue.Casino || !MetroLayout.Close(MetroWalker, MetroCommerce.CardTable) ||
                CasinoStake > 0 || Array.IndexOf(MetroCommerce.Stakes, stake) < 0) return;
            // The stake is taken up front, so settling pays back stake plus winnings instead of
            // charging a loss.
            if (!TryPay(stake)) { SetMessage("零钱不足，无法下注。"); return; }
            CasinoStake = stake; CasinoCards = new FestivalCards(random); SetMessage("本局下注 " + MoneyText(stake) + "。");
            // Settles right away in case the hand is already finished when it is dealt.
            SettleCasinoHand();
        }

        internal void CasinoCardAction(bool hit)
        {
            // Without a running hand (stake 0 or no cards) actions are ignored.
            if (CasinoStake == 0 || CasinoCards == null) return;
            if (hit) CasinoCards.Hit(); else CasinoCards.Stand();
            SettleCasinoHand();
        }

        void SettleCasinoHand()
        {
            if (!CasinoCards.Finished) return;
            if (CasinoStake == 0) return;
            // The stake is cleared before paying so a repeated settle cannot pay twice.
            int bet = CasinoStake; CasinoStake = 0;
            // Result -1, 0 or 1 gives back 0, 1 or 2 times the bet; for example a 50 win credits
            // 100, a net gain of 50.
            Credit((CasinoCards.Result + 1) * bet);
            SetMessage(CasinoCards.Result == 0 ? "平局 · 退还下注" : CasinoCards.Result == 1 ? "胜局 · 净赢 " + MoneyText(bet) : "负局 · 输掉 " + MoneyText(bet));
        }

        internal void LeaveCasinoHand()
        {
            // The stake was already paid when the hand started, so quitting simply forfeits it;
            // the cards are dropped either way.
            if (CasinoStake > 0) SetMessage("已弃牌，该局下注已扣除。");
            CasinoStake = 0;
            CasinoCards = null;
        }

        internal (int First, int Second) PlayCasinoDice(int stake, bool odd)
        {
            // (0, 0) is returned to mean that no roll took place, since real dice are never 0.
            if (MetroVenueRoom != MetroVenue.Casino || !MetroLayout.Close(MetroWalker, MetroCommerce.DiceTable) ||
                Array.IndexOf(MetroCommerce.Stakes, stake) < 0) return (0, 0);
            if (!TryPay(stake)) { SetMessage("零钱不足，无法下注。"); return (0, 0); }
            // A bet wins when the sum's oddness matches the call; for example 3 + 4 = 7 is odd, so
            // calling odd pays twice the stake.
            var dieA = random.Next(1, 7); var dieB = random.Next(1, 7); bool won = ((dieA + dieB) % 2 == 1) == odd;
            if (won) Credit(stake * 2); SetMessage(won ? "押中 · 净赢 " + MoneyText(stake) : "押错 · 输掉 " + MoneyText(stake));
            return (dieA, dieB);
        }

        internal void CompleteMetroSong(int song)
        {
            if (MetroVenueRoom != MetroVenue.MusicHall || song < 0 || song >= MetroCommerce.Songs.Length) return;
            // Songs are bits in a mask, so each one is noted only once; the mask is saved as one
            // byte.
            int bit = 1 << song;
            if ((CompletedMetroSongs & bit) != 0) return;
            CompletedMetroSongs |= bit; StoryNote("在青音楼与乐师合奏了" + MetroCommerce.Songs[song].Name + "。");
        }

        internal void HearMetroRumor(int index)
        {
            if (MetroVenueRoom != MetroVenue.MusicHall || !MetroLayout.Close(MetroWalker, MetroCommerce.Guests) ||
                index < 0 || index >= MetroCommerce.Rumors.Length) return;
            var rumor = MetroCommerce.Rumors[index];
            // The story note appears only the first time, but the route to the rumour's target is
            // set on every hearing.
            if ((HeardMetroRumors & (1 << index)) == 0) StoryNote(rumor.Story);
            HeardMetroRumors |= 1 << index;
            MarkManualRoute(rumor.Target); SetMessage("已标记 · " + rumor.Name);
        }

        internal void RestAtMetroVenue()
        {
            if (MetroVenueRoom != MetroVenue.MusicHall || !MetroLayout.Close(MetroWalker, MetroCommerce.Host)) return;
            // Rest needs IsNight and a successful payment; before the payment nothing changes.
            if (!IsNight) { SetMessage("客房夜间开放，18:00 后可休息至清晨。"); return; }
            if (!TryPay(MetroRoomPrice)) { SetMessage("零钱不足，客房需要 " + MoneyText(MetroRoomPrice) + "。"); return; }
            // A night that started at 18:00 or later moves to the next day; after midnight the day
            // stays the same. For example, hour 22 of day 5 becomes hour 6 of day 6, while hour 2
            // becomes hour 6 of day 5.
            if (Hour >= 18) Day++;
            Hour = 6; Health = Math.Min(100, Health + 25); RestoreStamina(MaxStamina); RefreshWeather(true); ChangePhase();
            SetMessage("在青音楼客房休息了一晚，体力已恢复。");
        }

        void WriteMetroNightlife(BinaryWriter writer)
        {
            // Both masks are cut to one byte, and the reader caps each one to the bits of the
            // rumours and songs that exist.
            writer.Write((byte)HeardMetroRumors); writer.Write((byte)CompletedMetroSongs);
        }

        void ReadMetroNightlife(BinaryReader reader)
        {
            HeardMetroRumors = SaveStore.ReadIntByte(reader, (1 << MetroCommerce.Rumors.Length) - 1);
            CompletedMetroSongs = SaveStore.ReadIntByte(reader, (1 << MetroCommerce.Songs.Length) - 1);
        }

        internal bool InMetroStation => MetroStation >= 0;
        internal bool MetroInterior => OnMetro || InMetroStation;
        internal bool InMetroPlatform { get; private set; }
        internal bool MetroPass { get; private set; }
        internal bool MetroPaidArea { get; private set; }
        internal PointF MetroWalker { get; private set; }
        internal int MetroBoardDirection { get; private set; }

        /// <summary>
        /// The two directions run half a cycle apart; for example, clock 3 gives phase 3 for
        /// direction -1 and 11 for direction 1.
        /// </summary>
        internal float MetroPhase(int direction) =>
            (metroClock + (direction < 0 ? 0 : 8f)) % 16f;

        /// <summary>
        /// A train that just delivered the player counts as serving its platform even when the
        /// timetable or a closed stop would say otherwise.
        /// </summary>
        internal bool MetroTrainServesPlatform(int direction) =>
            (MetroLayout.HasService(MetroStation, direction) && MetroStopOpen(MetroStation)) || metroArrivingDirection == direction;

        internal bool MetroDoorsOpen(int direction)
        {
            var phase = MetroPhase(direction);
            // Doors are open for phase 2.4 up to, but not including, 9.2.
            return MetroTrainServesPlatform(direction) && phase >= 2.4f && phase < 9.2f;
        }

        void WalkMetro(float delta, PointF travel)
        {
            // The clock runs even when the player stands still, so trains keep cycling.
            metroClock = (metroClock + delta) % 16f;
            // The arriving-train override ends once that direction's phase reaches 11.7, after its
            // doors have shut.
            if (metroArrivingDirection != 0 && MetroPhase(metroArrivingDirection) >= 11.7f) metroArrivingDirection = 0;
            if (travel == PointF.Empty) return;
            // Input is turned 45 degrees into the station's axes before normalising; for example
            // travel (1, 0) becomes (1, 1), that is about (0.707, 0.707).
            var step = Normalize(new PointF(travel.X - travel.Y, travel.X + travel.Y));
            var distance = delta * 4.35f;
            // X and Y are tested separately so that a move blocked on one axis can still slide
            // along the other.
            var moved = new PointF(MetroWalker.X + step.X * distance, MetroWalker.Y);
            if (MetroWalkable(moved)) MetroWalker = moved;
            moved = new PointF(MetroWalker.X, MetroWalker.Y + step.Y * distance);
            if (MetroWalkable(moved)) MetroWalker = moved;
        }

        bool MetroWalkable(PointF at)
        {
            if (at.X < 0.45f || at.X > 17.55f) return false;
            if (MetroVenueRoom != MetroVenue.None) return MetroVenueWalkable(at);
            if (InMetroPlatform)
            {
                // The platform is the band Y 2.44 to 7.56 minus two blocks near the ends.
                if (at.Y < 2.44f || at.Y > 7.56f) return false;
                return !(at.Y > 4.55f && at.Y < 5.44f && (at.X > 1.25f && at.X < 3.6f || at.X > 14.4f && at.X < 16.75f));
            }
            if (at.Y < 0.65f || at.Y > 9.58f) return false;
            // These two blocks between 6.48 and 7.35 sit on the concourse floor whether the paid
            // area is entered or not.
            if (at.X > 1.65f && at.X < 5.95f && at.Y > 6.48f && at.Y < 7.35f) return false;
            if (at.X > 11.1f && at.X < 14.2f && at.Y > 6.48f && at.Y < 7.35f) return false;
            // Paid and unpaid floor are split at Y 5.11 and 5.59, so walking alone can never cross
            // the fare line; only setting MetroPaidArea moves the player between them.
            if (MetroPaidArea) return at.Y <= 5.11f;
            return at.Y >= 5.59f;
        }

        void EnterMetroStation(int station, bool arrived, int direction = 0)
        {
            MetroStation = station;
            MetroVenueRoom = MetroVenue.None;
            // Arriving by train puts the player on the platform inside the paid area with a pass;
            // walking in starts at the unpaid entrance.
            MetroPass = MetroPaidArea = arrived;
            InMetroPlatform = arrived;
            MetroWalker = arrived ? MetroLayout.BoardPoint(direction) : MetroLayout.Entrance;
            metroArrivingDirection = arrived ? direction : 0;
            // The clock is set so that MetroPhase(direction) is 2.4, the moment the doors open.
            // For example, direction -1 gives clock 2.4, and direction 1 gives 10.4, which with
            // the 8 offset wraps back to 2.4.
            metroClock = arrived ? (18.4f - (direction < 0 ? 0 : 8f)) % 16f : 0;
            Player = World.Middle(SouthDistrict.Stops[station]);
            CancelPlacement();
            FishingSpot = null;
            // All pending map areas are loaded at once so the surface around the station is ready
            // before the enter event is sent.
            Map.Refresh(Player, PointF.Empty);
            while (Map.LoadPending) Map.LoadNextArea();
            Emit(GameEventType.EnteredHouse, Player, PointF.Empty, SouthDistrict.Names[station]);
        }

        void ExitMetroStation()
        {
            // The name is read before MetroStation becomes -1, because it is looked up by station
            // index.
            string name = SouthDistrict.Names[MetroStation];
            MetroStation = -1;
            MetroPaidArea = MetroPass = InMetroPlatform = false;
            // If something now blocks the player's surface position, the player is moved off it.
            if (!CanStand(Player, 0.22f, false)) MoveOffNewObstacle();
            Emit(GameEventType.LeftHouse, Player, PointF.Empty, name);
        }
    }
}
