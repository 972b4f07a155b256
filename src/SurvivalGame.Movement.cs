/*
 * Movement state read by the rest of the game: whether the player is sprinting, swimming or
 * wading, plus the current route target and trail points.
 */
using System.Collections.Generic;
using System.Drawing;
namespace SelreVio.Standalone
{
 partial class SurvivalGame
 {
  internal bool Sprinting{get;private set;}
  internal bool Swimming{get{return !Indoors&&!CoachSeated&&!OnTram&&!RaftActive&&!OnFrontierVehicle&&Map.SwimmingWater(Player);}}
  /// <summary>
  /// Wading needs Ford ground with fords open, outside any vehicle, interior, station or metro
  /// cabin.
  /// </summary>
  internal bool Wading{get{Terrain terrain;return !Indoors&&!CoachSeated&&!OnTram&&!RaftActive&&!OnFrontierVehicle&&!MetroInterior&&!InRailStation&&!Map.FordsClosed&&Map.TryGround(World.Cell(Player),out terrain)&&terrain==Terrain.Ford;}}
  internal Point? RouteTarget{get;private set;}
  internal List<Point> Trail{get;private set;}
 }
}
