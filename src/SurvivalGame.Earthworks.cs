/*
 * Controls the terrain tools for digging, filling and placing stone blocks. `EarthReason` holds
 * every rule and returns null when an edit is allowed. `ApplyEarthTool` edits only after that
 * returns null, so each switch branch can assume its preconditions. Digging adds to `LooseSoil`
 * and filling spends it, so soil moves between cells as a counter. Every edit recalculates farm
 * irrigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SelreVio.Standalone
{
    partial class SurvivalGame
    {
        internal EarthMode EarthTool {
            get;
            private set;
        }
        internal int LooseSoil {
            get;
            private set;
        }
        /// <summary>
        /// Terrain work needs a live player on open ground, outside vehicles, water, dialogue and
        /// any interior.
        /// </summary>
        internal bool TerrainWorkReady {
            get {
                return Health > 0 && !IsDialogueOpen && !Indoors && !InRailStation && !Underground && !OnTram && !MetroInterior && !CoachSeated && !RaftActive && !OnFrontierVehicle && !Swimming;
            }
        }
        internal void SetEarthTool (EarthMode tool)
        {
            // Putting the tool away is always allowed; picking one up needs firm ground.
            if (tool != EarthMode.Off && !TerrainWorkReady) {
                SetMessage ("请在地面站稳后施工。");
                return ;
            }
            EarthTool = tool;CancelPlacement ();
            if (tool == EarthMode.Off) SetMessage ("已收起地形工具。");
        }
        internal string EarthHint {
            get {
                switch (EarthTool) {
                    case EarthMode.Dig:
                        return "开挖 · 相邻河水会流进连通沟槽";
                    case EarthMode.Fill:
                        return "填方 · 消耗 1 份土，可堵水";
                    case EarthMode.Block:
                        return "方块 · 消耗 1 石料，放置后可阻挡通行";
                    default:
                        return "地形工具";
                }
            }
        }
        /// <summary>
        /// Checks run from general to tool-specific; the first failure returns its message.
        /// </summary>
        internal string EarthReason (Point cell)
        {
            if (!TerrainWorkReady) return "请在地面站稳后施工。";
            // The target must be a known ground cell within 4 cells (16 squared).
            Terrain terrain;if (!(Map.TryGround (cell,out terrain)&&DistanceSquared (Player,World.Middle (cell)) <= 4 * 4)) return "请靠近目标格。";
            if (!Map.CanRecordEarth (cell)) return "本档施工格已达到上限。";
            HouseSite house;
            if (VillageMap.HouseAt (World.Middle (cell),.34f) !=null||VillageMap.TryHouse (cell,out house)||RailDistrict.TrackClearance (cell)||terrain==Terrain.Bridge||ExpansionSites.Bridge (cell)||cell==VillageMap.Tower||cell==RiverDistrict.FallenLog||cell==ExpansionSites.MineGate||cell==ExpansionSites.CityGrate||StoryTrail.IsStorySite (cell)||VillageMap.Signs.ContainsKey (cell)||Array.IndexOf (SouthDistrict.Stops,cell)>=0||Array.IndexOf (RiverDistrict.Boards,cell)>=0||CoachRoutes.IsStop (cell)||ImportantFrontierCell (cell)) return "这格属于建筑、交通设施或任务点。";
            if (Map.HasTree (cell)||Map.TryResource (cell,out Item resource)||Map.TryBuilding (cell,out Construction claim)) return "先清理树木、资源或建造物。";
            // A raycast that stops on another cell means something blocks the line of sight; a hit
            // on the target itself is allowed.
            Point? hit=Raycast (Player,World.Middle (cell),4);if(hit.HasValue&&hit.Value!=cell)return "中间有遮挡。";EarthTile current=Map.EarthAt (cell);
            if (EarthTool==EarthMode.Dig) {
                // Digging out a block returns a stone, so the pack needs room for it.
                if ((current&EarthTile.Block)!=0)return Pack.CanAdd (Item.Stone,1)?null:"背包放不下回收的石料。";
                // A cell with no edits still counts as already low if it is natural water.
                if ((current&EarthTile.Trench)!=0||(terrain==Terrain.Water&&(byte)current==0))return "这格已经挖低，或原本就是深水。";
                // Loose soil is capped at 999.
                if (LooseSoil<999)return null;return "土方已满，请先填方。";
            }
            // Fill and block refuse any cell that already has a block.
            if ((current & EarthTile.Block) != 0) return "先挖掉已有方块。";
            if (EarthTool==EarthMode.Fill) { if ((current&EarthTile.Fill)==0) return LooseSoil > 0 ? null : "没有土方，先挖一格地面。";return "这格已经填平。"; }
            // The cell, grown by 0.27 on each side, must not contain the player's position.
            if (EarthTool==EarthMode.Block) { if (Map.DeepWater (terrain)) return "先填平水格，再放方块。";if (Player.X>cell.X-.27f&&Player.X<cell.X+1.27f&&Player.Y>cell.Y-.27f&&Player.Y<cell.Y+1.27f)return "不能把方块放在脚下。";return Pack.Quantity (Item.Stone) > 0 ? null : "背包里没有石料。"; }
            return "请先选择施工工具。";
        }
        internal void ApplyEarthTool (Point cell)
        {
            string reason=EarthReason (cell);if (reason!=null){SetMessage (reason);return; }
            EarthTile current=Map.EarthAt (cell);
            switch (EarthTool) {
                case EarthMode.Dig:
                    // Digging a filled cell returns it to Base instead of cutting a trench, so
                    // filling and then digging leaves the ground level and keeps the soil count
                    // balanced.
                    if ((current & EarthTile.Block) != 0){Pack.TryAdd (Item.Stone,1);Map.EditEarth (cell,current&~EarthTile.Block);SetMessage ("已拆除方块，回收 1 石料。");}
                    else {bool filled=(current & EarthTile.Fill)!=0;LooseSoil++;Map.EditEarth (cell,filled?EarthTile.Base:EarthTile.Trench);Terrain after;SetMessage (Map.EarthGround (cell,out after)&&after==Terrain.Water ? "河水已流入这段沟渠。" : "挖掘完成，获得 1 份土。");}
                    break;
                // Soil is always above zero here, because EarthReason already checked it. A trench
                // is filled back to Base, so digging and filling keep the soil count balanced.
                case EarthMode.Fill:LooseSoil--;Map.EditEarth (cell,(current & EarthTile.Trench)!=0?EarthTile.Base:EarthTile.Fill);SetMessage ("地面已填平，连通水渠已重新计算。");break;
                // The block flag is added to the existing flags instead of replacing them.
                case EarthMode.Block:Pack.TrySpend (Item.Stone,1);Map.EditEarth (cell,current|EarthTile.Block);SetMessage ("石方块已放置。");break;
            }
            // Any change can reroute water, so irrigation is rebuilt after every edit.
            RefreshFarmIrrigation ();
            Emit (GameEventType.HarvestSwing,Player,Normalize (new PointF (cell.X+.5f-Player.X,cell.Y+.5f-Player.Y)),null);
        }
    }
}
