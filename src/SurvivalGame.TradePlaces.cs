/*
 * Lists every trading and service place for the trade list, with each place's status text and
 * whether it is usable now.
 */
using System.Collections.Generic;
namespace SelreVio.Standalone
{
 partial class SurvivalGame
 {
  /// <summary>
  /// This must equal the number of places TradePlaces yields: 5 fixed entries plus one per kiosk,
  /// stop, market, rail shop, station and freight order.
  /// </summary>
  internal int TradePlaceCount{get{return VillageMarket.All.Length+2+Freight.Length+RailDistrict.Stations.Length+RailDistrict.Shops.Length+1+SouthDistrict.Stops.Length+MetroCommerce.Kiosks.Length+2;}}
  internal IEnumerable<TradePlace> TradePlaces(){
   yield return new TradePlace(SouthDistrict.WorkOffice,"锦河人力市场","接取工作、结算工资",TradePlaceKind.Work,true);
   // The kiosk index doubles as the metro stop index.
   for(int kiosk=0;kiosk<MetroCommerce.Kiosks.Length;kiosk++)yield return new TradePlace(SouthDistrict.Stops[kiosk],MetroCommerce.Kiosks[kiosk].Item1,SouthDistrict.Names[kiosk]+" · B1",TradePlaceKind.Shop,true);
   // Stops 2 and 4 also list a side-passage venue.
   foreach(int stop in new int[]{2,4})yield return new TradePlace(SouthDistrict.Stops[stop],MetroCommerce.VenueName(MetroCommerce.VenueAt(stop)),SouthDistrict.Names[stop]+" · 站厅右侧通道",TradePlaceKind.Metro,true);
   // Closed stops are still listed, but disabled, and show the metro status instead of a venue.
   for(int stop=0;stop<SouthDistrict.Stops.Length;stop++){MetroVenue venue=MetroCommerce.VenueAt(stop);string name=venue==MetroVenue.None?MetroCommerce.Kiosks[stop].Item1:MetroCommerce.VenueName(venue);yield return new TradePlace(SouthDistrict.Stops[stop],SouthDistrict.Names[stop],MetroStopOpen(stop)?"B1 · "+name:MetroStatus(),TradePlaceKind.Metro,MetroStopOpen(stop));}
   HouseSite store=VillageMap.Houses[34];
   yield return new TradePlace(store.Cell,store.Name,"现金买卖 · 全天",TradePlaceKind.Shop,true);
   // The market in house 18 shows a halt notice while the cannery is stopped.
   foreach(VillageMarket market in VillageMarket.All){bool stopped=market.House.Id==18&&CanneryStopped;bool open=MarketOpen(market);yield return new TradePlace(market.House.Cell,market.House.Name,stopped?"停工 · 暂停交易":open?"物资交换 · 营业中":"物资交换 · 08:00–17:00",TradePlaceKind.Barter,open);}
   foreach(var shop in RailDistrict.Shops){HouseSite house=VillageMap.Houses[shop.Item1];yield return new TradePlace(house.Cell,house.Name,"现金买卖 · 全天",TradePlaceKind.Shop,true);}
   for(int station=0;station<RailDistrict.Stations.Length;station++)yield return new TradePlace(EntranceCell(station),RailDistrict.StationNames[station],"铁路客运与货运 · 全天",TradePlaceKind.Rail,true);
   HouseSite rest=VillageMap.Houses[RestHouseId];
   yield return new TradePlace(rest.Cell,"木棉驿站补给点",RestLevel>0?"补给买卖 · 全天":"修缮并开办补给点后解锁",TradePlaceKind.Supplies,RestLevel>0);
   for(int order=0;order<Freight.Length;order++){
    CoachStop stop=Freight[order].Item1;
    // A delivery is due when a cargo in stage 2 is headed to this stop; a pending order is this
    // one, waiting in stage 1.
    bool delivery=CargoStage==2&&Freight[CargoIndex].Item2==stop;bool pending=CargoIndex==order&&CargoStage==1;
    string status=CargoStage==0?"马车货运 · 可接单":delivery?"马车货运 · 可签收":pending?"马车货运 · 待发车":"马车货运 · 当前订单进行中";
    // Entries are usable only when no order is active, or when this stop has the pending or
    // delivery step.
    yield return new TradePlace(Map.CoachPlatform(stop),CoachRoutes.Name(stop)+"货运站",status,TradePlaceKind.Freight,CargoStage==0||pending||delivery);
   }
  }
 }
}
