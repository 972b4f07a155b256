/*
 * Runs the rail station lobby as a small coordinate space of its own. `EnterRailLobby` moves the
 * player to the station's entrance cell and puts the walker in lobby coordinates of about 12 × 8.
 * `MoveRailLobby` moves the walker and returns to the world at the bottom exit. The line Y = 4
 * separates the lobby from the platform, and its central gate opens only with a ticket from this
 * station. Tickets are bought and refunded at the counter, one at a time. The save routines keep
 * RailStation and both ticket fields offset by +1.
 */
using System;
using System.Drawing;
using System.IO;
namespace SelreVio.Standalone
{
 partial class SurvivalGame
 {
  internal bool InRailStation{get{return RailStation>=0;}}
  internal PointF StationWalker{get;private set;}
  /// <summary>
  /// Platform is the area above the gate line at Y = 4.
  /// </summary>
  internal bool OnPlatform{get{return InRailStation&&StationWalker.Y<LobbyGateY;}}
  internal bool AtRailCounter{get{return InRailStation&&!OnPlatform&&DistanceSquared(StationWalker,LobbyCounter)<1.45f;}}
  internal bool AtBoardingPoint{get{return OnPlatform&&DistanceSquared(StationWalker,LobbyBoarding)<2.45f;}}
  /// <summary>
  /// The entrance sits three cells off the station cell, facing east for stations 3 and 5; station
  /// 1 is also shifted one cell west.
  /// </summary>
  internal static Point EntranceCell(int station){Point entrance=RailDistrict.Stations[station];if(station==1)return new Point(entrance.X-1,entrance.Y+3);if(station==3||station==5)return new Point(entrance.X+3,entrance.Y);return new Point(entrance.X,entrance.Y+3);}
  bool AtTicketGate{get{return InRailStation&&TicketFrom==RailStation&&TicketTo>=0;}}

  /// <summary>
  /// Example: three stops cost 360.
  /// </summary>
  internal static int TramFare(int from,int to){return RailNetwork.StopCount(from,to)*120;}
  /// <summary>
  /// Pending map areas load synchronously, so the surroundings are ready when the player steps back
  /// out.
  /// </summary>
  void EnterRailLobby(int station,bool platform){RailStation=station;Player=World.Middle(EntranceCell(station));StationWalker=new PointF(6,platform?2.25f:7.05f);CancelPlacement();FishingSpot=null;Map.Refresh(Player,new PointF());while(Map.LoadPending)Map.LoadNextArea();Emit(GameEventType.EnteredHouse,Player,new PointF(),RailDistrict.StationNames[station]);}
  void CheckStationEntrance(){if(OnTram||CoachSeated||Underground||Indoors||InRailStation||Swimming||IsDialogueOpen)return;for(int station=0;station<RailDistrict.Stations.Length;station++)if(Near(EntranceCell(station),.54f)){EnterRailLobby(station,false);return;}}
  /// <summary>
  /// Input is rotated 45° into lobby axes, and X and Y are tried separately so a blocked axis still
  /// slides. Reaching the bottom within 0.74 of X = 6 exits; the player is placed 1.32 cells
  /// outward from the entrance.
  /// </summary>
  void MoveRailLobby(PointF travel,float delta){if(travel==new PointF())return;PointF direction=Normalize(new PointF(travel.X-travel.Y,travel.X+travel.Y));float distance=delta*4.1f;PointF primary=new PointF(StationWalker.X+direction.X*distance,StationWalker.Y);if(StationStepAllowed(primary))StationWalker=primary;PointF secondary=new PointF(StationWalker.X,Math.Max(.55f,Math.Min(7.83f,StationWalker.Y+direction.Y*distance)));if(StationStepAllowed(secondary))StationWalker=secondary;if(StationWalker.Y>=7.68f&&Math.Abs(StationWalker.X-6)<=.74f){int station=RailStation;RailStation=-1;Point entrance=EntranceCell(station);Player=station==3||station==5?new PointF(entrance.X+1.32f,entrance.Y+.5f):new PointF(entrance.X+.5f,entrance.Y+1.32f);if(!CanStand(Player,.22f,false))MoveOffNewObstacle();Emit(GameEventType.LeftHouse,Player,new PointF(),RailDistrict.StationNames[station]);}}
  /// <summary>
  /// Lobby walls, a counter block, and the gate line: that line can be crossed only within 0.79 of
  /// its centre, and crossing upward from the lobby needs a valid ticket.
  /// </summary>
  bool StationStepAllowed(PointF next){if(next.X<.45f||next.X>11.55f||next.Y<.55f||next.Y>7.83f)return false;if(next.X>1.15f&&next.X<4.9f&&next.Y>4.35f&&next.Y<5.04f)return false;if(Math.Abs(next.Y-LobbyGateY)<.32f&&(Math.Abs(next.X-6)>.79f||(!OnPlatform&&next.Y<StationWalker.Y&&!AtTicketGate))){if(Math.Abs(next.X-6)<=.79f){SetMessage("检票闸机 · 先到左侧售票柜台买票。");}return false;}return true;}

  void InteractRailLobby(){if(AtRailCounter||AtBoardingPoint){TramMenuStation=RailStation;Emit(GameEventType.TramOpened,Player,new PointF(),null);}else SetMessage(OnPlatform?"沿站台走到乘车牌旁。":"左侧是售票和托运柜台，中央是检票闸机。");}
  /// <summary>
  /// Only one unused ticket is allowed; its fare is paid up front.
  /// </summary>
  internal void BuyRailTicket(int destination){if(!AtRailCounter||destination==RailStation||destination<0||destination>=RailDistrict.Stations.Length)return;if(TicketTo>=0){SetMessage("已有未使用的车票。请使用原票，或先退票。");return;}int fare=TramFare(RailStation,destination);if(Cents<fare){SetMessage("余额不足，车票需要 "+MoneyText(fare)+"。");return;}Cents-=fare;TicketFrom=RailStation;TicketTo=destination;SetMessage("已买到去"+RailDistrict.StationNames[destination]+"的车票。走过中央闸机后到站台乘车。");Emit(GameEventType.TradeMade,Player,new PointF(),null);}
  /// <summary>
  /// The refund returns the full fare, worked out from the stored route.
  /// </summary>
  internal void RefundRailTicket(){if(!AtRailCounter||TicketTo<0)return;Credit(TramFare(TicketFrom,TicketTo));TicketFrom=TicketTo=-1;SetMessage("未使用的车票已退票。");}
  void WriteStationLobby(BinaryWriter w){w.Write((byte)(RailStation+1));w.Write((byte)(TicketFrom+1));w.Write((byte)(TicketTo+1));if(InRailStation){w.Write(StationWalker.X);w.Write(StationWalker.Y);}}
  /// <summary>
  /// Tickets must have both ends set or both unset, and the ends must differ. A saved lobby also
  /// requires the player to stand on that station's entrance cell.
  /// </summary>
  void ReadStationLobby(BinaryReader r){RailStation=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length)-1;TicketFrom=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length)-1;TicketTo=SaveStore.ReadIntByte(r,RailDistrict.Stations.Length)-1;if((TicketFrom==TicketTo&&TicketTo>=0)||(TicketFrom<0)!=(TicketTo<0))throw new InvalidDataException();if(!InRailStation)return;StationWalker=new PointF(SaveStore.ReadReal(r,.45f,11.55f),SaveStore.ReadReal(r,.55f,7.83f));if(OnTram||Indoors||Journey!=0||World.Cell(Player)!=EntranceCell(RailStation))throw new InvalidDataException();}
 }
}
