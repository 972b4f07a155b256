/*
 * Runs the frontier activities. ActFrontier passes an action number at the current desk to one
 * handler, and each handler spends pack items, Parts or cents to change a few bit masks, counters
 * and due minutes measured on FrontierMinutes. Timed work (crops, workshop orders, the rescue
 * team, store sales) is stored as a due minute or a half-hour slot. It is settled on a later
 * interaction or in TickFrontierLife, so it keeps going while the player is elsewhere.
 * WriteFrontier and ReadFrontier keep all of this in one fixed field order, and the vehicle
 * members at the end start and describe freight, mine-cart and ferry rides.
 */
namespace SelreVio.Standalone {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
internal sealed partial class SurvivalGame {

		/// <summary>
		/// Does nothing unless AtFrontier accepts the desk; the rescue handler ignores the action
		/// and the clinic answers only action 0.
		/// </summary>
		internal void ActFrontier(int action) {
			if (!AtFrontier(FrontierDesk)) return;
			switch (FrontierDesk) {
				case FrontierSite.Camp:
				case FrontierSite.RiversideCamp:
					WorkCamp(action);
					break;
				case FrontierSite.Farm:
					WorkFarm(action);
					break;
				case FrontierSite.Workshop:
					WorkOrderDesk(action);
					break;
				case FrontierSite.Smelter:
					WorkSmelter(action);
					break;
				case FrontierSite.FerryWest:
				case FrontierSite.FerryEast:
					WorkFerry(action, FrontierDesk == FrontierSite.FerryEast);
					break;
				case FrontierSite.Post:
					WorkPost(action);
					break;
				case FrontierSite.Rescue:
					WorkRescue();
					break;
				case FrontierSite.Nature:
					WorkNature(action);
					break;
				case FrontierSite.Toolsmith:
					WorkTools(action);
					break;
				case FrontierSite.Store:
					WorkStore(action);
					break;
				case FrontierSite.Neighbors:
					WorkNeighbors(action);
					break;
				case FrontierSite.Power:
					WorkPower(action);
					break;
				case FrontierSite.Freight:
					WorkFreight(action);
					break;
				case FrontierSite.MineCart:
					WorkMineCart(action);
					break;
				case FrontierSite.Clinic:
					if (action == 0) WorkClinic();
					break;
			}
		}

		/// <summary>
		/// Action 0 claims a site once; then actions 0–2 build fixtures (CampWorks bits 1, 2, 4)
		/// and actions 3–5 invite the resident sharing that bit, so a resident needs its fixture
		/// first.
		/// </summary>
		private void WorkCamp(int action) {
			int plot = FrontierDesk == FrontierSite.Camp ? 0 : 1;
			// CampPlot stays negative until a site is chosen.
			if (CampPlot < 0) { if (action == 0) { CampPlot = plot; StoryNote("已选定聚落地点 · " + FrontierLocations.Get(FrontierDesk).Name + "。"); } return; }
			if (CampPlot != plot) { SetMessage("聚落已在另一处选址。"); return; }
			if (action < 3) {
				string[] fixtures = { "水井", "厨房", "工棚" };
				int bit = 1 << action;
				if ((CampWorks & bit) != 0) { SetMessage(fixtures[action] + "已经建好。"); return; }
				Point at = CampFixture(plot, action);
				Terrain ground;
				// The tile is checked before anything is spent, so a blocked site costs nothing.
				if (!Map.TryGround(at, out ground) || Map.DeepWater(ground) || Map.HasTree(at) || Map.EarthBlock(at) || Map.TryBuilding(at, out _)) { SetMessage("预留地块被占用，请先清出聚落中紧邻告示牌的地块。"); return; }
				// Wood is 4, 6 or 8 for actions 0, 1, 2; stone is 4 for the well and 2 otherwise.
				if (!Pack.TrySpendPair(Item.Wood, 4 + action * 2, Item.Stone, action == 0 ? 4 : 2)) { SetMessage("需要木材和石料。"); return; }
				CampWorks |= bit;
				Map.Build(at, action == 0 ? Construction.Well : action == 1 ? Construction.Stove : Construction.Table);
				StoryNote("聚落建好了" + fixtures[action] + "。");
			} else {
				int worker = action - 3;
				if (worker < 0 || worker > 2) return;
				int bit = 1 << worker;
				if ((CampWorks & bit) == 0) { SetMessage("先完成对应的水井、厨房或工棚。"); return; }
				if ((CampResidents & bit) != 0) {
					// Only the cook hands out a ration, at most once per Day, tracked by
					// campMealDay.
					if (worker == 1 && campMealDay != Day) { if (!Pack.TryAdd(Item.Ration, 1)) { BackpackFull(); return; } campMealDay = Day; SetMessage("炊事员送来一份每日口粮。"); }
					else SetMessage("这位村民已经入住。");
				} else if (Pack.TrySpend(Item.Ration, 1)) { CampResidents |= bit; StoryNote(new[] { "园丁", "炊事员", "木工" }[worker] + "已搬来定居。"); }
				else SetMessage("邀约需要 1 份干粮。");
			}
		}
		/// <summary>
		/// Fixtures sit in a row two tiles below the anchor at X offsets −1, 0, +1; anchor (10, 5)
		/// puts index 1 at (10, 7).
		/// </summary>
		internal static Point CampFixture(int plot, int index) {
			Point anchor = FrontierLocations.Get(plot == 0 ? FrontierSite.Camp : FrontierSite.RiversideCamp).At;
			return new Point(anchor.X + index - 1, anchor.Y + 2);
		}

		/// <summary>
		/// crops[i] holds the minute plot i is due, 0 when empty; the same item is seed and
		/// harvest, so one planted unit returns four.
		/// </summary>
		private void WorkFarm(int action) {
			if (action < 0 || action >= crops.Length) return;
			Point at = FrontierLocations.Plots[action]; Item crop = CropItem(action); string item = GameWindow.ItemName(crop);
			// Other stages let a dry plot be watered once for 9 stamina, pulling its due minute 85
			// earlier but never closer than 15 minutes away: due 1410, watered at 1100, becomes
			// 1325.
			if (CropStage(action) == 0) {
				Terrain ground;
				if (Map.EarthBlock(at) || !Map.ChartTerrain(at, out ground) || Map.DeepWater(ground)) { SetMessage("田垄被占用或进水。"); return; }
				// Growth is 345 minutes, 210 with the gardener (resident bit 1), plus 65 without
				// nearby water; a dry plot planted at 1000 without a gardener is due at 1410.
				if (!Pack.TrySpend(crop, 1)) { SetMessage("播种需要 1 " + item + "。"); return; } bool near = PlotHasWater(at); watered[action] = near; crops[action] = FrontierMinutes + ((CampResidents & 1) != 0 ? 210 : 345) + (near ? 0 : 65); SetMessage(near ? "已播种，田边水渠保持湿润。" : "已播种，可再交互给田垄浇水。");
			} else if (CropStage(action) == 3) { if (!Pack.TryAdd(crop, 4)) { BackpackFull(); return; } crops[action] = 0; watered[action] = false; SetMessage("收获 4 份" + item + "。"); }
			else if (!watered[action]) { if (Stamina < 9f) { SetMessage("体力不足，先休息。"); return; } SpendStamina(1f, 8f); watered[action] = true; crops[action] = Math.Max(FrontierMinutes + 15, crops[action] - 85); SetMessage("已给田垄浇水，作物成熟提前。"); } else SetMessage("作物还在生长。");
		}

		/// <summary>
		/// WorkshopState is 0 before renting, 1 idle, 2 while an order runs; payment waits for
		/// action 0 after WorkshopReadyAt. Action 2 hires a worker for 340 cents; action 4 fits the
		/// machine for 2 Parts and 4 wood.
		/// </summary>
		private void WorkOrderDesk(int action) {
			if (action == 0) {
				// Rent is 850 cents; a finished order pays 1320 cents for recipe 0 or 1650 for
				// recipe 1.
				if (WorkshopState == 0) { if (!TryPay(850)) SetMessage("租车间需要 8.50 元。"); else { WorkshopState = 1; SetMessage("锦河合作工坊已租下。"); } }
				else if (WorkshopState == 2 && FrontierMinutes >= WorkshopReadyAt) { int credit = WorkshopRecipe == 0 ? 1320 : 1650; WorkshopState = 1; Credit(credit); StoryNote("工坊订单完成 · 结算 " + MoneyText(credit) + "。"); }
				else SetMessage("在订单窗口查看生产进度。");
			} else if ((action == 1 || action == 3) && WorkshopState == 1) {
				// Recipe 1 checks Parts before spending rope and deducts them only after the rope
				// succeeded, so a failed order spends nothing.
				if (action == 1) { if (!Pack.TrySpendPair(Item.Wood, 5, Item.Canvas, 2)) { SetMessage("订单需要 5 木材、2 帆布。"); return; } WorkshopRecipe = 0; }
				else { if (Parts < 2 || !Pack.TrySpend(Item.Rope, 2)) { SetMessage("矿务订单需要 2 零件、2 绳索。"); return; } WorkshopRecipe = 1; Parts -= 2; }
				// Base time is 85 with electricity, else 130 with a worker or the carpenter, else
				// 220; recipe 1 adds 35 and the machine removes 45, so carpenter, recipe 1 and
				// machine give 120 minutes.
				WorkshopState = 2; WorkshopReadyAt = FrontierMinutes + (ElectricWorkshop ? 85 : WorkshopWorker || (CampResidents & 4) != 0 ? 130 : 220) + (WorkshopRecipe == 1 ? 35 : 0) - (WorkshopMachine ? 45 : 0); SetMessage("已开始生产，离开车间也会继续。");
			} else if (action == 2 && WorkshopState >= 1) { if (WorkshopWorker) SetMessage("工坊雇员已经在岗。"); else if (!TryPay(340)) SetMessage("雇木工需要 3.40 元。"); else { WorkshopWorker = true; SetMessage("木工已到岗，后续生产提速。"); } }
			else if (action == 4 && WorkshopState >= 1) { if (WorkshopMachine) SetMessage("传动台已经装好。"); else if (Parts < 2 || !Pack.TrySpend(Item.Wood, 4)) SetMessage("传动台需要 2 零件、4 木材。"); else { Parts -= 2; WorkshopMachine = true; SetMessage("传动台已启用，后续订单生产提速。"); } }
		}

		/// <summary>
		/// Two LiftedOre give 3 Parts and are used before a copper-plus-iron pair from the pack,
		/// which gives 2.
		/// </summary>
		private void WorkSmelter(int action) {
			if (action != 0) return;
			// Refusing above 995 keeps Parts at most 998, under the 999 limit ReadFrontier
			// enforces.
			if (Parts > 995) { SetMessage("零件仓满了。"); return; }
			if (LiftedOre >= 2) { LiftedOre -= 2; Parts += 3; SetMessage("已冶炼矿车运出的矿，得到 3 零件。"); }
			else if (Pack.TrySpendPair(Item.CopperOre, 1, Item.IronOre, 1)) { Parts += 2; SetMessage("已用背包矿石冶炼，得到 2 零件。"); }
			else SetMessage("需要 2 份已运出的矿，或 1 铜矿与 1 铁矿。");
		}

		/// <summary>
		/// MailRun bit 0 marks a run and bits 1–3 delivered letters; action 0 starts a run or pays
		/// 650 cents once MailRun equals 15, and actions 1–3 only set a route marker.
		/// </summary>
		private void WorkPost(int action) {
			if (action == 0 && MailRun == 0) { MailRun = 1; MailNotes = 0; StoryNote("领取三封待投递信件，可以自行决定投递顺序。"); }
			else if (action == 0 && MailRun == 15) { Credit(650); MailRun = MailNotes = 0; StoryNote("投递完成 · 领取 6.50 元。"); }
			else if (action >= 1 && action <= 3 && MailRun != 0) MarkManualRoute(FrontierLocations.Mail[action - 1]);
		}
		/// <summary>
		/// index selects the letter bit index + 1 and also friends[index], so that neighbour's
		/// friendship decides night deliveries.
		/// </summary>
		private void DeliverFrontierMail(int index) {
			int mail = 1 << (index + 1);
			// Between 19:00 and 07:00 the first visit only leaves a note; a second visit delivers
			// if friends[index] is at least 1.
			if (Hour < 7f || Hour >= 19f) {
				if ((MailNotes & mail) == 0) { MailNotes |= mail; SetMessage("收件人不在。已留条，白天再来，或再按一次 E 请邻居代收。"); return; }
				if (friends[index] < 1) { SetMessage("邻居还不认识你。等白天回来，或在红土村帮一次街坊。"); return; }
			}
			MailRun |= mail; StoryNote(FrontierLocations.MailNames[index] + "已经签收。");
			if (MailRun == 15) MarkManualRoute(FrontierLocations.Get(FrontierSite.Post).At);
		}

		/// <summary>
		/// Plans 1 and 2 finish when the walker is within 2.5 units (6.25 squared); plan 3 first
		/// dispatches a team due in 75 minutes and finishes after that minute, paying 890 cents at
		/// stage 5.
		/// </summary>
		private void WorkRescue() {
			if (RescueStage == 0) { RescueStage = 1; StoryNote("测量员没回哨，去河东小径找脚印。"); MarkManualRoute(FrontierLocations.Rescue[0]); return; }
			if (RescueStage == 4 && RescuePlan == 3 && rescueTeamReady == 0) { rescueTeamReady = FrontierMinutes + 75; SetMessage("已派人接测量员。75 游戏分钟后回来确认。"); return; }
			if (RescueStage == 4 && (((RescuePlan == 1 || RescuePlan == 2) && DistanceSquared(Player, RescueWalker) <= 6.25f) || (RescuePlan == 3 && FrontierMinutes >= rescueTeamReady))) { RescueStage = 5; Credit(890); StoryNote("已将测量员安全带回，领取 8.90 元。"); }
			else SetMessage(RescueStage >= 5 ? "救援已经完成。" : RescuePlan == 3 ? "救援队还在路上。" : "带上测量员本人回救援哨。");
		}
		/// <summary>
		/// Accepted only at stage 4 with no plan and within 1.35 units of the third rescue point;
		/// plan 2 costs a herb and makes the walker faster.
		/// </summary>
		internal void ChooseFrontierRescue(int plan) {
			if (RescueStage != 4 || RescuePlan != 0 || plan < 1 || plan > 3 || !Near(FrontierLocations.Rescue[2], 1.35f)) return;
			if (plan == 2 && !Pack.TrySpend(Item.Herb, 1)) { SetMessage("先找 1 份草药，或换一种救援方式。"); return; }
			RescuePlan = plan; MarkManualRoute(FrontierLocations.Get(FrontierSite.Rescue).At); SetMessage(plan == 3 ? "回救援哨叫人，他会留在这里。" : "让测量员跟上，步行返回河东救援哨。");
		}
		/// <summary>
		/// Actions 0–3 only route to a habitat; any other action pays 230 cents per logged but
		/// unclaimed habitat and marks it claimed, so each pays once.
		/// </summary>
		private void WorkNature(int action) {
			if (action >= 0 && action < 4) { MarkManualRoute(FrontierLocations.Habitats[action]); return; }
			int ready = NatureLog & ~NatureClaimed; if (ready == 0) { SetMessage("图鉴暂时没有新记录。"); return; }
			for (int i = 0; i < 4; i++) if ((ready & (1 << i)) != 0) Credit(230);
			NatureClaimed |= ready; StoryNote("自然观察记录已经审核，酬劳已入账。");
		}
		/// <summary>
		/// Logs every habitat within 3.3 units whose condition holds: 0 and 1 by day, 2 under clear
		/// sky at any hour, 3 at night.
		/// </summary>
		internal void ObserveFrontierPhoto() {
			if (!FrontierCanAct || Underground) return;
			for (int i = 0; i < 4; i++) { int bit = 1 << i;
				if ((NatureLog & bit) == 0 && Near(FrontierLocations.Habitats[i], 3.3f) && (i != 2 || Sky == Weather.Clear) && (i != 3 || IsNight) && (i > 1 || !IsNight)) { NatureLog |= bit; StoryNote("图鉴已记录 · " + FrontierLocations.HabitatNames[i] + "。"); } }
		}
		/// <summary>
		/// Actions 0–2 repair and 3–5 reinforce tool action % 3, which must be in the pack.
		/// </summary>
		private void WorkTools(int action) {
			if (action < 0 || action > 5) return; int tool = action % 3;
			Item item = new[] { Item.Axe, Item.Pick, Item.Lantern }[tool];
			if (Pack.Quantity(item) == 0) { SetMessage("先取得这件工具。"); return; }
			// Repair is free but only to 15 for a broken tool, otherwise 2 stone restores 100; at
			// full health the && stops before TrySpend, so no stone is taken.
			if (action >= 3) {
				if (Reinforced(tool)) { SetMessage("已经安装强化件。"); return; }
				if (Parts < 2) { SetMessage("改装需要 2 零件。"); return; }
				// Reinforcing also restores full health.
				Parts -= 2; reinforcedTools |= 1 << tool; toolHealth[tool] = 100; SetMessage("工具已强化，磨损速度下降。");
			} else if (toolHealth[tool] == 0) { toolHealth[tool] = 15; SetMessage("完成应急维修，恢复 15% 耐久。"); }
			else if (toolHealth[tool] < 100 && Pack.TrySpend(Item.Stone, 2)) { toolHealth[tool] = 100; SetMessage("工具已完全修复。"); }
			else SetMessage(toolHealth[tool] == 100 ? "工具耐久已满。" : "完整维修需要 2 石料。");
		}
		internal bool CheckTool(int i) { if (toolHealth[i] > 0) return true; SetMessage("工具已磨损。到锦河工具台维修。"); return false; }
		/// <summary>
		/// Reinforced tools lose half the cost, rounded down but at least 1: 5 becomes 2, 1 stays
		/// 1; health clamps at 0 before the byte cast.
		/// </summary>
		internal void WearTool(int i, int cost) { toolHealth[i] = (byte)Math.Max(0, toolHealth[i] - (Reinforced(i) ? Math.Max(1, cost / 2) : cost)); }
		/// <summary>
		/// Each neighbour takes 2 of its own item per level up to 3; level 3 pays 340 cents.
		/// </summary>
		private void WorkNeighbors(int index) {
			if (index < 0 || index > 2) return; if (friends[index] >= 3) { SetMessage("这位街坊已与你熟识。"); return; }
			if (!Pack.TrySpend(new[] { Item.Berry, Item.Ration, Item.Wood }[index], 2)) { SetMessage("需要 2 件约定物资。"); return; }
			friends[index]++; if (friends[index] == 3) { Credit(340); StoryNote("街坊送来答谢，并愿意帮忙代收邮件。"); } else SetMessage("关系提升 · " + friends[index] + "/3，愿意帮忙代收邮件。");
		}
		/// <summary>
		/// Renting costs 960 cents; afterwards action 0 shelves one unit (up to 18), 1 raises the
		/// price, 2 collects and 3 switches goods.
		/// </summary>
		private void WorkStore(int action) {
			if (!StoreRented) {
				if (action == 0) { if (!TryPay(960)) SetMessage("租店需要 9.60 元。"); else { StoreRented = true; StorePrice = 180; SetMessage("南坊店铺已开业。"); } }
				return;
			}
			// Price steps by 20 and returns to 120 at 260 or more. Collecting pays at most
			// WalletCap − Cents: with room for 100 and 300 owed, 200 stays in StorePayable.
			if (action == 0) {
				Item good = StoreGoods[StoreGoodIndex]; string name = GameWindow.ItemName(good);
				if (StoreStock >= 18 || !Pack.TrySpend(good, 1)) SetMessage("需要 1 " + name + "，且货架须有空位。"); else { StoreStock++; SetMessage("已上架" + name + "。"); }
			}
			else if (action == 1) { StorePrice = StorePrice >= 260 ? 120 : StorePrice + 20; SetMessage("新零售价 · " + MoneyText(StorePrice)); }
			else if (action == 2) { int paid = Math.Min(StorePayable, WalletCap - Cents); Credit(paid); StorePayable -= paid; SetMessage("已结算 " + MoneyText(paid) + "。"); }
			else if (action == 3) { if (StoreStock > 0) SetMessage("先卖完当前货品，再切换品类。"); else { StoreGoodIndex = (StoreGoodIndex + 1) % StoreGoods.Length; SetMessage("货架可上新 · " + GameWindow.ItemName(StoreGoods[StoreGoodIndex]) + "。"); } }
		}
		/// <summary>
		/// The first powered line is free; each further line costs 2 Parts.
		/// </summary>
		private void WorkPower(int action) {
			if (action == 0 && !PowerRepaired) { if (Parts < 3 || !Pack.TrySpend(Item.Wood, 3)) SetMessage("需要 3 零件和 3 木材。"); else { Parts -= 3; PowerRepaired = true; StoryNote("发电机已经转动。选择先给哪里通电。"); } }
			else if (PowerRepaired && action >= 1 && action <= 3) { int bit = 1 << (action - 1); if ((PowerGrid & bit) != 0) SetMessage("线路已通电。"); else if (PowerGrid != 0 && Parts < 2) SetMessage("新增支线需要 2 零件。"); else { if (PowerGrid != 0) Parts -= 2; PowerGrid |= bit; StoryNote(new[] { "诊所可治疗伤势。", "工坊订单生产提速。", "地铁末班车延长至午夜。" }[action - 1]); } }
		}
		private void WorkClinic() { if (!ElectricClinic) SetMessage("诊所仪器需要锦河电站供电。"); else if (Health >= 100) SetMessage("当前生命已满。"); else if (!TryPay(70)) SetMessage("治疗需要 0.70 元。"); else { Health = Math.Min(100, Health + 35); SetMessage("恢复最多 35 点生命。"); } }
		private void TickFrontierLife(float delta) {
			// storeSaleSlot updates even without a sale, so at most one unit sells per 30-minute
			// slot.
			int slot = FrontierMinutes / 30;
			// From 07:00 to 23:00 a unit sells if the price is at most 180, during the 17:00–22:00
			// rush, or every fourth slot; at 200 and 10:00 that is once per two hours.
			if (StoreRented && slot != storeSaleSlot) { storeSaleSlot = slot; bool rush = Hour >= 17f && Hour < 22f; if (StoreStock > 0 && Hour >= 7f && Hour < 23f && (StorePrice <= 180 || rush || slot % 4 == 0)) { StoreStock--; StorePayable = Math.Min(WalletCap, StorePayable + StorePrice); } }
			// The walker follows only between about 1.05 and 7.07 units away (squared 1.1 and 50);
			// farther off he stays put.
			if (RescueStage == 4 && RescuePlan is 1 or 2 && FrontierCanAct && !Underground && DistanceSquared(Player, RescueWalker) > 1.1f && DistanceSquared(Player, RescueWalker) < 50f) {
				PointF dir = Normalize(new PointF(Player.X - RescueWalker.X, Player.Y - RescueWalker.Y));
				RescueWalker = Move(RescueWalker, Scale(dir, delta * (RescuePlan == 2 ? 3.65f : 2.35f)), 0.2f, false, false);
			}
			// A lit lamp in darkness wears the lantern by 2 every 9 units of delta; the clock
			// keeps its value while not dark.
			if (IsNight || Underground || MetroVenueRoom == MetroVenue.OldLine) {
				if (LampLit) { lanternWearClock += delta; if (lanternWearClock >= 9f) { lanternWearClock = 0; WearTool(2, 2); } }
			}
		}
		/// <summary>
		/// Field order must match ReadFrontier; fields read only from version 27 or 28 are still
		/// always written, and CampPlot + 1 lets −1 fit a byte.
		/// </summary>
		private void WriteFrontier(BinaryWriter w) {
			Map.WriteEarth(w); w.Write((ushort)LooseSoil); w.Write((byte)(CampPlot + 1)); w.Write((byte)CampWorks); w.Write((byte)CampResidents); w.Write((ushort)Parts); w.Write((ushort)LiftedOre);
			w.Write((byte)WorkshopState); w.Write(WorkshopReadyAt); w.Write((byte)WorkshopRecipe); w.Write(WorkshopMachine); w.Write((byte)DockWorks); w.Write(FerryTrips); w.Write(FreightRuns);
			w.Write((byte)PowerGrid); w.Write(PowerRepaired); w.Write(StorePayable); w.Write((byte)StoreStock); w.Write((ushort)StorePrice); w.Write(StoreRented); w.Write((byte)StoreGoodIndex); w.Write(storeSaleSlot); w.Write(campMealDay);
			w.Write((byte)MailRun); w.Write((byte)MailNotes); w.Write((byte)RescueStage); w.Write((byte)RescuePlan); w.Write(rescueTeamReady);
			if (RescueStage == 4) { w.Write(RescueWalker.X); w.Write(RescueWalker.Y); }
			// friends and toolHealth are written as raw bytes, so reading relies on equal array
			// lengths.
			w.Write((byte)NatureLog); w.Write((byte)NatureClaimed); w.Write(friends); w.Write(toolHealth); w.Write((byte)reinforcedTools);
			for (int i = 0; i < crops.Length; i++) { w.Write(crops[i]); w.Write(watered[i]); }
			WriteDrivenVehicle(w); w.Write(WorkshopWorker); w.Write(MineRailBuilt);
		}
		/// <summary>
		/// Saves before 27 keep defaults for recipe, machine, store good and meal day; at rescue
		/// stage 4 or later they get plan 1.
		/// </summary>
		private void ReadFrontier(BinaryReader r, int version) {
			Map.ReadEarth(r);
			LooseSoil = r.ReadUInt16(); CampPlot = SaveStore.ReadIntByte(r, 2) - 1; CampWorks = SaveStore.ReadIntByte(r, 7); CampResidents = SaveStore.ReadIntByte(r, 7); Parts = r.ReadUInt16(); LiftedOre = r.ReadUInt16();
			WorkshopState = SaveStore.ReadIntByte(r, 2); WorkshopReadyAt = SaveStore.ReadInt(r, 0, int.MaxValue); if (version >= 27) { WorkshopRecipe = SaveStore.ReadIntByte(r, 1); WorkshopMachine = r.ReadBoolean(); } DockWorks = SaveStore.ReadIntByte(r, 3); FerryTrips = SaveStore.ReadInt(r, 0, int.MaxValue); FreightRuns = SaveStore.ReadInt(r, 0, int.MaxValue); PowerGrid = SaveStore.ReadIntByte(r, 7); PowerRepaired = r.ReadBoolean();
			StorePayable = SaveStore.ReadInt(r, 0, WalletCap); StoreStock = SaveStore.ReadIntByte(r, 18); StorePrice = r.ReadUInt16(); StoreRented = r.ReadBoolean(); if (version >= 27) StoreGoodIndex = SaveStore.ReadIntByte(r, StoreGoods.Length - 1); storeSaleSlot = SaveStore.ReadInt(r, -1, int.MaxValue); if (version >= 27) campMealDay = SaveStore.ReadInt(r, -1, Day);
			MailRun = SaveStore.ReadIntByte(r, 15); MailNotes = SaveStore.ReadIntByte(r, 14); RescueStage = SaveStore.ReadIntByte(r, 5); if (version >= 27) { RescuePlan = SaveStore.ReadIntByte(r, 3); rescueTeamReady = SaveStore.ReadInt(r, 0, int.MaxValue); } else if (RescueStage >= 4) RescuePlan = 1; if (RescueStage == 4) RescueWalker = new PointF(SaveStore.ReadReal(r, -1600, 1599.999f), SaveStore.ReadReal(r, -1600, 1599.999f));
			NatureLog = SaveStore.ReadIntByte(r, 15); NatureClaimed = SaveStore.ReadIntByte(r, 15); for (int i = 0; i < friends.Length; i++) friends[i] = (byte)SaveStore.ReadIntByte(r, 3); for (int i = 0; i < toolHealth.Length; i++) toolHealth[i] = (byte)SaveStore.ReadIntByte(r, 100); reinforcedTools = SaveStore.ReadIntByte(r, 7);
			for (int i = 0; i < crops.Length; i++) { crops[i] = SaveStore.ReadInt(r, 0, int.MaxValue); watered[i] = r.ReadBoolean(); }
			// Rejects combinations the handlers never produce: counters over 999, a rented price
			// outside 120–260, powered lines before repair, claimed but unlogged habitats.
			// Before 28, a mine-cart ride or lifted ore implies the rail exists.
			if (LooseSoil > 999 || Parts > 999 || LiftedOre > 999 || StorePrice > 260 || (StoreRented && StorePrice < 120) || (!PowerRepaired && PowerGrid != 0) || (NatureClaimed & ~NatureLog) != 0) throw new InvalidDataException(); ReadDrivenVehicle(r); if (version >= 28) { WorkshopWorker = r.ReadBoolean(); MineRailBuilt = r.ReadBoolean(); } else if (DrivenVehicle == FrontierVehicle.MineCart || LiftedOre > 0) MineRailBuilt = true;
		}
		internal FrontierVehicle DrivenVehicle { get; private set; }
		internal bool OnFrontierVehicle => DrivenVehicle != FrontierVehicle.None;
		internal int FreightRuns { get; private set; }
		/// <summary>
		/// Even FreightRuns aim at station 0, odd ones at station 5; FreightActual maps
		/// vehicleDirection to the same two.
		/// </summary>
		private int FreightGoal => FreightRuns % 2 != 0 ? 5 : 0;
		internal string FreightTarget => RailDistrict.StationNames[FreightGoal];
		internal bool FreightWrongWay { get; private set; }
		internal bool FreightHardStop { get; private set; }
		private int FreightActual => vehicleDirection != 0 ? 5 : 0;
		internal float VehicleSpeed { get; private set; }
		internal float VehicleDistance { get; private set; }
		internal PointF VehicleHeading { get; private set; }
		internal string FrontierVehicleStatus {
			get {
				if (DrivenVehicle == FrontierVehicle.Ferry) return "渡船 · W 前划，S 减速，A/D 修正漂移 · 靠岸按 E";
				// Arrival shows within 0.04 of VehicleLength; the switch hint only below 0.05, at
				// the start.
				if (VehicleDistance > VehicleLength - .04f) return DrivenVehicle != FrontierVehicle.MineCart ? "货运到站 · E 卸货" : "矿车到站 · E 卸矿并出井";
				return (DrivenVehicle == FrontierVehicle.Freight ? "货车目标 " + FreightTarget + " · 道岔指向 " + RailDistrict.StationNames[FreightActual] : "矿车运矿") + " · 速度 " + VehicleSpeed.ToString("0.0") + " · W 加速 / S 制动" + (DrivenVehicle == FrontierVehicle.Freight && VehicleDistance < .05f ? " · E 扳道岔" : "");
			}
		}
		/// <summary>
		/// Freight length is the path from station 4 to the switched station; cart and ferry use
		/// horizontal distances between their ends.
		/// </summary>
		private float VehicleLength => DrivenVehicle == FrontierVehicle.Freight ? RailNetwork.Path(4, FreightActual, out _).Length : DrivenVehicle == FrontierVehicle.MineCart ? MineCartEnd.X - FrontierLocations.Get(FrontierSite.MineCart).At.X : DrivenVehicle == FrontierVehicle.Ferry ? FrontierLocations.Get(FrontierSite.FerryEast).At.X - FrontierLocations.Get(FrontierSite.FerryWest).At.X : 0f;
		/// <summary>
		/// Resets ride state, then loads every pending map area at once so the route exists before
		/// moving.
		/// </summary>
		private void StartVehicle(FrontierVehicle kind, int direction = 0) {
			DrivenVehicle = kind; vehicleDirection = direction; VehicleSpeed = VehicleDistance = ferryDrift = 0; CancelPlacement(); EarthTool = EarthMode.Off; FishingSpot = null; FreightHardStop = FreightWrongWay = false;
			UpdateDrivenPosition(); while (Map.LoadPending) Map.LoadNextArea();
		}
		private void WorkFreight(int action) {
			if (action != 0) return; if (!Pack.TrySpend(Item.Wood, 2)) { SetMessage("先带 2 木材装车。"); return; }
			StartVehicle(FrontierVehicle.Freight); SetMessage("已装货 · 目标 " + FreightTarget + "。停车时 E 扳道岔。");
		}
		/// <summary>
		/// The first use only lays rail; later, 2 copper are loaded if held, else 2 iron, so one of
		/// each is refused.
		/// </summary>
		private void WorkMineCart(int action) {
			if (action != 0) return;
			if (!MineRailBuilt) { if (!Pack.TrySpendPair(Item.Wood, 2, Item.Rope, 1)) SetMessage("铺矿车轨需要 2 木材、1 绳索。"); else { MineRailBuilt = true; StoryNote("已铺好从装卸台到出井升降台的短轨。"); } return; }
			// Leaves room for the cart's 2 ore under the 999 load limit.
			if (LiftedOre > 995) { SetMessage("地面矿石仓已经满了。"); return; }
			Item ore = Pack.Quantity(Item.CopperOre) >= 2 ? Item.CopperOre : Item.IronOre; if (!Pack.TrySpend(ore, 2)) { SetMessage("装车需要 2 份同类矿石。"); return; }
			vehicleOre = 2; StartVehicle(FrontierVehicle.MineCart); SetMessage("矿石已装进矿车。");
		}
    }
}
