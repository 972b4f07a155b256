/*
 * Runs coach trips, story side-job steps, freight hauling, shop trades, the supply post, weather,
 * the journal and the photo album, all as state kept in fields of the shared partial class. A trip
 * starts in BoardCoach, which checks the stop, prepares the route through the map and takes any
 * fare. AdvanceCoach then moves the rider each frame, halts at inspection points, and on arrival
 * moves forward whichever job counter belongs to the journey kind. The job handlers wait for those
 * counters, and each milestone goes through StoryNote and then the dawn checkpoint.
 * WriteCoachJourney and ReadCoachJourney save and restore the counters and any trip in progress,
 * rebuilding the route from its stops and rejecting any out-of-range field. Weather comes from day
 * and hour alone and controls fords and fire fuel use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Windows.Forms;
namespace SelreVio.Standalone {
	internal sealed partial class SurvivalGame {
		/// <summary>
		/// Returns true when a story step handled the visit. Only the archive room at FieldStep 13
		/// before the chapter ends, and the canteen before DinnerFinished, are claimed; every other
		/// visit returns false.
		/// </summary>
		private bool StoryAtHouse(HouseSite house) {
			if (house.Id == ArchiveRoom && FieldStep == 13 && !ChapterFinished) {
				Emit(GameEventType.FieldDecision, Player);
				return true;
			}
			if (house.Id != CanteenRoom || DinnerFinished) return false;
			// Dinner steps run in order. Step 0 offers the job, and FinishStoryConversation
			// completes the acceptance. Step 1 only gives a hint. Step 2 is set by AdvanceCoach
			// when the Dinner journey arrives.
			if (DinnerStep == 0) OpenDialogue("工人街食堂师傅", new[] { "汽笛要响了，两位装罐工还没吃饭。河东的渔户留了鲜鱼，缺人随车去取。", "从锦河站搭鲜货车，沿途领盐、取冰、验鱼篓。拿鱼回来，我把灶借给你。" }, Conversation.DinnerAccept, Player);
			else if (DinnerStep == 1) SetMessage("车夫阿洛在锦河车站等你，随鲜货车去河东取鱼。");
			else if (DinnerStep == 2) {
				// Cooking moves step 2 to 3. The hand-over at step 3 needs room for 2 canvas; with
				// a full pack the step stays at 3, so the player can come back and retry.
				DinnerStep = 3;
				StoryNote("打开随车带回的保温鱼篓，在食堂炭灶上烤好了两份河鱼。去柜台交餐。");
				Emit(GameEventType.MealCooked, Player);
			} else if (!Pack.TryAdd(Item.Canvas, 2)) BackpackFull();
			else { DinnerStep = 4; StoryNote("夜班工人收到了热鱼。食堂送你 2 卷工坊帆布。"); DawnCheckpoint?.Invoke(); }
			return true;
		}
		/// <summary>
		/// Only the dinner acceptance is handled; other conversations pass through unchanged.
		/// </summary>
		private void FinishStoryConversation(Conversation conversation) {
			if (conversation == Conversation.DinnerAccept) {
				DinnerStep = 1; FollowJob(TrackedJob.Dinner); StoryNote("接下支线 · 去锦河站找阿洛，随鲜货车收鱼。");
			}
		}
		/// <summary>
		/// Works only at the East Bank stop while its station is near. Step 0 accepts the job, step
		/// 1 boards the survey coach, and step 2 (set on arrival) pays 3 ropes and moves to 3. A
		/// full pack leaves the step at 2.
		/// </summary>
		internal void HandleSurvey() {
			if (CoachMenuStop != CoachStop.EastBank || !IsStationNearby(CoachMenuStop)) return;
			if (SurveyStep == 0) { SurveyStep = 1; FollowJob(TrackedJob.Survey); StoryNote("接下支线 · 沿河东长线巡查六处桥段。向阿洛确认出发。"); return; }
			if (SurveyStep == 1) { BoardCoach(JourneyKind.Survey, CoachRoutes.Survey); return; }
			if (SurveyStep == 2) { if (!Pack.TryAdd(Item.Rope, 3)) BackpackFull(); else { SurveyStep = 3; StoryNote("老桥守望完成 · 六处巡检已交档。收到 3 捆绳索。"); DawnCheckpoint?.Invoke(); } }
		}
		/// <summary>
		/// The &amp;&amp; short-circuits, so BoardCoach is never tried until VillageBridge is 2.
		/// </summary>
		internal bool BoardVillageCrossing() { return VillageBridge == 2 && BoardCoach(JourneyKind.Crossing, CoachRoutes.VillageCrossing); }
		/// <summary>
		/// Exactly one ride is free: East Bank to Jinhe during dinner step 2, until BoardCoach sets
		/// dinnerReturnTaken for a passenger ride charged zero. Every other ride costs
		/// PassengerFare.
		/// </summary>
		internal int CoachFare(CoachRoute route) { return DinnerStep == 2 && !dinnerReturnTaken && route.From == CoachStop.EastBank && route.To == CoachStop.Jinhe ? 0 : PassengerFare; }
		internal bool BoardPassenger(CoachRoute route) { return BoardCoach(JourneyKind.Passenger, route); }
		internal bool BoardDinner() { return DinnerStep == 1 && BoardCoach(JourneyKind.Dinner, CoachRoutes.Dinner); }
		/// <summary>
		/// Refuses when a trip is already running, the route does not start at the menu stop, the
		/// station is far, or the player is dead, indoors or in a dialogue.
		/// </summary>
		private bool BoardCoach(JourneyKind kind, CoachRoute route){
			if(Journey!=JourneyKind.None||route==null||route.From!=CoachMenuStop||!IsStationNearby(route.From)||Health<=0||Indoors||IsDialogueOpen)return false;
			// The map may swap in a detour around blocked ground, or return null when no passable
			// path exists.
			route=Map.PrepareCoachRoute(route);
			if(route==null){SetMessage("阿洛查过封路的营地，暂时找不到容马车通过的绕道。");return false;}
			// Only passenger and crossing rides pay; job rides are free.
			int fare=kind==JourneyKind.Passenger||kind==JourneyKind.Crossing?CoachFare(route):0;
			if(!TryPay(fare)){SetMessage("余额不足，马车票需要 "+MoneyText(fare)+"。");return false;}
			// Each trip starts from distance 0 and inspection 0, clears the fishing spot and puts
			// the player at the coach.
			if(kind==JourneyKind.Passenger&&fare==0)dinnerReturnTaken=true;Journey=kind;CoachRoute=route;CoachPhase=CoachPhase.Moving;CoachDistance=0;InspectionIndex=0;FishingSpot=null;Player=CoachPosition;
			SetMessage("阿洛扬鞭出发 · "+route.Name+(fare>0?" · 已付 "+MoneyText(fare):""));Emit(GameEventType.CoachAction,Player);return true;
		}
		/// <summary>
		/// Returns false when not seated, so the caller can handle the player normally. Passenger
		/// and crossing coaches move 5 units per unit of delta; other kinds move 3.5 per
		/// unit.
		/// </summary>
		private bool AdvanceCoach(float delta){
			if(!CoachSeated)return false;if(!CoachMoving)return true;
			float speed=Journey==JourneyKind.Passenger||Journey==JourneyKind.Crossing?CoachRoutes.PassengerSpeed:CoachRoutes.FreightSpeed;
			float destination=CoachRoute.Length;
			// The coach aims at the next inspection while any remain, otherwise at the route end,
			// and Math.Min stops it exactly there. Example: at 38 with an inspection at 40, delta
			// 0.5 and speed 5 give 40.5, clamped to 40, so the waiting phase starts.
			if(InspectionIndex<CoachRoute.Inspections.Length)destination=CoachRoute.InspectionDistance(InspectionIndex);
			CoachDistance=Math.Min(destination,CoachDistance+delta*speed);
			PointF heading;
			Player=CoachRoute.Sample(CoachDistance,out heading);
			// AreaEntered fires only when the refresh moves the map centre. LoadNextArea then
			// loads one pending area per frame.
			Point oldAnchor=Map.Center;Map.Refresh(Player,heading);
			if(Map.Center!=oldAnchor)Emit(GameEventType.AreaEntered,Player);
			Map.LoadNextArea();
			if(CoachDistance<destination)return true;
			// At an inspection point the phase becomes Waiting and InspectionIndex is left
			// unchanged here.
			if(InspectionIndex<CoachRoute.Inspections.Length){
				CoachPhase=CoachPhase.Waiting;SetMessage("到达查验点 · 下车查看："+InspectionName);Emit(GameEventType.CoachAction,Player);return true;
			}
			// The route is kept in a local because CoachRoute is cleared before its destination
			// name is shown.
			CoachRoute route=CoachRoute;
			// These are the arrival states the job handlers wait for: the chapter advances one
			// step, and cargo, survey and dinner each move to 2.
			if(Journey==JourneyKind.Chapter)ChapterStep++;
			if(Journey==JourneyKind.Cargo)CargoStage=2;
			if(Journey==JourneyKind.Survey)SurveyStep=2;
			if(Journey==JourneyKind.Dinner)DinnerStep=2;
			Journey=JourneyKind.None;CoachRoute=null;CoachPhase=CoachPhase.Moving;SetMessage("已抵达"+CoachRoutes.Name(route.To));
			if(!CanStand(Player,0.22f)){
				// Maps may change outside explorer control.  A trip must never be
				// reported as successful while leaving its rider inside a station wall.
				MoveOffNewObstacle();
			}
			StoryNote("马车到站 · "+CoachRoutes.Name(route.To));DawnCheckpoint?.Invoke();return true;
		}
		/// <summary>
		/// The point defaults to the player, and both events share it.
		/// </summary>
		private void StoryNote(string text, PointF? point = null) { SetMessage(text); Emit(GameEventType.RoadJournal, point ?? Player, PointF.Empty, text); Emit(GameEventType.RoadAction, point ?? Player); }
		/// <summary>
		/// Layout: four bytes for the step counters and journey kind, then, only during a trip,
		/// from, to, phase, distance, inspection byte, a turn count (0 unless the route is a
		/// detour) and X/Y int pairs. ReadCoachJourney must read in the same order.
		/// </summary>
		internal void WriteCoachJourney(BinaryWriter writer){
			writer.Write((byte)ChapterStep);writer.Write((byte)SurveyStep);writer.Write((byte)DinnerStep);writer.Write((byte)Journey);
			if(Journey==JourneyKind.None)return;
			writer.Write((byte)CoachRoute.From);writer.Write((byte)CoachRoute.To);writer.Write((byte)CoachPhase);
			writer.Write(CoachDistance);writer.Write((byte)InspectionIndex);
			writer.Write(CoachRoute.IsDetour?CoachRoute.Turns.Length:0);
			if(CoachRoute.IsDetour)foreach(Point turn in CoachRoute.Turns){writer.Write(turn.X);writer.Write(turn.Y);}
		}
		internal void ReadCoachJourney(BinaryReader reader,int version){
			ChapterStep=reader.ReadByte();SurveyStep=reader.ReadByte();DinnerStep=reader.ReadByte();Journey=(JourneyKind)reader.ReadByte();
			// Counters and kind are range-checked before anything else uses them.
			if(ChapterStep>ChapterComplete||SurveyStep>3||DinnerStep>4||(int)Journey>6)throw new InvalidDataException();
			if(Journey==JourneyKind.None)return;
			CoachStop from=(CoachStop)reader.ReadByte(),to=(CoachStop)reader.ReadByte();
			CoachPhase=(CoachPhase)reader.ReadByte();if((int)from>=CoachRoutes.MaxStops||(int)to>=CoachRoutes.MaxStops||(int)CoachPhase>3)throw new InvalidDataException();
			// The route is rebuilt from the kind and stops, not stored. Crossing and cargo
			// rebuilds need version 11 or later. A chapter leg uses Chapter[ChapterStep/2], so
			// step 5 gives Chapter[2]. Survey and dinner rebuild only at step 1, the only step at
			// which they board.
			CoachRoute=Journey==JourneyKind.Crossing&&version>=11&&from==CoachStop.NorthFork?CoachRoutes.VillageCrossing:Journey==JourneyKind.Cargo&&version>=11?CoachRoutes.Connection(from,to):Journey==JourneyKind.Passenger?CoachRoutes.Connection(from,to):Journey==JourneyKind.Chapter&&IsChapterLeg(from)?CoachRoutes.Chapter[ChapterStep/2]:Journey==JourneyKind.Survey&&SurveyStep==1?CoachRoutes.Survey:Journey==JourneyKind.Dinner&&DinnerStep==1?CoachRoutes.Dinner:null;
			// Version 7 saves re-run route preparation. The stop check that follows rejects any
			// route whose ends differ from those saved.
			if(version==7)CoachRoute=Map.PrepareCoachRoute(CoachRoute);
			if(CoachRoute==null||CoachRoute.From!=from||CoachRoute.To!=to)throw new InvalidDataException();
			CoachDistance=SaveStore.ReadReal(reader,0,1000000);InspectionIndex=reader.ReadByte();
			if(version>=8){
				// Turn lists exist only in version 8 or later.
				int turns=SaveStore.ReadInt(reader,0,32768);
				// A one-point “detour” would be indistinguishable from its
				// original line while occupying save data; never allocate it.
				if(turns==1)throw new InvalidDataException();
				if(turns>0){
					System.Collections.Generic.List<Point> detourTurns=new System.Collections.Generic.List<Point>(turns);
					for(int i=0;i<turns;i++){
						Point turn=new Point(SaveStore.ReadInt(reader,-1600,1599),SaveStore.ReadInt(reader,-1600,1599));
						// Consecutive turns must differ on exactly one axis. (3,4)→(3,9) passes;
						// (3,4)→(5,9) and a repeated (3,4) both throw.
						if(i>0&&(turn.X==detourTurns[i-1].X)==(turn.Y==detourTurns[i-1].Y))throw new InvalidDataException();
						detourTurns.Add(turn);
					}
					// The detour replaces the rebuilt base route, so the length checks below use
					// the detour length.
					CoachRoute=new CoachRoute(CoachRoute,detourTurns);
				}
			}
			if(CoachDistance>CoachRoute.Length)throw new InvalidDataException();
			// The index may equal the inspection count only while Moving, on the last leg to the
			// end. A Waiting phase needs a real inspection.
			if(InspectionIndex>CoachRoute.Inspections.Length||(CoachPhase!=CoachPhase.Moving&&InspectionIndex>=CoachRoute.Inspections.Length))throw new InvalidDataException();
			// A seated rider is placed on the coach, and every pending area loads at once, so the
			// world is ready before play resumes.
			if(CoachSeated){
				if(Indoors)throw new InvalidDataException();
				Player=CoachPosition;Map.Refresh(Player,PointF.Empty);
				while(Map.LoadPending)Map.LoadNextArea();
			}
		}
		/// <summary>
		/// A float belt needs 2 wood and 2 rope; any other item needs 2 canvas and 1 rope.
		/// </summary>
		internal bool CanCraftCrossing(Item item) { return item == Item.FloatBelt ? Wood >= 2 && Pack.Quantity(Item.Rope) >= 2 : Pack.Quantity(Item.Canvas) >= 2 && Pack.Quantity(Item.Rope) >= 1; }
		internal void CraftCrossing(Item item) {
			if (!CanCraftCrossing(item)) { SetMessage("过河装备的材料不足。"); return; }
			// A false Exchange result is reported as a full pack.
			bool added = item == Item.FloatBelt ? Pack.Exchange(Item.Wood, 2, item, 1, Item.Rope, 2) : Pack.Exchange(Item.Canvas, 2, item, 1, Item.Rope, 1);
			if (!added) { BackpackFull(); return; }
			SetMessage(item == Item.FloatBelt ? "浮带已放入背包，下水时自动使用。" : "防水袋已放入背包，可保护提灯。");
			Emit(GameEventType.WorkbenchCrafted, Player);
		}
		/// <summary>
		/// City markers always show. Underground, only the mine sites show. Above ground the gate
		/// and bridge board show, the grate once the mine is open, the den at progress 3, and while
		/// the den job is tracked, only the next track, Tracks[DenProgress].
		/// </summary>
		internal bool MarkerAt(Point cell) { return IsCityMarker(cell)||(Underground?cell==ExpansionSites.Gallery||cell==ExpansionSites.Valve||cell==ExpansionSites.Winch||cell==ExpansionSites.TunnelExit:cell==ExpansionSites.MineGate||(MineOpen&&cell==ExpansionSites.CityGrate)||cell==ExpansionSites.Sighting||(DenProgress==3&&cell==ExpansionSites.Den)||(Tracked==TrackedJob.Den&&DenProgress<3&&cell==ExpansionSites.Tracks[DenProgress])||cell==ExpansionSites.BridgeBoard); }
		/// <summary>
		/// The first match wins, so field sites and the city target outrank the mine and village
		/// prompts. The result is null while swimming, indoors, seated or away from every site.
		/// </summary>
		internal string SitePrompt() {
			if (Swimming || Indoors || CoachSeated) return null;
			Point? fieldCell = NearbyFieldSite();
			if (fieldCell.HasValue) return FieldSiteLabel(fieldCell.Value);
			if (CityStep>0 && CityStep<8 && Near(CityTarget,1.65f)) return "锦河停工 · 调查现场";
			if (Underground) {
				var mineAccessPrompt=MinePassPrompt;if(mineAccessPrompt!=null)return mineAccessPrompt;
				if (Near(ExpansionSites.Gallery,1.25f)) return "矿口 · 返回剑麻坡";
				if (Near(ExpansionSites.Valve,1.45f)) return MineWork==1?"旧阀门 · 恢复供水":"旧阀门 · 已恢复供水";
				if (Near(ExpansionSites.Winch,1.5f)) return MineWork==2?"绞盘 · 需要两捆绳索":"出井绞盘";
				if (Near(ExpansionSites.TunnelExit,1.4f)) return "升降台 · 出井";
			}
			// Underground positions that match nothing above fall through to these checks.
			if (Near(ExpansionSites.MineGate,1.25f)||(MineOpen&&Near(ExpansionSites.CityGrate,1.2f))) return "废弃矿区入口";
			if (Near(ExpansionSites.BridgeBoard,1.2f)) return VillageBridge==2 ? "北岔旧渡桥 · 已通车" : "北岔旧渡桥 · 交互检查";
			if (Near(ExpansionSites.Sighting,1.1f)) return "北岔巡林人 · 野兽巢穴";
			if (DenProgress==3 && Near(ExpansionSites.Den,1.5f)) return "变异野兽巢穴 · 观察";
			return null;
		}
		internal Weather Sky { get; private set; }
		internal static string WeatherLabel(Weather weather) { return weather == Weather.Downpour ? "大雨 · 浅滩涨水" : weather == Weather.Rain ? "小雨" : "晴"; }
		/// <summary>
		/// Within 2.5 units of the tower centre, compared squared against 6.25.
		/// </summary>
		internal bool AtTower { get { return DistanceSquared(Player, World.Middle(VillageMap.Tower)) < 6.25f; } }
		/// <summary>
		/// Weather follows a three-day cycle. Phase 0 has rain from 11 to 13.6 and downpour until
		/// 15.4; phase 1 has downpour from 15 to 21; phase 2 has rain from 7 to 11. Example: day 4
		/// at hour 16 is phase 1, so downpour and closed fords. FordsClosed is set on every call,
		/// and announce false changes the sky silently.
		/// </summary>
		internal void RefreshWeather(bool announce) {
			int phase = Day % 3;
			Weather next = phase == 0 ? Hour >= 11 && Hour < 13.6f ? Weather.Rain : Hour >= 13.6f && Hour < 15.4f ? Weather.Downpour : Weather.Clear : phase == 1 ? Hour >= 15 && Hour < 21 ? Weather.Downpour : Weather.Clear : Hour >= 7 && Hour < 11 ? Weather.Rain : Weather.Clear;
			Map.FordsClosed = next==Weather.Downpour;
			if (next == Sky) return;
			Sky = next;
			if (!announce) return;
			string text = next == Weather.Downpour ? "大雨涨水 · 浅滩需游过，也可从木桥过河。" : next == Weather.Rain ? "开始下雨 · 露天篝火消耗更快。" : "雨停了 · 浅滩可以通过。";
			SetMessage(text); Emit(GameEventType.WeatherChanged, Player, PointF.Empty, text);
		}
		internal float FuelWeatherFactor(Campfire fire) {
			// A fire burns at normal speed in clear weather, under shelter, or within about 1.84
			// units of a house centre (squared 3.4). Otherwise rain speeds it by 1.3 and downpour
			// by 1.65.
			if (Sky == Weather.Clear || Map.UnderCampShelter(fire.Cell)) return 1.0f;
			foreach (HouseSite house in VillageMap.Houses) if (DistanceSquared(fire.Center, World.Middle(house.Cell)) <= 3.4f) return 1.0f;
			return Sky == Weather.Downpour ? 1.65f : 1.3f;
		}
		/// <summary>
		/// The quest only moves forward: Unknown, then Collecting, then Restored. The spends go
		/// unchecked because the quantities were verified just above.
		/// </summary>
		private bool TowerInteraction() {
			if (!AtTower) return false;
			PointF center = World.Middle(VillageMap.Tower);
			if (Lookout == TowerTask.Unknown) {
				Lookout = TowerTask.Collecting; FollowJob(TrackedJob.Tower);
				OpenDialogue("北岔向导", new[] { "风暴吹垮了旧瞭望台。沿附近小路采 6 份石料和 8 份藤蔓。", "打开背包工作台结绳，每 4 份藤蔓做 1 捆。带回 6 份石料和 2 捆绳索，再到瞭望台交互。" }, Conversation.Tower, center);
				Emit(GameEventType.TowerDiscovered, center);
			} else if (Lookout == TowerTask.Restored) SetMessage("瞭望台已点亮 · M 查看资源点和林间捷径。");
			else if (Pack.Quantity(Item.Stone) < TowerStone || Pack.Quantity(Item.Rope) < TowerRope) SetMessage("修复需要 6 石料和 2 绳索。背包工作台可以结绳。");
			else {
				Pack.TrySpend(Item.Stone, TowerStone); Pack.TrySpend(Item.Rope, TowerRope); Lookout = TowerTask.Restored;
				SetMessage("瞭望台已修复 · 地图已标出资源点和林间捷径。"); Emit(GameEventType.TowerRepaired, center);
			}
			return true;
		}
		internal void CraftRope() { if(!IsDialogueOpen&&Health>0){ if(Pack.MakeRope()){SetMessage("制作完成 · +1 捆绳索");Emit(GameEventType.RopeCrafted,Player);return;} SetMessage("制作需要 4 份藤蔓及背包空间。"); Emit(GameEventType.InventoryRejected,Player); } }
		/// <summary>
		/// Pins need a surveyable cell. An existing pin is removed whatever its kind, and new pins
		/// stop at MaxPins.
		/// </summary>
		internal void TogglePin(Point cell, PinKind kind) { Terrain terrain; if(!World.TrySurveyTerrain(cell,out terrain))return; if(Pins.Remove(cell))SetMessage("地图标注已移除。"); else if(Pins.Count<MaxPins){Pins.Add(cell,kind);SetMessage("已标记地图。");} else SetMessage("地图最多保留 128 处标注。"); }
		/// <summary>
		/// Turns events into journal text. The beast alert is written at most once per day, found
		/// by matching its text and day.
		/// </summary>
		private void Record(GameEvent cue) {
			string text=null;
			if(cue.Type==GameEventType.VillageDiscovered)text="到达"+cue.Text+"。";
			else if(cue.Type==GameEventType.QuestAccepted)text="村长请我收集 10 个木材，在天黑前点燃篝火。";
			else if(cue.Type==GameEventType.DawnReached)text="守住了第一夜。天亮后可以返回红土村找村长。";
			else if(cue.Type==GameEventType.RewardReceived)text="领到了村长的谢礼。沿东边小路过桥，寻找河东营地。";
			else if(cue.Type==GameEventType.QuestCompleted)text="抵达河东营地，沿途有路牌可以辨认归途。";
			else if(cue.Type==GameEventType.TowerDiscovered)text="北岔瞭望台需要 6 石料和 2 绳索。打开背包工作台结绳。";
			else if(cue.Type==GameEventType.TowerRepaired)text="修好了北岔瞭望台。地图上已有资源点和林间捷径。";
			else if(cue.Type==GameEventType.DeliveryAccepted)text="红土村草药师托我把药包送到河东旅店。涨水时走木桥，瞭望台也标出了捷径。"; else if(cue.Type==GameEventType.DeliveryFinished)text="已将药交给河东旅店，得到储物箱图纸。";
			else if(cue.Type==GameEventType.RelicClue)text=cue.Text; else if(cue.Type==GameEventType.TrackRead)text=cue.Text; else if(cue.Type==GameEventType.RoadJournal)text=cue.Text; else if(cue.Type==GameEventType.WeatherChanged)text=cue.Text;
			else if(cue.Type==GameEventType.BeastAlerted&&Journal.FindLastIndex(older=>older.Day==Day&&older.Text=="遇到巡林的野兽。潜行可以缩短野兽发现我的距离。")<0)text="遇到巡林的野兽。潜行可以缩短野兽发现我的距离。";
			if(string.IsNullOrEmpty(text))return;
			// The journal is capped at MaxJournal, and the oldest entry is dropped first. Minutes
			// come from truncating Hour×60, so 13.75 gives 825.
			if(Journal.Count==MaxJournal)Journal.RemoveAt(0);Journal.Add(new JournalEntry(Day,(int)(Hour*60),text));
		}
		/// <summary>
		/// A full album ignores the photo without a message.
		/// </summary>
		internal void AddPhoto(Guid id) { if(Photos.Count<AlbumLimit){Photos.Add(new AlbumPhoto(id,Day,(int)(Hour*60),Sky,World.Cell(Player)));StoryNote("已把照片收入远征相册。");}}
		/// <summary>
		/// The count is stored as a byte, and each photo is written as a 16-byte Guid, day, minute,
		/// sky byte and cell.
		/// </summary>
		private void WritePhotos(BinaryWriter w) { w.Write((byte)Photos.Count); foreach(AlbumPhoto photo in Photos){w.Write(photo.Id.ToByteArray());w.Write(photo.Day);w.Write(photo.Minute);w.Write((byte)photo.Sky);w.Write(photo.Cell.X);w.Write(photo.Cell.Y);} }
		private void ReadPhotos(BinaryReader r) {
			// Each field is range-checked on read: the count up to AlbumLimit, minute 0–1439, sky
			// 0–2, cells −1600 to 1599. A short Guid read throws.
			int count=SaveStore.ReadIntByte(r,AlbumLimit);
			for(int i=0;i<count;i++){byte[] raw=r.ReadBytes(16);if(raw.Length!=16)throw new InvalidDataException();int day=SaveStore.ReadInt(r,0,1000000),minute=SaveStore.ReadInt(r,0,1439);Weather sky=(Weather)SaveStore.ReadIntByte(r,2);const int cellMin=-1600,cellMax=1599;Point cell=new Point(SaveStore.ReadInt(r,cellMin,cellMax),SaveStore.ReadInt(r,cellMin,cellMax));Photos.Add(new AlbumPhoto(new Guid(raw),day,minute,sky,cell));}
		}
		internal int Cents { get; private set; }
		internal int CargoStage { get; private set; }
		internal int CargoIndex { get; private set; }
		internal bool SwimRoute { get; private set; }
		/// <summary>
		/// Stage 0 points to the origin platform. Stage 1 points to the origin until the cargo ride
		/// starts, then to the destination. Stage 2 points to the destination.
		/// </summary>
		private Point? CargoTarget { get { return new Point?(CargoStage==0?Map.CoachPlatform(Freight[CargoIndex].From):Map.CoachPlatform(CargoStage==1&&Journey!=JourneyKind.Cargo?Freight[CargoIndex].From:Freight[CargoIndex].To)); } }
		internal int FreightAt(CoachStop stop) { for(int i=0;i<Freight.Length;i++)if(Freight[i].From==stop)return i;return -1; }
		internal void FreightAction() {
			CoachStop stop=CoachMenuStop;if(!IsStationNearby(stop)||Journey!=JourneyKind.None)return;
			if(CargoStage==0){
				int index=FreightAt(stop);if(index<0)return;
				// The goods leave the pack when loaded, before any trip, and this stage keeps no
				// record of them.
				int amount=Freight[index].Amount;if(!Pack.TrySpend(Freight[index].Item,amount)){SetMessage("货物不足，先准备好托运物资。");return;}
				CargoIndex=index;CargoStage=1;FollowJob(TrackedJob.Cargo);StoryNote("货物已装车，向阿洛确认发车。");return;
			}
			if(CargoStage==1&&stop==Freight[CargoIndex].From){BoardCoach(JourneyKind.Cargo,CargoRoute());return;}
			// Pay is the freight fare plus the story bonuses, capped by Credit. Tracking ends only
			// if cargo was the tracked job.
			if(CargoStage==2&&stop==Freight[CargoIndex].To){Credit(Freight[CargoIndex].Fare+(Shutdown>=6&&FactoryPriority==2?200:0)+(HearingChoice==1?125:0));CargoStage=0;if(Tracked==TrackedJob.Cargo)FollowJob(TrackedJob.None);StoryNote("货物签收，酬金已入账。");DawnCheckpoint?.Invoke();}
		}
		private CoachRoute CargoRoute() { return CoachRoutes.Connection(Freight[CargoIndex].From,Freight[CargoIndex].To); }
		private bool TryPay(int amount) { if (Cents < amount) return false; Cents -= amount; return true; }
		/// <summary>
		/// Income above WalletCap is lost.
		/// </summary>
		private void Credit(int amount) { Cents = Math.Min(WalletCap, Cents + amount); }
		internal int ShopPrice(Item item) {
			switch (item) {
			case Item.Wood: return 18; case Item.Stone: return 26; case Item.Vine: return 15;
			case Item.Berry: return 28; case Item.Fish: return (Shutdown>=6&&FactoryPriority==1?155:100)+(HearingChoice==2?25:0); case Item.Rope: return 76; case Item.SisalFiber: return 42;
			case Item.Canvas: return 210; case Item.GrilledFish: return 160; case Item.Ration: return 85;
			case Item.Lantern: return 480; case Item.Herb: return 120; case Item.Pick: return 310; case Item.CopperOre: return 145;
			case Item.IronOre: return 205; case Item.Soup: return 140; case Item.Tea: return 34;
			case Item.RainCape: return 340; case Item.FloatBelt: return 280; case Item.DryBag: return 425; case Item.Revolver: return 1350; default: return 0;
			}
		}
		/// <summary>
		/// Purchases cost double the base price, or triple at a level-1 rest house.
		/// </summary>
		internal int ShopBuyPrice(Item item, bool rest) { int basePrice = ShopPrice(item) * (rest && RestLevel == 1 ? 3 : 2); return rest&&HearingChoice==3?basePrice*80/100:basePrice; }
		internal void ShopDeal(Item item, bool buying, bool rest) {
			// Rest trades need the rest house at level 1 or higher. Counter trades need the item
			// in that counter's goods list.
			if (rest) { if (Room == null || Room.Id != RestHouseId || RestLevel < 1) return; }
			else { Item[] goods = InMetroStation ? MetroCounterGoods : Room != null && Room.Id == 34 ? TradeGoods : RailDistrict.Goods(Room == null ? -1 : Room.Id); if (goods == null || Array.IndexOf(goods, item) < 0) return; }
			// Rest trades have stock −1, meaning unlimited, and skip every stock update. A price
			// of 0 blocks the trade.
			int stock = rest ? -1 : MetroShopStock(item), price = rest ? ShopPrice(item) : MetroStoreSalePrice(item); if (price == 0) return;
			if (buying) {
				if (stock == 0) { SetMessage("今天已经缺货。可以按收购单帮店家补货。"); return; }
				price = CurrentShopBuyPrice(item, rest);
				if (Cents < price) { SetMessage("零钱不足。"); return; }
				if (!Pack.TryAdd(item, 1)) { BackpackFull(); return; }
				Cents -= price; if (stock >= 0) AdjustMetroStock(item, -1); SetMessage("物资已收入背包。");
			} else {
				if (Equipped(item)) { SetMessage("先在背包里卸下装备。"); return; }
				// Selling stops once a shelf holds 12 or more.
				if (stock >= 12) { SetMessage("货架已满，今天暂停收购这种货物。"); return; }
				// The wallet is checked before the item is spent, so a full wallet never costs an
				// item.
				if (Cents <= WalletCap - price && Pack.TrySpend(item, 1)) {
					Credit(price); if (stock >= 0) AdjustMetroStock(item, 1); SetMessage("物品售出，收入 " + MoneyText(price) + "。");
				} else { SetMessage("背包没有该物品，或钱包已满。"); return; }
			}
			Emit(GameEventType.TradeMade, Player);
		}
		internal static string MoneyText(int cents) { return string.Format("{0}.{1:00} 元", cents / 100, cents % 100); }
		internal void BuildRestSupply() {
			if (!RestReady || RestLevel >= 2 || Room == null || Room.Id != RestHouseId) return;
			// Level 0 to 1 needs 5 wood and 1 canvas; 1 to 2 needs 3 wood and 2 rope. On failure
			// the rest job becomes tracked.
			if (RestLevel == 0 && !Pack.TrySpendPair(Item.Wood, 5, Item.Canvas, 1) || RestLevel == 1 && !Pack.TrySpendPair(Item.Wood, 3, Item.Rope, 2)) { SetMessage(RestLevel == 0 ? "布置补给点需要 5 木材和 1 帆布。" : "扩建补给点需要 3 木材、2 绳索。"); FollowJob(TrackedJob.Rest); return; }
			RestLevel++; StoryNote(RestLevel == 1 ? "木棉驿站开放寄存和补给交易。" : "补给点扩建完成，新增提灯、草药，进货价格下降。");
		}
		internal void OpenRestStorage() { if (Room != null && Room.Id == RestHouseId && RestLevel >= 1) { RestChestOpen = true; Emit(GameEventType.ChestOpened, Player); } }
		/// <summary>
		/// An active route is recomputed at once with the new preference.
		/// </summary>
		internal void FlipRoutePreference() { SwimRoute = !SwimRoute; if (RouteTarget.HasValue) SetRoute(RouteTarget); }
	}
}
