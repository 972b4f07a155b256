/*
 * Finds a lit campfire the player can reach and turns ingredients into meals.
 */
using System.Drawing;
namespace SelreVio.Standalone
{
 partial class SurvivalGame
 {
  /// <summary>
  /// Picks the nearest lit fire within 2.9 whose raycast hits nothing, or hits only the fire's own
  /// cell.
  /// </summary>
  internal Campfire CookingFire{get{if(Health<=0||Indoors||IsDialogueOpen||CoachSeated||Swimming)return null;Campfire best=null;float bestDistance=Campfire.InteractionRange*Campfire.InteractionRange;foreach(Campfire fire in Map.LitFires){float distance=DistanceSquared(Player,fire.Center);if(distance>bestDistance)continue;Point? hit=Raycast(Player,fire.Center,Campfire.InteractionRange);if(!hit.HasValue||hit.Value==fire.Cell){bestDistance=distance;best=fire;}}return best;}}
  internal void Cook(Meal meal) {
   Campfire fire=CookingFire;if(fire==null){SetMessage("靠近正在燃烧的篝火才能烹饪。");return;}
   // Grilled fish takes 1 raw fish; stew takes 2 berries; rations take 3 berries. Every recipe
   // except rations also needs 1 wood.
   bool rations=meal==Meal.Ration,fish=meal==Meal.GrilledFish;Item first=fish?Item.Fish:Item.Berry;int firstQuantity=fish?1:rations?3:2;if(Pack.Quantity(first)<firstQuantity||(!rations&&Wood<1)){SetMessage("烹饪材料不足。");Emit(GameEventType.InventoryRejected,Player,new PointF(),null);return;}
   // Rations yield 2 and use no second ingredient; the other meals yield 1 and consume 1 wood.
   Item second=fish?Item.GrilledFish:rations?Item.Ration:Item.Soup;if(!Pack.Exchange(first,firstQuantity,second,rations?2:1,rations?Item.Empty:Item.Wood,1)){BackpackFull();return;}
   string text=fish?"烤河鱼 +1 · 回复 25 点生命":rations?"果干口粮 +2 · 每份回复 20 点生命":"野果热汤 +1 · 回复 30 点生命";SetMessage(text);Emit(GameEventType.MealCooked,fire.Center,new PointF(),text); }
 }
}
