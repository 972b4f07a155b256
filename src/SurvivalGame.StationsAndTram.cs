/*
 * Runs the underground metro station, the metro shop stock and supply orders, mine gallery
 * unlocking and ore mining, creature sight and noise tracking, the slow tram with its freight
 * order, and the rescue and road jobs around the villages. Metro, rail and cargo flags form small
 * state machines that the interaction handlers advance and the prompt properties read back. The
 * prompt methods repeat the handlers' checks in the same order, so what is shown matches what the
 * key does. Each Write method must match its Read method field for field, and each Read method
 * rejects saves whose flags contradict each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
namespace SelreVio.Standalone {
 internal sealed partial class SurvivalGame {
  /// <summary>
  /// City and commerce handlers go first. In the B1 hall, the player takes a ticket, passes the
  /// entry gate into the paid area and then takes either staircase down. Only one target acts per
  /// press, checked in the order written here.
  /// </summary>
  private void UseMetroStation(){
   if(UseMetroCity()||UseMetroCommerce()) return;
   if(!InMetroPlatform){
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.Entrance)){ExitMetroStation();return;}
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.Counter)){MetroPass=true;SetMessage("已领取免费车票 · 从左边的进站闸机进入付费区。");return;}
    // The stop must be open and a pass must be held before MetroPaidArea is set. The walker is
    // then moved past the gate so the same press cannot reach the exit gate.
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.EntryGate)){if(!MetroStopOpen(MetroStation)){SetMessage(MetroStatus());return;}if(!MetroPass){SetMessage("请先到售票窗口领取免费车票。");return;}MetroPaidArea=true;MetroWalker=new PointF(MetroLayout.EntryGate.X,4.67f);SetMessage("");return;}
    // The exit clears the pass as well, so coming back in needs a new ticket from the counter.
    if(MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.ExitGate)){MetroPaidArea=MetroPass=false;MetroWalker=new PointF(MetroLayout.ExitGate.X,6.0299997f);return;}
    // side -1 and 1 stand for the two staircases. Each hall staircase leads to the platform
    // staircase on the same side.
    if(MetroPaidArea)for(int side=-1;side<=1;side+=2)if(MetroLayout.Close(MetroWalker,MetroLayout.HallStairs(side))){InMetroPlatform=true;MetroWalker=MetroLayout.PlatformStairs(side);SetMessage("");return;}
    SetMessage(MetroPaidArea?"沿站厅上方楼梯下到 B2 站台，或经出站闸机离开。":"左侧领取车票，中间过闸，底部楼梯返回地面。");
    return;
   }
   // The stairs are checked before the board point for each direction, so a spot in range of both
   // goes upstairs.
   for(int direction=-1;direction<=1;direction+=2){
    if(MetroLayout.Close(MetroWalker,MetroLayout.PlatformStairs(direction))){InMetroPlatform=false;MetroWalker=MetroLayout.HallStairs(direction);return;}
    if(MetroLayout.Close(MetroWalker,MetroLayout.BoardPoint(direction))){
     if(!MetroStopOpen(MetroStation)){SetMessage(MetroStatus());return;}
     if(!MetroLayout.HasService(MetroStation,direction)){SetMessage("本方向已到终点。请到对侧候车。");return;}
     if(!MetroDoorsOpen(direction)){SetMessage("列车还未开门，请在黄线内候车。");return;}
     // Boarding only records the direction and raises MetroOpened. This method does not move the
     // player.
     MetroBoardDirection=direction;Emit(GameEventType.MetroOpened,Player);return;
    }
   }
   SetMessage("两侧列车分别开往锦河广场和南埠。靠近车门候车。");
  }
  /// <summary>
  /// The OldLine venue returns the city result even when it is null, and any other venue returns
  /// the commerce result. The hall and platform prompts therefore apply only when MetroVenueRoom is
  /// None. A blocked board point returns status text without the key.
  /// </summary>
  internal string MetroStationPrompt(string key){
   string city=MetroCityPrompt(key);
   if(city!=null||MetroVenueRoom==MetroVenue.OldLine)return city;
   string commerce=MetroCommercePrompt(key);
   if(commerce!=null||MetroVenueRoom!=MetroVenue.None)return commerce;
   if(!InMetroPlatform){
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.Entrance))return key+" 返回地面";
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.Counter))return key+" 领取免费车票";
    if(!MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.EntryGate))return key+" 进站检票";
    if(MetroPaidArea&&MetroLayout.Close(MetroWalker,MetroLayout.ExitGate))return key+" 出站过闸";
    if(MetroPaidArea&&(MetroLayout.Close(MetroWalker,MetroLayout.HallStairs(-1))||MetroLayout.Close(MetroWalker,MetroLayout.HallStairs(1))))return key+" 下楼至 B2 站台";
    return null;
   }
   for(int direction=-1;direction<=1;direction+=2){
    if(MetroLayout.Close(MetroWalker,MetroLayout.PlatformStairs(direction)))return key+" 上楼至 B1 站厅";
    if(MetroLayout.Close(MetroWalker,MetroLayout.BoardPoint(direction))){if(!MetroStopOpen(MetroStation))return MetroStatus();if(!MetroLayout.HasService(MetroStation,direction))return "终点站 · 请到对侧候车";if(!MetroDoorsOpen(direction))return "请在黄线内候车";return key+" 上车 · 开往"+MetroLayout.Terminus(direction);}
   }
   return null;
  }
  private void WriteMetroStation(BinaryWriter writer){
   // The station is stored plus one, so -1 (not in a station) fits in a byte as 0. The other
   // fields are written only inside a station.
   writer.Write((byte)(MetroStation+1));
   if(!InMetroStation)return;
   writer.Write(InMetroPlatform);writer.Write(MetroPass);writer.Write(MetroPaidArea);
   writer.Write((byte)MetroVenueRoom);
   writer.Write(MetroWalker.X);writer.Write(MetroWalker.Y);writer.Write(metroClock);writer.Write((byte)(metroArrivingDirection+1));
  }
  /// <summary>
  /// Venue bytes exist only from version 24, and version 25 raises the upper bound
  /// from 2 to 3.
  /// </summary>
  private void ReadMetroStation(BinaryReader reader,int version){
   MetroStation=SaveStore.ReadIntByte(reader,SouthDistrict.Stops.Length)-1;if(!InMetroStation)return;
   InMetroPlatform=reader.ReadBoolean();MetroPass=reader.ReadBoolean();MetroPaidArea=reader.ReadBoolean();
   if(version>=24)MetroVenueRoom=(MetroVenue)SaveStore.ReadIntByte(reader,version>=25?3:2);
   MetroWalker=new PointF(SaveStore.ReadReal(reader,.45f,17.55f),SaveStore.ReadReal(reader,.65f,9.58f));
   metroClock=SaveStore.ReadReal(reader,0,16);metroArrivingDirection=SaveStore.ReadIntByte(reader,2)-1;
   // Rejects saves that are also in another transport or interior, that have a paid area without a
   // pass, that are on the platform outside the paid area, that have a venue in the wrong state,
   // or that put the player off the station's stop cell. Older saves are also rejected when the
   // walker is not on a walkable spot.
   if(OnMetro||Indoors||Underground||InRailStation||OnTram||CoachSeated||RaftActive||MetroPaidArea&&!MetroPass||InMetroPlatform&&!MetroPaidArea||MetroVenueRoom!=MetroVenue.None&&(!ValidMetroVenue()||InMetroPlatform||MetroPaidArea)||World.Cell(Player)!=SouthDistrict.Stops[MetroStation]||version<25&&!MetroWalkable(MetroWalker))throw new InvalidDataException();
  }
  /// <summary>
  /// OldLine needs an old door at this station. Any other venue must equal the commerce venue
  /// listed for the station.
  /// </summary>
  private bool ValidMetroVenue(){return MetroVenueRoom==MetroVenue.OldLine?MetroCitySites.HasOldDoor(MetroStation):MetroVenueRoom==MetroCommerce.VenueAt(MetroStation);}
  private int MetroShopIndex{
   // Kiosks take indexes 0 to Kiosks.Length-1 by station. Street rooms from FirstMetroStreetShop
   // to 90 follow them. With 5 kiosks, room FirstMetroStreetShop+2 maps to 7.
   get{return AtMetroKiosk?MetroStation:Room!=null&&Room.Id>=FirstMetroStreetShop&&Room.Id<=90?MetroCommerce.Kiosks.Length+Room.Id-FirstMetroStreetShop:-1;}
  }
  private int MetroStockSlot(Item item){
   int shop=MetroShopIndex;if(shop<0)return -1;
   Item[] line=shop<MetroCommerce.Kiosks.Length?MetroCommerce.Kiosks[shop].Item2:RailDistrict.Goods(FirstMetroStreetShop+shop-MetroCommerce.Kiosks.Length);
   // Each shop owns four consecutive slots. Shop 2, offer 3 gives slot 11, and an item the shop
   // does not sell gives -1.
   int offer=Array.IndexOf(line,item);return offer<0?-1:shop*MetroStockWidth+offer;
  }
  /// <summary>
  /// One focus offer per shop each day starts at 0 or 1, and the others start at 4 to 6. Day 5,
  /// shop 1: focus is 0, so offer 0 gets 0, and slot 5 (offer 1) gets 4+(10%3)=5.
  /// </summary>
  private int InitialMetroStock(int slot){int shop=slot/MetroStockWidth,offer=slot%MetroStockWidth,focus=(Day+shop)%3;return offer==focus?(Day+shop)%2:4+(Day+slot)%3;}
  /// <summary>
  /// The stored array counts only for metroStockDay. On any other day the value is recomputed, so a
  /// day change resets stock without any writes.
  /// </summary>
  internal int MetroShopStock(Item item){int slot=MetroStockSlot(item);if(slot<0)return -1;return metroStockDay!=Day?InitialMetroStock(slot):metroStocks[slot];}
  /// <summary>
  /// Stock 0 doubles the price and stock 1 adds half using integer division, so price 10 becomes 20
  /// or 15. Non-metro items (-1) keep the base price.
  /// </summary>
  internal int MetroStoreSalePrice(Item item){int price=ShopPrice(item);switch(MetroShopStock(item)){case 0:return price*2;case 1:return price*3/2;default:return price;}}
  internal int CurrentShopBuyPrice(Item item,bool rest){int price=ShopBuyPrice(item,rest);return!rest&&MetroShopStock(item)==1?price*5/4:price;}
  /// <summary>
  /// The first change on a new day reseeds every slot before metroStockDay is updated, so the other
  /// shops do not lose their fresh stock. Results are clamped to 0..12.
  /// </summary>
  private void AdjustMetroStock(Item item,int change){int slot=MetroStockSlot(item);if(slot<0)return;if(metroStockDay!=Day)for(int i=0;i<metroStocks.Length;i++)metroStocks[i]=(byte)InitialMetroStock(i);metroStockDay=Day;metroStocks[slot]=(byte)Math.Max(0,Math.Min(12,metroStocks[slot]+change));}
  /// <summary>
  /// Returns the first item on the shop's line with stock at most 1, or Item.Empty.
  /// </summary>
  internal Item MetroSupplyItem(){int shop=MetroShopIndex;if(shop<0)return Item.Empty;foreach(Item item in shop<MetroCommerce.Kiosks.Length?MetroCommerce.Kiosks[shop].Item2:RailDistrict.Goods(FirstMetroStreetShop+shop-MetroCommerce.Kiosks.Length))if(MetroShopStock(item)<=1)return item;return Item.Empty;}
  internal int MetroSupplyPay(Item item){return ShopPrice(item)*7;}
  internal void DeliverMetroSupply(Item item){
   // The item must still be the current supply item, so a second delivery is refused once
   // restocking lifts it above 1.
   if(item==Item.Empty||item!=MetroSupplyItem())return;
   int payment=MetroSupplyPay(item);
   // Wallet room is checked before any goods are spent, so a refused payment keeps the three
   // items.
   if(Cents>WalletCap-payment){SetMessage("钱包已满，无法收取货款。");return;}
   if(Equipped(item)||!Pack.TrySpend(item,3)){SetMessage("收购单需要 3 件可交付的货物。");return;}
   AdjustMetroStock(item,3);Credit(payment);StoryNote("已向地铁沿线商铺交付一批缺货商品，收到 "+MoneyText(payment)+"。");
  }
  internal void MarkMetroSupplier(){if(MetroShopIndex<0)return;Point target=AtMetroKiosk?SouthDistrict.Stops[MetroStation]:World.Cell(VillageLife.Door(Room));MarkManualRoute(target);SetMessage("供货地点已标在地图上。");}
  private void WriteMetroStocks(BinaryWriter writer){writer.Write(metroStockDay);writer.Write(metroStocks);}
  /// <summary>
  /// The day is read within -1..Day, and each stock byte is capped at 12 to match the clamp in
  /// AdjustMetroStock.
  /// </summary>
  private void ReadMetroStocks(BinaryReader reader){metroStockDay=SaveStore.ReadInt(reader,-1,Day);for(int i=0;i<metroStocks.Length;i++)metroStocks[i]=(byte)SaveStore.ReadIntByte(reader,12);}
  /// <summary>
  /// Bit 1 is the copper gallery and bit 2 the iron gallery. Returns false only when no closed gate
  /// is near, and true once handled even if the pick or the wood is missing. The pick is only
  /// checked, while 4 or 6 wood are spent.
  /// </summary>
  private bool OpenMinePass(){
   int gallery=Near(ExpansionSites.CopperGate,1.5f)?1:Near(ExpansionSites.IronGate,1.5f)?2:0;
   if(gallery==0||(Map.MineGalleries&gallery)!=0)return false;
   int needed=gallery==1?4:6;
   if(Pack.Quantity(Item.Pick)==0)SetMessage("先带上工匠石镐，再清理封住的矿道。");
   else if(!Pack.TrySpend(Item.Wood,needed))SetMessage("需要 "+needed+" 根木材加固支架。");
   else{Map.OpenGallery(gallery);StoryNote(gallery==1?"支架已加固，赭石铜矿道开放。":"支架已加固，深层铁矿道开放。");}
   return true;
  }
  internal string MinePassPrompt{get{return(Map.MineGalleries&1)==0&&Near(ExpansionSites.CopperGate,1.5f)?"扩张赭石铜矿道 · 4 木材":(Map.MineGalleries&2)==0&&Near(ExpansionSites.IronGate,1.5f)?"扩张深层铁矿道 · 6 木材":null;}}
  /// <summary>
  /// Damage counts up, and the strike that brings it to vein.Item3 breaks the vein. With Item3 5
  /// and damage 4, this strike breaks it. The ore is added before striking, so a full pack leaves
  /// the vein and the swing timer untouched.
  /// </summary>
  private void MineVein(Point cell,int index){
   if(Pack.Quantity(Item.Pick)==0){SetMessage("矿脉太硬。带上工匠石镐，再左键开采。");return;}
   if(!CheckTool(1))return;
   if(PlayTime<nextMiningSwing)return;
   var vein=World.Veins[index];
   int damage=Map.VeinDamage(index);
   bool broke=damage+1==vein.Item3;
   if(broke&&!Pack.TryAdd(vein.Item2,vein.Item4)){BackpackFull();return;}
   nextMiningSwing=PlayTime+.23f;
   Map.StrikeVein(index,Day);WearTool(1,4);string ore=vein.Item2==Item.CopperOre?"铜矿":"铁矿";string text=broke?"+"+vein.Item4+" "+ore:ore+" · "+Map.VeinDamage(index)+"/"+vein.Item3;SetMessage(text);Emit(GameEventType.ResourceGathered,World.Middle(cell),default(PointF),text);
  }
  /// <summary>
  /// Noise lasts 4 seconds. A downpour cuts the radius by a quarter (8 becomes 6). The event fires
  /// only at night.
  /// </summary>
  private void MakeNoise(PointF source,float radius){noiseAt=source;noiseUntil=PlayTime+4;noiseRadius=radius*(Sky==Weather.Downpour?.75f:1);if(IsNight)Emit(GameEventType.NoiseMade,source);}
  private PointF BeastPatrolTarget(Beast beast,float delta){
   // Sneaking with a lamp in a downpour gives (3.2+2)*0.83, about 4.32.
   float sight=Sneaking?3.2f:7.3f;if(LampLit)sight+=2;if(Sky==Weather.Downpour)sight*=.83f;
   // Seeing needs the player within range and a raycast that reports no hit.
   bool seesPlayer=DistanceSquared(Player,beast.Position)<=sight*sight&&!Raycast(beast.Position,Player,sight).HasValue;
   bool heardPlayer=noiseUntil>PlayTime&&DistanceSquared(noiseAt,beast.Position)<=noiseRadius*noiseRadius;
   // Sight sets Alert to 5 and targets the player. Noise sets 3.5 and targets the noise
   // point. The alert event fires only when Alert rises from zero or below, and otherwise Alert
   // decays by delta.
   if(seesPlayer||heardPlayer){if(beast.Alert<=0)Emit(GameEventType.BeastAlerted,beast.Position);beast.Alert=seesPlayer?5:3.5f;beast.KnownTarget=seesPlayer?Player:noiseAt;}else beast.Alert=Math.Max(0,beast.Alert-delta);
   if(beast.Alert>0)return beast.KnownTarget;
   // The first calm call fixes the patrol center at the current position. The beast then circles
   // it at radius 3.3, at a speed set by Orbit.
   if(beast.PatrolCenter==PointF.Empty)beast.PatrolCenter=beast.Position;
   double angle=beast.Age*.4*beast.Orbit;return new PointF(beast.PatrolCenter.X+3.3f*(float)Math.Cos(angle),beast.PatrolCenter.Y+3.3f*(float)Math.Sin(angle));
  }
  /// <summary>
  /// Refused when dead, while camping at night off the tram, or during dialogue. Otherwise the
  /// DawnCheckpoint subscribers are invoked.
  /// </summary>
  internal void SaveExpedition(){if(Health<=0||(IsNight&&Journey==JourneyKind.None&&!OnTram)||IsDialogueOpen){SetMessage("白天且结束对话后可以手动存档。");Emit(GameEventType.CheckpointFailed,Player);return;}DawnCheckpoint?.Invoke();}
  internal void BuyRefreshment(int index){
   if(!OnTram||index<0||index>=RailRefreshments.Length||Health<=0)return;
   var offer=RailRefreshments[index];if(Cents<offer.Item2){SetMessage("余额不足。");return;}
   // Payment happens only after the item fits in the pack.
   if(!Pack.TryAdd(offer.Item1,1)){BackpackFull();return;}TryPay(offer.Item2);SetMessage("购买成功，已放入背包。");Emit(GameEventType.TradeMade,Player);
  }
  internal int TramMenuStation{get;private set;}=RailDistrict.HomeRail;
  internal int TramDepot{get;private set;}=RailDistrict.HomeRail;
  internal int TramEnd{get;private set;}
  /// <summary>
  /// 0 means no order, 1 consigned, 2 aboard toward RailCargoStop, and 3 arrived. BoardTram,
  /// AdvanceTram and RailCargoAction move it along.
  /// </summary>
  internal int RailCargo{get;private set;}
  internal int RailCargoStop{get;private set;}
  /// <summary>
  /// TramLeg -1 means off the tram. Aboard, it is the station the current leg starts from.
  /// </summary>
  internal bool OnTram{get{return TramLeg>=0;}}
  internal int TramNext{get{return OnTram?RailNetwork.NextStop(TramLeg,TramEnd):TramDepot;}}
  /// <summary>
  /// When parked, depots 3 and 5 face down the map and all others face right.
  /// </summary>
  internal PointF TramHeading{get{if(!OnTram)return TramDepot==3||TramDepot==5?new PointF(0,1):new PointF(1,0);bool reversed;RailPath path=RailNetwork.Path(TramLeg,TramNext,out reversed);PointF heading;path.Sample(reversed?path.Length-tramProgress:tramProgress,out heading);return reversed?new PointF(-heading.X,-heading.Y):heading;}}
  internal bool TramWaiting{get{return tramPause>0;}}
  internal PointF TramPosition{get{return OnTram?Player:World.Middle(RailDistrict.Stations[TramDepot]);}}
  internal string TramPrompt{get{if(!OnTram)return InRailStation?(AtRailCounter?"售票与托运柜台":AtBoardingPoint?"站台 · 乘车牌":null):null;return TramWaiting?"电车中途停站 · 可以下车":"慢速电车 · 下一站 "+RailDistrict.StationNames[TramNext];}}
  private bool InteractRail(){if(OnTram){InteractCabin();return true;}if(!InRailStation)return false;InteractRailLobby();return true;}
  internal void BoardTram(int destination){
   // Needs a ticket from this station to exactly this destination. The ticket is cleared so it
   // cannot be used twice.
   if(!AtBoardingPoint||OnTram||Journey!=JourneyKind.None||TicketFrom!=RailStation||destination!=TicketTo){SetMessage("先去柜台买票，再通过闸机到乘车点。");return;}
   TramMenuStation=RailStation;RailStation=-1;TicketFrom=TicketTo=-1;
   // Cargo goes aboard only when the boarding station's order targets RailCargoStop.
   if(RailCargo==1&&FreightOrder[TramMenuStation].Item1==RailCargoStop)RailCargo=2;
   // Fishing, placement and beasts are cleared because the player is now moved along the track.
   TramLeg=TramMenuStation;TramEnd=destination;ResetCabin();tramProgress=tramPause=0;Player=World.Middle(RailDistrict.Stations[TramLeg]);FishingSpot=null;CancelPlacement();Beasts.Clear();
   SetMessage("电车出发 · "+RailDistrict.StationNames[destination]);Emit(GameEventType.CoachAction,Player);
  }
  /// <summary>
  /// A stop pause counts down first. Otherwise progress is clamped to the leg length, so with
  /// length 10, progress 9.5 and a step of 1, it lands on 10 and the leg ends this tick.
  /// </summary>
  private bool AdvanceTram(float delta){
   if(!OnTram)return false;if(TramWaiting){tramPause=Math.Max(0,tramPause-delta);return true;}
   int next=TramNext;bool reversed;RailPath line=RailNetwork.Path(TramLeg,next,out reversed);tramProgress=Math.Min(line.Length,tramProgress+TramSpeed*delta);
   // Reversed legs are sampled from the far end with the heading flipped. Only one pending map
   // area loads per tick.
   PointF heading;Player=line.Sample(reversed?line.Length-tramProgress:tramProgress,out heading);if(reversed)heading=new PointF(-heading.X,-heading.Y);Map.Refresh(Player,heading);Map.LoadNextArea();
   if(tramProgress<line.Length)return true;
   tramProgress=0;if(RailCargo==2&&next==RailCargoStop)RailCargo=3;TramLeg=next;
   // Intermediate stops pause for 3.5 seconds, and the final stop leaves the tram.
   if(next==TramEnd)LeaveTram(next);else{tramPause=3.5f;SetMessage(RailDistrict.StationNames[next]+" · 停站，可以下车。");Emit(GameEventType.CoachAction,Player);}
   return true;
  }
  /// <summary>
  /// The arrival station becomes the depot, and a checkpoint is offered.
  /// </summary>
  private void LeaveTram(int station){TramDepot=station;TramLeg=-1;tramPause=0;EnterRailLobby(station,true);StoryNote("电车到站 · "+RailDistrict.StationNames[station]);DawnCheckpoint?.Invoke();}
  internal string RailCargoText(){var offer=FreightOrder[TramMenuStation];if(RailCargo==0)return"托运 "+offer.Item4+" "+offer.Item3+" → "+RailDistrict.StationNames[offer.Item1]+" · "+MoneyText(offer.Item5);if(RailCargo==3&&TramMenuStation==RailCargoStop)return"签收铁路货物 · 领取酬金";return RailCargo==1&&offer.Item1!=RailCargoStop?"请先回始发站发货":"货单目的地 · "+RailDistrict.StationNames[RailCargoStop];}
  /// <summary>
  /// Works only at the counter of station TramMenuStation. Consigning spends the goods and marks the
  /// route, and status 3 at RailCargoStop pays and resets to 0.
  /// </summary>
  internal void RailCargoAction(){if(OnTram||!AtRailCounter||RailStation!=TramMenuStation)return;if(RailCargo==0){var offer=FreightOrder[TramMenuStation];if(!Pack.TrySpend(offer.Item2,offer.Item4)){SetMessage("背包里没有足够货物。");return;}RailCargoStop=offer.Item1;RailCargo=1;MarkManualRoute(EntranceCell(RailCargoStop));StoryNote("货物已托运。乘电车把货送到订单目的地。");}else if(RailCargo==3&&TramMenuStation==RailCargoStop){int pay=0;foreach(var offer in FreightOrder)if(offer.Item1==TramMenuStation){pay=offer.Item5;break;}Credit(pay);RailCargo=0;StoryNote("铁路货物已签收 · 收入 "+MoneyText(pay));}else SetMessage("货单仍在途中，到 "+RailDistrict.StationNames[RailCargoStop]+" 再签收。");}
  /// <summary>
  /// TramLeg is stored plus one so -1 fits in a byte.
  /// </summary>
  private void WriteRailState(BinaryWriter w){w.Write((byte)TramDepot);w.Write((byte)(TramLeg+1));w.Write((byte)TramEnd);w.Write(tramPause);w.Write((byte)RailCargo);w.Write((byte)RailCargoStop);w.Write(tramProgress);}
  /// <summary>
  /// Saves before version 16 have no progress value, so it is rebuilt from the player's nearest
  /// point on the path. An on-tram save that is indoors, not camping, ending where it stands or
  /// past the leg length is rejected. Every pending area is loaded at once.
  /// </summary>
  private void ReadRailState(BinaryReader r,int version){TramDepot=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length-1);TramLeg=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length)-1;TramEnd=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length-1);tramPause=SaveStore.ReadReal(r,0,3.5f);RailCargo=SaveStore.ReadIntByte(r,3);RailCargoStop=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length-1);float savedProgress=version>=16?SaveStore.ReadReal(r,0,10000):0;if(OnTram){if(Indoors||Journey!=JourneyKind.None||TramEnd==TramLeg)throw new InvalidDataException();bool reversed;RailPath line=RailNetwork.Path(TramLeg,TramNext,out reversed);if(version<16){float nearest=line.NearestDistance(Player);savedProgress=reversed?line.Length-nearest:nearest;}if(savedProgress>line.Length)throw new InvalidDataException();tramProgress=savedProgress;PointF heading;Player=line.Sample(reversed?line.Length-tramProgress:tramProgress,out heading);Map.Refresh(Player,PointF.Empty);while(Map.LoadPending)Map.LoadNextArea();}}
  internal int BoardIndex{get;private set;}
  internal bool GuideWalking{get;private set;}
  internal bool EscortWalking{get;private set;}
  /// <summary>
  /// Ready only when RestRepairs is exactly 7.
  /// </summary>
  internal bool RestReady{get{return RestRepairs==7;}}
  internal void TakeRescue(){
   // Only board 1 offers the rescue, and only while it is still available.
   if(BoardIndex!=1||Rescue!=GuideSearch.Available)return;
   Rescue=GuideSearch.Searching;FollowJob(TrackedJob.Rescue);RoadNote("北岔村委托 · 搜救失联向导。沿东路进湿地，或先向北岔向导问话。");
  }
  internal Point? FishingSpot{get;private set;}
  internal float FishingBiteAt{get;private set;}
  internal float FishingEndsAt{get;private set;}
  /// <summary>
  /// Rescue stages take priority over village jobs.
  /// </summary>
  internal string ExpeditionObjective{get{if(Rescue==GuideSearch.Escorting)return"雨夜搜救 · 带向导回木棉旧驿站";if(Rescue==GuideSearch.Searching)return GuideClues==0?"雨夜搜救 · 前往木棉湿地找向导的踪迹":CanLocateGuide?"雨夜搜救 · 到湿地东北侧寻找向导":"雨夜搜救 · 继续调查湿地的踪迹";return ActiveRoadJob();}}
  private string ActiveRoadJob(){for(int i=0;i<RoadJobs.Length;i++)if(RoadJobs[i]==RoadJob.Active||RoadJobs[i]==RoadJob.Ready)return(RoadJobs[i]==RoadJob.Ready?"待交委托 · ":"村落委托 · ")+JobNames[i];return null;}
  /// <summary>
  /// Clue bits 1 and 2 together, or bits 4 (witness) and 8 (cloth) together, reveal the guide.
  /// </summary>
  private bool CanLocateGuide{get{return(GuideClues&3)==3||(GuideClues&12)==12;}}
  internal bool ShowGuide{get{return Rescue==GuideSearch.Escorting||Rescue==GuideSearch.Searching&&CanLocateGuide;}}
  internal bool ShowEscort{get{return RoadJobs[2]==RoadJob.Active&&EscortStarted;}}
  private bool Near(Point target,float range=1.65f){return DistanceSquared(Player,World.Middle(target))<=range*range;}
  private void RoadNote(string text,PointF? location=null){SetMessage(text);Emit(GameEventType.RoadJournal,location??Player,default(PointF),text);Emit(GameEventType.RoadAction,location??Player);}
  /// <summary>
  /// Boards come first, then the fallen log, rescue clues and the escort start. Returns false only
  /// when nothing nearby reacts.
  /// </summary>
  private bool InteractRoad(){
   for(int i=0;i<RiverDistrict.Boards.Length;i++)if(Near(RiverDistrict.Boards[i],1.15f)){BoardIndex=i;Emit(GameEventType.BoardOpened,Player);return true;}
   if(Near(RiverDistrict.FallenLog)&&!Map.RoadCleared){
    // Near the log this still counts as handled when the job is inactive, and only a hint is
    // shown.
    if(RoadJobs[0]!=RoadJob.Active)SetMessage("红土村委托板上有清理这段路的委托。");
    else{Map.RoadCleared=true;RoadJobs[0]=RoadJob.Ready;PointF target=World.Middle(RiverDistrict.FallenLog);Emit(GameEventType.HarvestSwing,Player,Normalize(new PointF(target.X-Player.X,target.Y-Player.Y)));RoadNote("西林倒木已移开。回红土村领取赏金。",World.Middle(RiverDistrict.FallenLog));}
    return true;
   }
   if(Rescue==GuideSearch.Searching){
    if(Near(RiverDistrict.Cloth,1.55f)&&(GuideClues&8)==0){GuideClues|=8;RoadNote("树杈上挂着向导的橙色布条。有人往东北侧的高地去了。");return true;}
    if(CanLocateGuide&&Near(RiverDistrict.LostGuide,1.85f)){Rescue=GuideSearch.Escorting;RoadNote("找到向导了。沿原路把他带到木棉旧驿站的门前。",GuidePosition);OpenDialogue("失联向导",new[]{"雨水把下坡路冲坏了。我还能走，带我回木棉旧驿站吧。"},Conversation.Road,GuidePosition);return true;}
    // Walking up to the witness while searching also triggers the talk.
    HouseSite guide=VillageMap.Houses[10];VillagerPose pose=VillageLife.Get(guide,Hour,Map.VillageBridgeOpen,DenProgress==5);if(pose.Visible&&DistanceSquared(Player,pose.Position)<=1.8f*1.8f&&SpeakToWitness(guide))return true;
   }
   if(RoadJobs[2]==RoadJob.Active&&!EscortStarted&&Near(RiverDistrict.EscortStart,2)){EscortStarted=true;EscortPosition=World.Middle(RiverDistrict.EscortStart);RoadNote("木匠已跟上。沿着运货大道往东，走到河东木作棚路口。");return true;}
   return false;
  }
  private bool SpeakToWitness(HouseSite house){
   // Bit 4 is set and noted only once, and the dialogue opens every time.
   if(Rescue!=GuideSearch.Searching||house.Id!=10)return false;if((GuideClues&4)==0){GuideClues|=4;RoadNote("北岔向导说，失联的同伴带着橙色围巾，最后往湿地东北高地走。");}
   OpenDialogue("北岔向导",new[]{"我看见他往木棉湿地东北的高地去了。他戴着橙围巾。雨大时找挂在树枝上的布条。"},Conversation.Road,Player);return true;
  }
 }
}
