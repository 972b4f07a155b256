/*
 * Handles equipping gear, walking and swimming speeds, metro travel progress and the stamina rules
 * for each step the explorer takes. Equipped gear lives in one small bitmask, `gear`: `GearBit`
 * maps an item to its bit, and the lantern, speed and noise checks read that mask. `MoveExplorer`
 * runs once per frame. It picks a speed from terrain, weather and gear, and moves the player. It
 * then spends or restores stamina through `SpendStamina` and `RecoverStamina`. Those two share the
 * `exhausted` and `recoverAfter` timing state.
 */
using System;
using System.Drawing;
namespace SelreVio.Standalone {
 partial class SurvivalGame {
  /// <summary>
  /// Non-gear items map to 0, so toggling them leaves the mask unchanged; an item whose enum value
  /// is 11 maps to 1&lt;&lt;1 = 2.
  /// </summary>
  static int GearBit(Item item){return Backpack.IsGear(item)?1<<((int)item-10):0;}
  internal bool Equipped(Item item){return (gear&GearBit(item))!=0;}
  /// <summary>
  /// The lantern stays dark until PlayTime passes lampDryAt, which swimming keeps pushing forward.
  /// </summary>
  internal bool LampLit{get{return !Indoors&&ToolHealth(2)>0&&PlayTime>=lampDryAt&&Equipped(Item.Lantern);}}
  void ToggleEquipment(Item item){
   gear^=GearBit(item);
   SetMessage((Equipped(item)?"已装备 · ":"已卸下 · ")+(item==Item.RainCape?"防雨斗篷":item==Item.Lantern?"随身提灯":"硬底徒步靴"));Emit(GameEventType.Equipped,Player,new PointF(),null);
  }
  /// <summary>
  /// Example: in rain, without a cape, on a trail with boots on: 3.5 × 0.86 × 1.15 ≈ 3.46 cells per
  /// second; sneaking halves the base speed.
  /// </summary>
  internal float WalkSpeed(){Terrain ground;bool road=Map.TryGround(World.Cell(Player),out ground)&&(ground==Terrain.Trail||ground==Terrain.Footpath||ground==Terrain.Bridge||ground==Terrain.Paving);float weather=Sky==Weather.Clear||Equipped(Item.RainCape)?1:Sky==Weather.Rain?.86f:.7f;return (Sneaking?1.75f:3.5f)*weather*(road&&Equipped(Item.TrailBoots)?1.15f:1);}
  /// <summary>
  /// A storm-closed stop 4 pushes the target one stop further in the travel direction, so a ride
  /// from 2 to 4 ends at 5. The early return means the arrival message fires only on the call where
  /// MetroWaiting first turns true.
  /// </summary>
  void AdvanceMetro(float delta) { if(MetroWaiting)return;if(MetroTo==4 && MetroStormClosed){MetroTo+=Math.Sign(MetroTo-MetroFrom);SetMessage("暴雨封站 · 列车越过南渠桥站，改停"+SouthDistrict.Names[MetroTo]+"。");}MetroProgress=Math.Min(MetroProgress+delta,MetroDuration(MetroFrom,MetroTo));if(MetroWaiting){SetMessage("地铁到站 · "+SouthDistrict.Names[MetroTo]+" · 请到车门下车。");Emit(GameEventType.MetroArrived,Player,new PointF(),null);}}
  /// <summary>
  /// The direction must be taken before MetroFrom is reset to -1, or the sign would be computed
  /// against the wrong stop.
  /// </summary>
  void LeaveMetro() { int direction=Math.Sign(MetroTo-MetroFrom);MetroFrom=-1;MetroProgress=0;ResetCabin();EnterMetroStation(MetroTo,true,direction); }
  void MoveExplorer(float delta,PointF travel) {
   // Water state is sampled before moving, so a change after the move means the player has just
   // entered water.
   bool water=Swimming,wading=Wading;
   bool sprint=!water&&!wading&&WantsSprint&&!Sneaking&&!exhausted&&Stamina>0&&travel!=new PointF();
   PointF before=Indoors?IndoorPosition:Player;
   if(Indoors) MoveInside(travel,delta,sprint?1.35f:1);
   else if(travel!=new PointF()){float speed=water?(Stamina>0?(Sky==Weather.Downpour?1.95f:2.5f):1.15f)*(Pack.Quantity(Item.FloatBelt)>0?1.18f:1f):WalkSpeed()*(wading?.7f:sprint?1.65f:1);Player=Move(Player,Scale(travel,speed*delta),.22f,false,true);}
   bool moved=(Indoors?IndoorPosition:Player)!=before;Sprinting=sprint&&moved&&!Swimming;
   // Only on the first frame in water: placement is cancelled, and a lantern with no dry bag
   // triggers a warning.
   if(!water&&Swimming){CancelPlacement();if(Pack.Quantity(Item.DryBag)==0&&Pack.Quantity(Item.Lantern)>0)SetMessage("提灯进水，上岸晾干后恢复。防水袋可以保护提灯。");}
   // Each swimming frame resets the drying timer, so the lamp relights 12 seconds after leaving
   // the water.
   if(Swimming&&Pack.Quantity(Item.DryBag)==0&&Pack.Quantity(Item.Lantern)>0)lampDryAt=PlayTime+12;
   // Swimming drains 14 per second when moving, 5 when still, or 8.4 and 3 with a float belt;
   // outdoor sprinting also makes noise once per 0.45 s step.
   if(Swimming)SpendStamina(delta,(moved?14:5)*(Pack.Quantity(Item.FloatBelt)>0?.6f:1));else if(Sprinting){SpendStamina(delta,20);if(!Indoors&&CrossedNoisyStep(delta,.45f))MakeNoise(Player,8);}else RecoverStamina(delta);
  }
  /// <summary>
  /// This is true when the last delta crossed a multiple of interval: PlayTime 0.95 with delta 0.1
  /// gives 0.95/0.45 → 2 and 0.85/0.45 → 1, so a step sounds.
  /// </summary>
  bool CrossedNoisyStep(float delta,float interval){return (int)(PlayTime/interval)!=(int)((PlayTime-delta)/interval);}
  /// <summary>
  /// Exhaustion latches at zero and blocks sprinting, and any spending delays recovery by 0.65 s.
  /// </summary>
  void SpendStamina(float delta,float rate){Stamina=Math.Max(0,Stamina-rate*delta);exhausted|=Stamina==0;recoverAfter=PlayTime+.65f;}
  /// <summary>
  /// Recovery runs at 23 per second once the delay has passed; from zero, exhaustion clears after
  /// about 1.3 s, at 30.
  /// </summary>
  void RecoverStamina(float delta){if(PlayTime<recoverAfter)return;Stamina=Math.Min(MaxStamina,Stamina+delta*23);if(Stamina>=30)exhausted=false;}
  void RestoreStamina(float amount){Stamina=amount;exhausted=amount<30;}
 }
}
