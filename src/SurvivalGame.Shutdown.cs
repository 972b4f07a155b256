/*
 * Holds the expansion story state (shutdown, mine shortcut, den tracking, village bridge and rest
 * level) and routes the player's interactions with it. InteractExpansion tries the city and
 * field-story handlers first, then the mine, bridge and den steps by where the player stands. Each
 * step advances a counter that other members read, as MineWork drives MineTarget and MineOrder.
 * FollowJob, RefreshJob and MarkManualRoute keep the tracked job and the route in step, and
 * MoveToPortal teleports the player and reapplies the route. WriteExpansion and ReadExpansion
 * store the counters as bytes in the same order.
 */
using System;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    sealed partial class SurvivalGame
    {
        internal int Shutdown{get;private set;}
        internal int MineWork{get;private set;}
        internal bool DenStarted{get;private set;}
        internal int DenProgress{get;private set;}
        internal int VillageBridge{get;private set;}
        internal int RestLevel{get;private set;}
        internal int FactoryPriority{get;private set;}
        /// <summary>
        /// True while the player's cell lies inside the mine area; many interactions branch on it.
        /// </summary>
        internal bool Underground=>ExpansionSites.Mine.Contains(World.Cell(Player));
        /// <summary>
        /// Shutdown values 1 through 5 count as stopped; 0, 6 and 7 do not.
        /// </summary>
        internal bool CanneryStopped=>Shutdown>0&&Shutdown<6;
        internal bool MineOpen=>MineWork>=3;
        internal TrackedJob Tracked{get;private set;}=TrackedJob.None;
        internal string ShutdownOrder=>CityOrder;
        internal Point ShutdownTarget=>CityTarget;
        /// <summary>
        /// Underground, the target follows MineWork: 1 gives the valve, 2 the winch and anything
        /// else the tunnel exit. Above ground it is always the mine gate.
        /// </summary>
        internal Point MineTarget
        {
            get
            {
                if(Underground)return MineWork==1?ExpansionSites.Valve:MineWork==2?ExpansionSites.Winch:ExpansionSites.TunnelExit;
                return ExpansionSites.MineGate;
            }
        }
        internal string MineOrder
        {
            get
            {
                switch(MineWork)
                {
                    case 0:return "到剑麻坡西侧找旧矿口。";
                    case 1:return "进入矿区，沿主巷找到水闸阀门。";
                    case 2:return "游过地下水道，带 2 绳索修好出井绞盘。";
                    case 3:return "使用升降台出井，打通通往锦河城的捷径。";
                    default:return "矿口与锦河城之间的地下捷径已开通。";
                }
            }
        }
        /// <summary>
        /// Tracking None clears the route; any other job routes to its JobTarget.
        /// </summary>
        internal void FollowJob(TrackedJob job)
        {
            Tracked=job;
            Point?target=job==TrackedJob.None?default(Point?):JobTarget(job);
            SetRoute(target);
        }
        /// <summary>
        /// Looks up the tracked job's target again and resets the route only if it has changed.
        /// </summary>
        void RefreshJob()
        {
            if(Tracked==TrackedJob.None)return;
            Point?target=JobTarget(Tracked);
            if(target!=RouteTarget)SetRoute(target);
        }
        /// <summary>
        /// A manual route drops job tracking, so RefreshJob and MoveToPortal no longer replace it.
        /// </summary>
        internal void MarkManualRoute(Point? target)
        {
            Tracked=TrackedJob.None;
            SetRoute(target);
        }
        bool ExpansionCounter(HouseSite house)
        {
            if(CityCounter(house))return true;
            // House 34 and any house with rail goods count as shop counters.
            if(house.Id==34||RailDistrict.Goods(house.Id)!=null)
            {
                Emit(GameEventType.ShopOpened,Player);return true;
            }
            return false;
        }
        bool InteractExpansion()
        {
            if(CityInteraction()||FieldStoryInteraction())return true;
            if(Underground)
            {
                if(OpenMinePass())return true;
                if(Near(ExpansionSites.Gallery,1.25f))
                {
                    MoveToPortal(ExpansionSites.MineGate);return true;
                }
                // MineWork goes from 1 to 2 at the valve, from 2 to 3 at the winch for two rope,
                // and to 4 the first time the tunnel exit is used.
                if(MineWork==1&&Near(ExpansionSites.Valve,1.45f))
                {
                    MineWork=2;StoryNote("转开旧阀门，冷却水重新流向锦河。游到南巷另一边修绞盘。");return true;
                }
                if(MineWork==2&&Near(ExpansionSites.Winch,1.5f))
                {
                    if(!Pack.TrySpend(Item.Rope,2))
                    {SetMessage("绞盘需要两捆绳索。可回矿口准备，也可打开背包制作。");return true;}
                    MineWork=3;StoryNote("绞盘升起来了，前方升降台可以出井。");return true;
                }
                if(Near(ExpansionSites.TunnelExit,1.4f))
                {
                    if(!MineOpen){SetMessage("先修好绞盘才能出井。");return true;}
                    // The exit can be used again and again; only the first use at MineWork 3
                    // raises it to 4 and posts the note.
                    if(MineWork<4)
                    {MineWork=4;StoryNote("矿区和锦河之间的捷径开放。东侧矿巷还可以采铜矿和铁矿。");}
                    MoveToPortal(ExpansionSites.CityGrate);return true;
                }
                return false;
            }
            if(Near(ExpansionSites.MineGate,1.25f))
            {
                if(MineWork==0)
                {
                    // The first entry starts the mine job but does not take tracking away from the
                    // shutdown job.
                    MineWork=1;if(Tracked!=TrackedJob.Shutdown)FollowJob(TrackedJob.Mine);
                }
                MoveToPortal(ExpansionSites.Gallery);return true;
            }
            if(MineOpen&&Near(ExpansionSites.CityGrate,1.2f))
            {
                MoveToPortal(ExpansionSites.TunnelExit);return true;
            }
            // VillageBridge 0 takes the job; at 1 the bridge is built if 6 wood and 2 rope can be
            // spent together; at 2 the board no longer responds.
            if(Near(ExpansionSites.BridgeBoard,1.2f)&&VillageBridge<2)
            {
                if(VillageBridge==0)
                {VillageBridge=1;FollowJob(TrackedJob.Bridge);StoryNote("北岔工匠托你修复旧渡桥。需要 6 木材、2 绳索。");}
                else if(Pack.TrySpendPair(Item.Wood,6,Item.Rope,2))
                {
                    // The bridge geometry is rebuilt at once; ReadExpansion rebuilds it again on
                    // load from the counter.
                    VillageBridge=2;Map.RebuildVillageBridge();Credit(360);StoryNote("北岔旧渡桥已通。村民改走新桥，工匠给了三元六角。");
                }
                else SetMessage("还需要 6 木材和 2 绳索。");
                return true;
            }
            if(Near(ExpansionSites.Sighting,1.1f))
            {
                // Progress 0 starts the hunt, and 4 (den observed) pays out and moves to 5. Any
                // other value only reminds the player.
                if(DenProgress==0)
                {
                    DenStarted=true;FollowJob(TrackedJob.Den);StoryNote("巡林人发现几串兽迹。到北边第一处痕迹旁按追踪键。");
                }
                else if(DenProgress==4)
                {
                    DenProgress=5;Credit(425);StoryNote("巢穴位置已报告，巡林人将绕开北坡，夜间减少野兽靠近渡口。");
                }
                else SetMessage("沿地图上的痕迹继续找，记下巢穴的位置。");
                return true;
            }
            if(DenProgress==3&&Near(ExpansionSites.Den,1.5f))
            {
                // Observing at night without sneaking fails. If no beast is within a squared
                // distance of 15 of the den, one guard spawns beside it, already alerted to the
                // player, so repeated tries do not pile up guards.
                if(IsNight&&!Sneaking)
                {
                    if(!Beasts.Exists(b=>DistanceSquared(b.Position,World.Middle(ExpansionSites.Den))<15f))
                    {
                        PointF centre=World.Middle(ExpansionSites.Den);
                        var guard=new PointF(centre.X-0.8f,centre.Y-1.3f);
                        if(CanStand(guard,0.28f,false))
                        {
                            Beasts.Add(new Beast{Position=guard,PatrolCenter=centre,KnownTarget=Player,Alert=4f,Orbit=1f});Emit(GameEventType.BeastSpawned,guard);
                        }
                    }
                    SetMessage("巢穴里有动静。白天回来，或按住潜行键再观察。");return true;
                }
                DenProgress=4;StoryNote("记下巢穴的位置。回去向北岔巡林人报告。");return true;
            }
            return false;
        }
        bool TrackDen()
        {
            // Advances one mark when the player is within 2 of Tracks[DenProgress]. After the
            // third mark the next point is the den itself. The mark shows an arrow toward the next
            // point for 6 seconds.
            if(!DenStarted||DenProgress>=3||!Near(ExpansionSites.Tracks[DenProgress],2f))return false;
            Point mark=ExpansionSites.Tracks[DenProgress++];
            Point next=DenProgress<3?ExpansionSites.Tracks[DenProgress]:ExpansionSites.Den;
            var direction=Normalize(new PointF(next.X-mark.X,next.Y-mark.Y));
            ReadMark=new TrailMark(World.Middle(mark),direction,DenProgress==2,0f);
            ReadMarkUntil=PlayTime+6f;
            StoryNote(DenProgress==3?"兽迹钻进了北坡巢穴。到入口旁观察。":"辨认出新鲜兽迹。沿导航去下一处。",World.Middle(mark));
            return true;
        }
        /// <summary>
        /// Teleports the player, loads every pending area before going on, and clears all beasts
        /// and any placement in progress.
        /// </summary>
        void MoveToPortal(Point target)
        {
            Player=World.Middle(target);Map.Refresh(Player,PointF.Empty);
            while(Map.LoadPending)Map.LoadNextArea();
            Beasts.Clear();CancelPlacement();
            if(target==ExpansionSites.Gallery)
            {
                // At the gallery, mine gate and city grate the atlas origin is recentred 38 by 28
                // units up and left of the player; the tunnel exit keeps the current origin.
                AtlasOrigin=new PointF(Player.X-38,Player.Y-28);SetMessage(LampLit?"进入旧矿区 · 提灯照亮前方。":"旧矿里光线很暗，背包里的提灯可以照明。");
            }
            else if(target==ExpansionSites.MineGate||target==ExpansionSites.CityGrate)AtlasOrigin=new PointF(Player.X-38,Player.Y-28);
            Emit(GameEventType.AreaEntered,Player);
            // The route is reapplied after the move: the tracked job's target if there is one,
            // otherwise the manual route.
            if(Tracked!=TrackedJob.None)SetRoute(JobTarget(Tracked));
            else if(RouteTarget.HasValue)SetRoute(RouteTarget);
        }
        void WriteExpansion(BinaryWriter w)
        {
            w.Write((byte)Shutdown);w.Write((byte)MineWork);w.Write((byte)DenProgress);w.Write((byte)VillageBridge);
            w.Write((byte)RestLevel);w.Write((byte)FactoryPriority);w.Write((byte)Tracked);w.Write(Cents);w.Write((byte)CargoStage);w.Write((byte)CargoIndex);
            w.Write(SwimRoute);w.Write(DenStarted);RestChest.Write(w);
        }
        void ReadExpansion(BinaryReader r)
        {
            // Each counter is bounded on read to the highest value its logic uses, for example
            // MineWork 0..4 and DenProgress 0..5.
            Shutdown=SaveStore.ReadIntByte(r,7);MineWork=SaveStore.ReadIntByte(r,4);DenProgress=SaveStore.ReadIntByte(r,5);
            VillageBridge=SaveStore.ReadIntByte(r,2);RestLevel=SaveStore.ReadIntByte(r,2);FactoryPriority=SaveStore.ReadIntByte(r,2);
            Tracked=(TrackedJob)SaveStore.ReadIntByte(r,17);Cents=SaveStore.ReadInt(r,0,WalletCap);CargoStage=SaveStore.ReadIntByte(r,2);
            CargoIndex=SaveStore.ReadIntByte(r,Freight.Length-1);SwimRoute=r.ReadBoolean();DenStarted=r.ReadBoolean();RestChest.Read(r,false);
            if(VillageBridge==2)Map.RebuildVillageBridge();
        }
    }
}
