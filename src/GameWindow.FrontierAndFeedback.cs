/*
 * Draws the frontier layer of the isometric scene: wildlife, the terrain-tool cell outline, driven
 * vehicles, the rescue walker, camp workers and map dots. It also draws and hit-tests the frontier
 * facility panels, which come in rescue, earthworks, site index and per-desk forms. The labels
 * from FrontierActions and the clicks sent to Game.ActFrontier share one index, so the drawn list
 * and the clicked list must stay in the same order. StartGame swaps in a game and moves the event
 * subscriptions to it. OnFeedback and AdvanceVisuals then stamp animationClock times that banners,
 * facing, effect cues and the typed-out dialogue are measured against.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Sways each animal up to 8 px left or right on a sine of PlayTime*2.55, phase-shifted by
        /// habitat so neighbours move apart. Habitats 0 and 1 appear only by day, 2 only when the
        /// sky is not clear, and 3 only at night. Any other habitat value draws nothing.
        /// </summary>
        void DrawFrontierWildlife(Graphics g, PointF screen, int habitat)
        {
            float clock=Game.PlayTime*2.55f, x=screen.X+(float)Math.Sin(clock+habitat)*8f, y=screen.Y-4;
            // Lifts the sprite 14 to 22 px above its anchor (18 plus or minus 4 from the cosine),
            // so it bobs in the air instead of standing on the ground.
            if(habitat==0 && !Game.IsNight){ y-=18+(float)Math.Cos(clock)*4; g.FillRectangle(BrushOf(0x66483E), x-6, y+2, 14, 4); g.FillRectangle(BrushOf(0xDDBA7A), x, y, 7, 6); g.FillRectangle(BrushOf(0xE7DAAE), x+6, y+3, 4, 2); }
            if(habitat==1 && !Game.IsNight){ g.FillRectangle(BrushOf(0x3A4937), x-7, y, 14, 7); g.FillRectangle(BrushOf(0x829466), x-4, y-2, 9, 5); g.FillRectangle(BrushOf(0xB1AA71), x+6, y+2, 4, 4); }
            // Max(0,cos) keeps only the upper half of the wave. The sprite rests on the ground for
            // half of each cycle and hops up to 8 px for the other half.
            if(habitat==2 && Game.Sky!=Weather.Clear){ y-=(float)Math.Max(0,Math.Cos(clock))*8; g.FillRectangle(BrushOf(0x67945C), x-6, y, 12, 6); g.FillRectangle(BrushOf(0xE0CA82), x+3, y-2, 3, 3); }
            // Five 3×3 dots placed 4 px apart, alternating two colours, each bobbing on its own
            // phase (clock+sparkle) so they do not rise together.
            if(habitat==3 && Game.IsNight) for(int sparkle=0; sparkle<5; sparkle++) g.FillRectangle(BrushOf(sparkle%2==0?0xF5D986:0xADA46A), x+sparkle*4-6, y-12-(float)Math.Sin(clock+sparkle)*8, 3, 3);
        }
        /// <summary>
        /// Outlines the map cell under the cursor while a terrain tool is active. The outline
        /// colour depends on whether Game.EarthReason returns null for that cell.
        /// </summary>
        void DrawEarthPreview(Graphics g)
        {
            // Skips the outline when the cursor is over the header, toolbar, minimap or wallet, or
            // when any overlay is open. A click there goes to the UI, not the terrain.
            if(Game.EarthTool==EarthMode.Off || overlay!=Overlay.None || !(Game.TerrainWorkReady && ClientRectangle.Contains(mouse) && !Header().Contains(mouse) && !Toolbar().Contains(mouse) && !MiniFrame().Contains(mouse) && !WalletArea.Contains(mouse))) return;
            // The cursor is snapped to a whole cell and the cell's centre is projected back. That
            // makes the diamond sit on the tile grid instead of following the raw mouse point.
            // SetDiamond fills the shared diamond polygon drawn below.
            Point cell=World.Cell(Unproject(mouse)); SetDiamond(Project(World.Middle(cell)));
            using(Pen encircle=new Pen(Artwork.ColorOf(Game.EarthReason(World.Cell(Unproject(mouse)))==null?0xF0D27D:0xD67B67),2.5f)) g.DrawPolygon(encircle,diamond);
        }
        /// <summary>
        /// Queues the extra sprites for the frame's props list, so they are depth-sorted together
        /// with the rest of the scene.
        /// </summary>
        void AddFrontierActors()
        {
            // DrivenVehicle holds a single value, so at most one of these three vehicle sprites is
            // added, always at the player's position.
            if(Game.DrivenVehicle==FrontierVehicle.Freight) props.Add(new Prop(Project(Game.Player),art.Tram(Game.VehicleHeading),null,1,0,false,null,null));
            if(Game.DrivenVehicle==FrontierVehicle.MineCart) props.Add(new Prop(Project(Game.Player),art.OreCart,null,1,0,false,null,null));
            if(Game.DrivenVehicle==FrontierVehicle.Ferry) props.Add(new Prop(Project(Game.Player),art.RaftSprite,null,1,0,false,null,null));
            Terrain ground;
            // The rescue walker shows only at stage 4 and only on a cell with ground. Its frame is
            // 1+((int)(PlayTime*4))%4, which cycles through frames 1 to 4 four times a second. For
            // example, PlayTime 2.6 gives 10, then 2, then frame 3.
            if(Game.RescueStage==4 && Game.Map.TryGround(World.Cell(Game.RescueWalker),out ground)) props.Add(new Prop(Project(Game.RescueWalker),art.Scout(Facing.South,1+(int)(Game.PlayTime*4)%4,false,false),null,1,0,false,null,null));
            // A negative CampPlot means no settlement has been chosen, so there are no workers to
            // place.
            if(Game.CampPlot<0) return;
            for(int role=0; role<3; role++)
            {
                // Roles 0, 1 and 2 use the masks 1, 2 and 4 in both CampResidents and CampWorks.
                int bit=1<<role;
                // A worker appears only when the role has both a resident and its building. Either
                // bit alone shows nobody.
                if((Game.CampResidents&bit)!=0 && (Game.CampWorks&bit)!=0)
                {
                    Point home=SurvivalGame.CampFixture(Game.CampPlot,role);
                    // The offset (0.5, 1.47) stands the villager mid-cell and near the front edge
                    // of the fixture's tile. Role 0 is the gardener, 1 the cook and 2 the artisan.
                    if(Game.Map.TryGround(home,out ground)) props.Add(new Prop(Project(new PointF(home.X+0.5f,home.Y+1.47f)),art.Villager(role==0?HouseRole.Medic:role==1?HouseRole.Kitchen:HouseRole.Carpenter),null,1,0,false,null,null));
                }
            }
        }
        /// <summary>
        /// Places a dot for every frontier site on the current level, in either the minimap or the
        /// full atlas depending on mini.
        /// </summary>
        void DrawFrontierMarkers(Graphics g, Rectangle field, PointF origin, int width, int height, bool mini)
        {
            foreach(var site in FrontierLocations.All)
            {
                // A site inside ExpansionSites.Mine is shown only underground, and any other site
                // only on the surface.
                if(ExpansionSites.Mine.Contains(site.Item2)!=Game.Underground) continue;
                PointF mark=ChartPoint(field,origin,World.Middle(site.Item2),width,height);
                // Dots whose rounded position falls outside the chart field are skipped. The
                // minimap uses the smaller radius.
                if(field.Contains(Point.Round(mark))) DrawMapDot(g,mark,0xE3C985,mini?2.1f:3.6f);
            }
        }
        /// <summary>
        /// Previous and next page buttons, 78×29 px, 49 px above the panel bottom. Offset 0 starts
        /// at Right-199 and offset 1 at Right-113. With Right=800 they sit at x=601 and x=687,
        /// leaving an 8 px gap.
        /// </summary>
        static Rectangle FrontierPageButton(Rectangle f, int offset)
        {
            return new Rectangle(f.Right-199+offset*86,f.Bottom-49,78,29);
        }
        string FrontierTitle()
        {
            switch(Game.Activity)
            {
                // At a desk, the title is the site's display name, taken from Item3 of its
                // location record.
                case ActivityKind.FrontierDesk: return FrontierLocations.Get(Game.FrontierDesk).Item3;
                case ActivityKind.FrontierEarth: return "地形施工";
                case ActivityKind.FrontierRescue: return "发现测量员";
                default: return "远征设施与委托";
            }
        }
        /// <summary>
        /// Draws one of four layouts chosen by Game.Activity. The button order in each layout must
        /// match the index arithmetic in ClickFrontierPanel.
        /// </summary>
        void DrawFrontierPanel(Graphics g, Rectangle f)
        {
            if(Game.Activity==ActivityKind.FrontierRescue)
            {
                // The three rescue buttons are indexes 0 to 2. The click handler passes index+1 to
                // ChooseFrontierRescue.
                Write(g,"测量员能走动，但脚受了伤。",labelFont,Gold,f.X+28,f.Y+72);
                DrawMenuButton(g,ActivityChoice(f,0),"慢慢护送他回救援哨");
                DrawMenuButton(g,ActivityChoice(f,1),"用草药处理伤处，再一起返回");
                DrawMenuButton(g,ActivityChoice(f,2),"让他留在这里，回哨站叫救援队");
                Write(g,packNotice,smallFont,Cream,f.X+28,f.Bottom-39);
                return;
            }
            if(Game.Activity==ActivityKind.FrontierEarth)
            {
                Write(g,"剩余土方 "+Game.LooseSoil+"   背包石料 "+Game.Pack.Quantity(Item.Stone),labelFont,Gold,f.X+28,f.Y+72);
                // Buttons 0 to 2 map to EarthMode values 1 to 3, and button 3 turns the tool off
                // (see ClickFrontierPanel).
                string[] tools={"挖掘地块 / 拆除方块 · 左键确认","填平水沟或浅水格 · 1 土方","放置石方块 · 1 石料","收起地形工具"};
                for(int index=0;index<tools.Length;index++) DrawMenuButton(g,ActivityChoice(f,index),tools[index]);
                g.DrawString("逐格挖出沟渠，与河道接通后水会流进所有连通的沟格。填方可以截断水流。",smallFont,BrushOf(Cream),new RectangleF(f.X+28,f.Bottom-115,f.Width-56,50));
                return;
            }
            if(Game.Activity==ActivityKind.FrontierIndex)
            {
                // The index shows six sites per page. With 14 sites, page 2 gives first=12 and
                // shown=2, so the next button is hidden.
                int first=frontierPage*6, shown=Math.Min(6,FrontierLocations.All.Length-first);
                for(int index=0;index<shown;index++)
                {
                    var site=FrontierLocations.All[first+index];
                    // The mine-cart site always shows a fixed underground hint instead of its
                    // Item4 location text.
                    string where=site.Item1==FrontierSite.MineCart?"矿洞里 · 从剑麻坡入口下矿":site.Item4;
                    DrawMenuButton(g,ActivityChoice(f,index),site.Item3+" · "+where);
                }
                Write(g,"点击定位 · 到地图标记处按交互键",smallFont,Gold,f.X+28,f.Bottom-43);
                if(frontierPage>0) DrawMenuButton(g,FrontierPageButton(f,0),"上一页");
                if(first+shown<FrontierLocations.All.Length) DrawMenuButton(g,FrontierPageButton(f,1),"下一页");
                return;
            }
            string[] actions=FrontierActions();
            string status;
            switch(Game.FrontierDesk)
            {
                case FrontierSite.Camp: case FrontierSite.RiversideCamp:
                    // The camp counts use only the low three bits, one per role; see CountBits.
                    status=FrontierLocations.Get(Game.FrontierDesk).Item4+"  已建设 "+CountBits(Game.CampWorks)+"/3 · 居民 "+CountBits(Game.CampResidents)+"/3"; break;
                case FrontierSite.Workshop:
                    // WorkshopState 2 means a batch is running. The remaining time is clamped at 0
                    // once WorkshopReadyAt has passed.
                    status=Game.WorkshopState!=2?"零件 "+Game.Parts+" · 通电或雇木工可提升速度。":"生产进度 · 剩余约 "+Math.Max(0,Game.WorkshopReadyAt-Game.FrontierMinutes)+" 游戏分钟"; break;
                case FrontierSite.Store:
                    status=Game.StoreRented?string.Format("货架 {0}/18 · 售价 {1} · 待结 {2}",Game.StoreStock,SurvivalGame.MoneyText(Game.StorePrice),SurvivalGame.MoneyText(Game.StorePayable)):"空置铺面，支付租金后开始营业。"; break;
                case FrontierSite.Smelter:
                    status="地面矿料 "+Game.LiftedOre+" · 现有零件 "+Game.Parts; break;
                case FrontierSite.Power:
                    status="可用零件 "+Game.Parts+" · 已接通 "+CountBits(Game.PowerGrid)+"/3"; break;
                case FrontierSite.FerryWest: case FrontierSite.FerryEast:
                    status="已建码头 "+CountBits(Game.DockWorks)+"/2 · 完成过河 "+Game.FerryTrips+" 次"; break;
                case FrontierSite.Post:
                    // MailRun is shifted right by one before counting, so bit 0 is left out and
                    // bits 1 to 3 count the delivered letters.
                    status="当前投递 "+CountBits(Game.MailRun>>1)+"/3 · 07:00–19:00 正常签收。"; break;
                default:
                    status=FrontierLocations.Get(Game.FrontierDesk).Item4; break;
            }
            Write(g,status,smallFont,Gold,f.X+28,f.Y+73);
            // Null entries leave a gap. The later buttons keep their slot, so their index still
            // matches Game.ActFrontier.
            for(int index=0;index<actions.Length;index++) if(actions[index]!=null) DrawMenuButton(g,ActivityChoice(f,index),actions[index]);
            Write(g,packNotice,smallFont,Cream,f.X+28,f.Bottom-39);
        }
        /// <summary>
        /// Counts the set bits among bits 0 to 2 only. For example, 6 gives 0+1+1=2, and any higher
        /// bits are ignored.
        /// </summary>
        static int CountBits(int value)
        {
            return (value&1)+((value>>1)&1)+((value>>2)&1);
        }
        /// <summary>
        /// Builds the button labels for the current desk. Each label's array position is the index
        /// that ClickFrontierPanel passes to Game.ActFrontier. The click handler calls this again
        /// to bound its loop, so the lengths always agree.
        /// </summary>
        string[] FrontierActions()
        {
            switch(Game.FrontierDesk)
            {
                case FrontierSite.Camp: case FrontierSite.RiversideCamp:
                    if(Game.CampPlot<0) return new[]{"选定本站为聚落"};
                    // CampPlot 0 belongs to Camp and 1 to RiversideCamp. The other desk of the
                    // pair only shows that the settlement is elsewhere.
                    if(Game.CampPlot!=(Game.FrontierDesk==FrontierSite.Camp?0:1)) return new[]{"聚落已在另一处选址"};
                    // Indexes 0 to 2 build, and 3 to 5 invite residents. Once the cook's bit (2)
                    // is set, slot 4 becomes the daily ration action.
                    return new[]{"建设水井 · 4 木材＋4 石料","建设厨房 · 6 木材＋2 石料","建设工棚 · 8 木材＋2 石料","邀请园丁 · 1 干粮",(Game.CampResidents&2)!=0?"向炊事员领取每日口粮":"邀请炊事员 · 1 干粮","邀请木工 · 1 干粮"};
                case FrontierSite.Farm:
                {
                    string[] rows=new string[FrontierLocations.Plots.Length];
                    for(int index=0;index<rows.Length;index++)
                    {
                        string seed=ItemName(SurvivalGame.CropItem(index)), step;
                        // There is one row per plot. Stage 0 offers sowing, 1 watering and 2
                        // waiting, and any higher stage offers the harvest.
                        switch(Game.CropStage(index))
                        {
                            case 0: step="播种 · 1 "+seed; break;
                            case 1: step="浇水"; break;
                            case 2: step="已浇水 · 生长中"; break;
                            default: step="收获 4 "+seed; break;
                        }
                        rows[index]="田垄 "+(index+1)+" · "+step;
                    }
                    return rows;
                }
                case FrontierSite.Workshop:
                    // WorkshopState 0 offers only the rental. Any other state lists five actions,
                    // whose labels change with the worker and machine flags.
                    if(Game.WorkshopState!=0) return new[]{Game.WorkshopState==2?"查看进度 / 结算订单":"车间可接单","接工装批次 · 5 木材＋2 帆布",Game.WorkshopWorker?"工坊雇员已到岗":"雇用工坊木工 · 3.40 元","接矿务备件批次 · 2 零件＋2 绳索",Game.WorkshopMachine?"传动台已安装":"安装传动台 · 2 零件＋4 木材"};
                    return new[]{"租车间 · 8.50 元"};
                case FrontierSite.Smelter:
                    return new[]{"冶炼 · 2 箱运出矿，或 1 铜矿＋1 铁矿"};
                case FrontierSite.FerryWest: case FrontierSite.FerryEast:
                    return new[]{"建造本岸码头 · 4 木材＋1 绳索","掌舵渡河","接载客委托 · 抵岸收取 3.90 元"};
                case FrontierSite.Post:
                    // Slot 0 switches between collecting and settling depending on whether MailRun
                    // is zero. Slots 1 to 3 locate each mail address.
                    return new[]{Game.MailRun==0?"领取一袋信件":"结算已投递的信件","定位 · "+FrontierLocations.MailNames[0],"定位 · "+FrontierLocations.MailNames[1],"定位 · "+FrontierLocations.MailNames[2]};
                case FrontierSite.Rescue:
                    return new[]{Game.RescueStage==0?"领取测量员失踪报告":"报告救援进度 / 结算"};
                case FrontierSite.Nature:
                {
                    string[] shots=new string[5], times={" · 白天拍摄"," · 白天拍摄"," · 雨天拍摄"," · 夜间拍摄"};
                    // << binds tighter than &, so this tests bit index of NatureLog. Habitats 0 to
                    // 3 pair with the time-of-day suffixes in times, and slot 4 is the submit
                    // action.
                    for(int index=0;index<4;index++) shots[index]=((Game.NatureLog&1<<index)!=0?"已记录 · ":"定位 · ")+FrontierLocations.HabitatNames[index]+times[index];
                    shots[4]="提交图鉴 · 每条新记录 2.30 元";
                    return shots;
                }
                case FrontierSite.Toolsmith:
                {
                    string[] repairs=new string[6], tools={"伐木斧","工匠石镐","随身提灯"}, upgrades={"加固斧柄","加固矿镐尖","更换耐冲击灯罩"};
                    for(int index=0;index<3;index++)
                    {
                        // Slots 0 to 2 repair the three tools. A tool at 0% health is labelled as
                        // a free emergency repair.
                        repairs[index]="维修"+tools[index]+" · "+Game.ToolHealth(index)+"%"+(Game.ToolHealth(index)==0?" · 免费应急":" · 2 石料");
                        // Slots 3 to 5 reinforce the same tools in the same order.
                        repairs[3+index]=Game.Reinforced(index)?tools[index]+" · 已强化":upgrades[index]+" · 2 零件";
                    }
                    return repairs;
                }
                case FrontierSite.Store:
                    if(!Game.StoreRented) return new[]{"租下铺面 · 9.60 元"};
                    return new[]{"上架 1 "+ItemName(SurvivalGame.StoreGoods[Game.StoreGoodIndex]),"更改零售价","领取累计营业收入","切换上架品类"};
                case FrontierSite.Neighbors:
                    return new[]{"帮红土杂货商 · 2 野浆果 · "+Game.FriendScore(0)+"/3","帮北岔向导 · 2 干粮 · "+Game.FriendScore(1)+"/3","帮河东木匠 · 2 木材 · "+Game.FriendScore(2)+"/3"};
                case FrontierSite.Power:
                    // Bits 1, 2 and 4 of PowerGrid are the three buildings that can take power,
                    // matching the 0 to 3 count in the Power status.
                    return new[]{"修复发电机 · 3 零件＋3 木材","诊所供电"+((Game.PowerGrid&1)!=0?" · 已通电":""),"工坊供电"+((Game.PowerGrid&2)!=0?" · 已通电":""),"站台供电"+((Game.PowerGrid&4)!=0?" · 已通电":"")};
                case FrontierSite.Freight:
                    return new[]{"装货并进入驾驶室 · 2 木材 · 去"+Game.FreightTarget};
                case FrontierSite.MineCart:
                    return new[]{Game.MineRailBuilt?"装入 2 份同类矿石，开矿车出井":"铺设矿车轨道 · 2 木材＋1 绳索"};
                case FrontierSite.Clinic:
                    return new[]{"恢复最多 35 生命 · 0.70 元"};
                default:
                    // Desks with no entry get no buttons, and the click loop below never runs for
                    // them.
                    return Array.Empty<string>();
            }
        }
        /// <summary>
        /// Repeats the drawing layouts as hit tests. Rescue choices go in as 1 to 3, and the panel
        /// closes only when RescuePlan becomes nonzero; otherwise the game message appears in the
        /// panel. An index click on the mine cart while above ground routes to the mine gate
        /// instead. The atlas is then centred by putting the target 38 cells from the left and half
        /// of MapHeight from the top, clamped by BoundedMap. Desk clicks close the panel once the
        /// player is on a frontier vehicle.
        /// </summary>
        void ClickFrontierPanel(Rectangle f,Point mousePoint)
        {if(Game.Activity==ActivityKind.FrontierRescue){for(int index=0;index<3;index++)if(ActivityChoice(f,index).Contains(mousePoint)){Game.ChooseFrontierRescue(index+1);if(Game.RescuePlan!=0)SetOverlay(Overlay.None);else packNotice=Game.Message;return;}return;}if(Game.Activity==ActivityKind.FrontierIndex){int first=frontierPage*6;if(FrontierPageButton(f,0).Contains(mousePoint)&&frontierPage>0)frontierPage--;else if(FrontierPageButton(f,1).Contains(mousePoint)&&first+6<FrontierLocations.All.Length)frontierPage++;else for(int index=0;index<6&&first+index<FrontierLocations.All.Length;index++)if(ActivityChoice(f,index).Contains(mousePoint)){var site=FrontierLocations.All[first+index];Point target=site.Item1==FrontierSite.MineCart&&!Game.Underground?ExpansionSites.MineGate:site.Item2;Game.MarkManualRoute(target);SetOverlay(Overlay.Map);Game.AtlasOrigin=BoundedMap(target.X-38f,target.Y-MapHeight/2f);return;}return;}if(Game.Activity==ActivityKind.FrontierEarth){for(int index=0;index<4;index++)if(ActivityChoice(f,index).Contains(mousePoint)){Game.SetEarthTool(index==3?EarthMode.Off:(EarthMode)(index+1));SetOverlay(Overlay.None);return;}return;}for(int index=0;index<FrontierActions().Length;index++)if(ActivityChoice(f,index).Contains(mousePoint)){Game.ActFrontier(index);if(Game.OnFrontierVehicle)SetOverlay(Overlay.None);else packNotice=Game.Message;return;}}
        /// <summary>
        /// Moves both event subscriptions from the old game to the new one, so an abandoned game
        /// can no longer drive this window. A null argument starts a fresh game.
        /// </summary>
        void StartGame(SurvivalGame saved)
        {
            if(Game!=null){ Game.Feedback-=OnFeedback; Game.DawnCheckpoint-=SaveAtDawn; }
            Game=saved??new SurvivalGame();
            Game.Feedback+=OnFeedback; Game.DawnCheckpoint+=SaveAtDawn;
            // The minimap texture is disposed and cleared so it is rebuilt for the new map.
            SetOverlay(Overlay.None); selectedSlot=-1; miniTexture?.Dispose(); miniTexture=null; focusedTask=null; effects.Clear();
            facing=Facing.South; moving=false; walkDistance=0; sceneStartedAt=animationClock;
            // Stamping these times 10 seconds in the past makes every "time since" check start out
            // expired. That way no banner, hurt flash or dialogue fade carries over into the new
            // game.
            bannerAt=hurtAt=downAt=gestureAt=animationClock-10;
            dialogueOpenedAt=dialogueClosedAt=questChangedAt=selectedAt=areaChangedAt=animationClock-10;
            previousMessage="";
            // Runs after the subscriptions are in place, so the loaded event reaches OnFeedback
            // and shows up as a cue.
            if(saved!=null) Game.ReportCheckpoint(GameEventType.CheckpointLoaded);
        }
        void SaveAtDawn()
        {
            // Without an active slot, the && short-circuits and reports a failed save without
            // writing.
            Game.ReportCheckpoint(activeSlot>=0 && profiles.Write(activeSlot,Game)?GameEventType.CheckpointSaved:GameEventType.CheckpointFailed);
        }
        PointF VisualPlayerPosition()
        {
            // The checks run in priority order: inside a vehicle cabin, then a metro station, then
            // a rail station, then indoors, and otherwise the overworld position.
            if((Game.OnTram||Game.OnMetro) && !Game.CabinOutside) return Game.CabinWalker;
            if(Game.InMetroStation) return Game.MetroWalker;
            if(Game.InRailStation) return Game.StationWalker;
            return Game.Indoors?Game.IndoorPosition:Game.Player;
        }
        internal void AdvanceVisuals(float delta,PointF previousPlayer)
        {
            // Cues are dropped once their age reaches their Duration.
            animationClock+=delta; TickMetroMusic(); effects.RemoveAll(effect=>animationClock-effect.Started>=effect.Duration);
            // Any travel above 0.0001 counts as walking, which feeds walkDistance and the step
            // animation.
            PointF current=VisualPlayerPosition(); float traveled=(float)Math.Sqrt(SurvivalGame.DistanceSquared(previousPlayer,current)); Footsteps(traveled); moving=traveled>.0001f;
            if(moving)
            {
                walkDistance+=traveled;
                // Interiors and cabins are drawn without the isometric skew, so facing comes
                // straight from the larger world axis.
                if(Game.Indoors || Game.InMetroStation || Game.InRailStation || ((Game.OnTram||Game.OnMetro) && !Game.CabinOutside))
                {
                    float deltaX=current.X-previousPlayer.X,deltaY=current.Y-previousPlayer.Y;
                    // Inside a tram or metro cabin the axes are swapped before choosing a facing.
                    // For example, a delta of (0.3, -0.1) indoors faces East, but in a cabin it
                    // becomes (-0.1, 0.3) and faces South.
                    if(Game.OnTram||Game.OnMetro){float swap=deltaX;deltaX=deltaY;deltaY=swap;}
                    facing=Math.Abs(deltaX)>Math.Abs(deltaY)?(deltaX<0?Facing.West:Facing.East):(deltaY<0?Facing.North:Facing.South);
                }
                else Face(new PointF(current.X+current.X-previousPlayer.X,current.Y+current.Y-previousPlayer.Y));
            }
            if(Game.Message!=previousMessage){previousMessage=Game.Message;messageAt=animationClock;}
        }
        /// <summary>
        /// Turns the player toward a world point by the dominant screen axis. A zero direction
        /// leaves the facing unchanged.
        /// </summary>
        void Face(PointF point)
        {
            PointF direction=ScreenDirection(new PointF(point.X-Game.Player.X,point.Y-Game.Player.Y));
            if(direction==PointF.Empty) return;
            // Scaling Y by HalfWidth/HalfHeight compares the two axes in tile proportions, so a
            // diagonal along the diamond's edge splits evenly.
            float scaledY=direction.Y*HalfWidth/HalfHeight;
            facing=Math.Abs(direction.X)>Math.Abs(scaledY)?(direction.X<0?Facing.West:Facing.East):(scaledY<0?Facing.North:Facing.South);
        }
        /// <summary>
        /// Projects a world offset onto the isometric screen and normalises it. For example, world
        /// (1,0) becomes (HalfWidth, HalfHeight), pointing down and to the right.
        /// </summary>
        static PointF ScreenDirection(PointF world) { return SurvivalGame.Normalize(new PointF((world.X-world.Y)*HalfWidth,(world.X+world.Y)*HalfHeight)); }
        /// <summary>
        /// Plays a sound for every event first. Cases that return only stamp a time or open an
        /// overlay. Cases that break, and unlisted types, also stamp the message time and add a
        /// timed effect cue.
        /// </summary>
        void OnFeedback(GameEvent gameEvent)
        {
            SoundEvent(gameEvent);
            switch(gameEvent.Type)
            {
                case GameEventType.AreaEntered: areaChangedAt=animationClock;return;case GameEventType.ConstructionSelected: selectedAt=animationClock;return;
                case GameEventType.EnteredHouse: case GameEventType.LeftHouse: sceneStartedAt=animationClock;return;
                case GameEventType.WeatherChanged: Banner(gameEvent.Text,0xC8DADC,false);return;
                case GameEventType.TowerDiscovered: Banner("北岔瞭望台 · 已接修复任务",Gold,true);break;case GameEventType.TowerRepaired: Banner("瞭望台已点亮 · 林间捷径已标出",0xFFD38B,true);break;case GameEventType.DeliveryAccepted: Banner("雨夜送药 · 前往河东旅店",Gold,true);break;case GameEventType.DeliveryFinished: Banner("药已送达 · 获得储物箱图纸",0xFFD38B,true);break;case GameEventType.RelicClue: Banner("测绘线索已收入旅行日记",Gold,true);break;
                case GameEventType.MetroOpened: SetOverlay(Overlay.Metro);return;
                case GameEventType.ActivityOpened: ResetMetroActivity(); SetOverlay(Overlay.Activities);return;
                case GameEventType.TramOpened: SetOverlay(Overlay.Tram);return;
                case GameEventType.ShopOpened: SetOverlay(Overlay.Shop);return;case GameEventType.FieldDecision: SetOverlay(Overlay.FieldDecision);return;case GameEventType.CityDecision: SetOverlay(Overlay.CityDecision);return;case GameEventType.ChestOpened: SetOverlay(Overlay.Chest);return;case GameEventType.CoachOpened: SetOverlay(Overlay.Coach);return;case GameEventType.InspectionOpened: SetOverlay(Overlay.Inspection);return;case GameEventType.BoardOpened: SetOverlay(Overlay.RoadBoard);return;case GameEventType.RestOpened: SetOverlay(Overlay.RestHouse);return;
                case GameEventType.DialogueOpened: dialogueOpenedAt=lineStartedAt=animationClock;revealLine=false;break;
                case GameEventType.DialogueLine: lineStartedAt=animationClock;revealLine=false;return;
                case GameEventType.DialogueClosed: dialogueClosedAt=animationClock;return;
                case GameEventType.QuestAccepted: Banner("任务开启 · 在天黑前点燃篝火",Gold,true);break;
                case GameEventType.QuestWaiting: Banner("天亮后开始任务",Gold,true);break;
                case GameEventType.QuestCompleted: Banner("探索完成 · 已发现河东营地",0xF4CE82,true);break;
                case GameEventType.CampEstablished: Banner("营地已建立 · 守过第一夜",Gold,true);break;
                case GameEventType.DawnReached: Banner("守过第一夜 · 回红土村见村长",0xF6D79A,true);break;
                case GameEventType.RewardReceived: Banner("领赏完成 · 前往河东营地",0xF4CE82,true);break;
                case GameEventType.QuestFailed: Banner("任务超时 · 天色已暗",0xE0A07E,true);break;
                case GameEventType.VillageDiscovered: Banner(gameEvent.Text+" · 已发现",0xF4CE82,false);break;
                case GameEventType.HouseService: Banner(gameEvent.Text,Gold,false);break;
                case GameEventType.Sunrise: Banner("天亮了",0xF6D79A,false);return;
                case GameEventType.Sunset: Banner("入夜 · 林中出现野兽",0xC1B9DF,false);return;
                case GameEventType.HarvestSwing:case GameEventType.ConstructionPlaced: case GameEventType.PlayerHit: case GameEventType.FireFed:
                    // The event's world direction is stored in screen space, so the swing or
                    // recoil animation points the same way on screen.
                    gesture=gameEvent.Type; gestureAt=animationClock; gestureVector=ScreenDirection(gameEvent.Direction);
                    if(gesture==GameEventType.PlayerHit) hurtAt=animationClock;
                    break;
                case GameEventType.PlayerDown: downAt=animationClock;break;
            }
            if(Game.Message.Length>0) messageAt=animationClock;
            // The cue list is capped at 36, and the oldest cue is dropped first.
            if(effects.Count==36) effects.RemoveAt(0);
            effects.Add(new Cue(gameEvent,animationClock,Duration(gameEvent.Type)));
        }
        /// <summary>
        /// Sets how many seconds each cue stays in effects. Unlisted types get 0.66 s.
        /// </summary>
        static float Duration(GameEventType type)
        {
            switch(type)
            {
                case GameEventType.HarvestSwing: return .32f;case GameEventType.TreeChopped: return 1.02f;case GameEventType.ConstructionPlaced: return .82f;case GameEventType.BeastDeparted: return .7f;case GameEventType.BeastAttack: return .45f;case GameEventType.PlayerDown: return 1.25f;case GameEventType.QuestCompleted: return 1.4f;case GameEventType.RevolverFired:return .2f;case GameEventType.HarvestMissed:case GameEventType.ConstructionSelected: case GameEventType.ConstructionRejected: case GameEventType.BeastSpawned:case GameEventType.PlayerHit:default:return .66f;
            }
        }
        void Banner(string text,int color,bool quest)
        {
            // Quest banners also stamp questChangedAt, so the quest display can react separately
            // from the banner itself.
            bannerText=text;bannerColor=color;bannerAt=animationClock;if(quest)questChangedAt=animationClock;
        }
        /// <summary>
        /// Stays true for 0.24 s after closing, so the dialogue box can fade out.
        /// </summary>
        bool DialogueVisible { get { return Game.IsDialogueOpen || animationClock-dialogueClosedAt<.24f; } }
        /// <summary>
        /// Types at 32 characters per second. Setting revealLine ends typing at once.
        /// </summary>
        bool IsLineTyping { get { return Game.IsDialogueOpen && !revealLine && (animationClock-lineStartedAt)*32f<Game.DialogueText.Length; } }
        /// <summary>
        /// The visible length is clamped to 0 through line.Length. For example, 0.5 s into a
        /// 40-character line shows 16 characters.
        /// </summary>
        string VisibleLine() { string line=Game.DialogueText;if(!IsLineTyping) return line;return line.Substring(0,(int)Math.Max(0,Math.Min(line.Length,(animationClock-lineStartedAt)*32f)));}
    }
}
