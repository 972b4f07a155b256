/*
 * Runs the roadside jobs, the guide search, the carpenter escort and fishing, and reads and writes
 * the whole save snapshot. ActOnJob moves the board job chosen by BoardIndex from Available to
 * Active, then Ready, then Complete. InspectGuideTracks and UpdateRoadLife move the guide search
 * and the escort forward, and FollowRoadTraveler steps each companion toward the player every
 * frame. Fishing is a cast, bite and reel cycle held in FishingSpot, FishingBiteAt and
 * FishingEndsAt, which ToggleFishing and UpdateRoadLife share. WriteSnapshot and ReadSnapshot must
 * keep the same field order, and the reader gates each later section on the save version before
 * repairing position, route and tracked job.
 */
using System;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    sealed partial class SurvivalGame
    {
        /// <summary>
        /// Handles one press on the job board. An Available job becomes Active and is tracked. Job
        /// 1 can be finished straight from Active by paying materials, while the other jobs must
        /// first be Ready and then pay out two reward items. A job is marked Complete only after
        /// the trade or reward succeeds, so a full backpack leaves it open to retry.
        /// </summary>
        internal void ActOnJob()
        {
            int i = BoardIndex;
            RoadJob state = RoadJobs[i];
            if (state == RoadJob.Complete) return;
            if(state==RoadJob.Available)
            {
                // TrackedJob values for the board jobs are consecutive from Job0, so job i is
                // tracked as Job0 + i.
                RoadJobs[i]=RoadJob.Active;FollowJob(TrackedJob.Job0+i);RoadNote("接下委托 · "+JobNames[i],null);return;
            }
            if(i==1)
            {
                // Wood and stone are checked first so the shortage message can be shown; if
                // Exchange then fails, it is reported as a full backpack.
                if(Wood<6||Pack.Quantity(Item.Stone)<2)
                {SetMessage("需要 6 木材和 2 石料。");return;}
                if(!Pack.Exchange(Item.Wood,6,Item.Canvas,1,Item.Stone,2))
                {BackpackFull();return;}
            }
            else
            {
                // Job 2 is set to Ready by UpdateRoadLife when the escorted carpenter reaches the
                // workshop.
                if(state!=RoadJob.Ready)
                {SetMessage(i==0?"先去西林小路移开倒木。":"到村东找到木匠，把他带到木作棚路口。");return;}
                if(!Pack.TryAdd(i==0?Item.Ration:Item.Herb,2))
                {BackpackFull();return;}
            }
            RoadJobs[i]=RoadJob.Complete;
            RoadNote("委托完成 · "+JobNames[i]+"。本村的商人补上了新的货品。",null);
        }
        /// <summary>
        /// Returns true whenever the player is within 2.15 of a guide trail point during the
        /// search, even when rain has washed the clue out, so the press counts as handled. Each
        /// trail point owns one bit of GuideClues. The first visit sets the bit and posts a road
        /// note with a map position; later visits only repeat the message.
        /// </summary>
        bool InspectGuideTracks()
        {
            if(Rescue!=GuideSearch.Searching)return false;
            for(int i=0;i<RiverDistrict.GuideTrail.Length;i++)
                if(Near(RiverDistrict.GuideTrail[i],2.15f))
                {
                    // In a downpour nothing is recorded, so the clue bit stays clear and the point
                    // can still be found later.
                    if(Sky==Weather.Downpour){SetMessage("大雨冲掉了足迹。问北岔向导，或留意湿地树上的橙色布条。");return true;}
                    // Example: trail point 1 sets bit value 2, so GuideClues is 3 once both points
                    // are found.
                    int bit=1<<i;
                    string note=i==0?"泥上有人的鞋印 · 沿湿地小路往东北找。":"第二串鞋印通往湿地东北侧高地。";
                    if((GuideClues&bit)==0)
                    {GuideClues|=bit;RoadNote(note,World.Middle(RiverDistrict.GuideTrail[i]));}
                    else SetMessage(note);
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Applies one of three rest-house repairs, each a bit in RestRepairs: index 0 costs 6
        /// wood, 1 costs 4 wood and 2 costs 5 stone, as the repair panel lists them. It does nothing outside the rest house, for
        /// an index outside 0..2, or when that bit is already set, so a repair is never charged
        /// twice.
        /// </summary>
        internal void RepairRest(int index)
        {
            if(Room?.Id!=RestHouseId||index<0||index>2||(RestRepairs&(1<<index))!=0)return;
            var material=index==2?Item.Stone:Item.Wood;
            int amount=index==0?6:index==1?4:5;
            if(!Pack.TrySpend(material,amount))
            {SetMessage("材料不足。先从林中采集修缮材料。");return;}
            RestRepairs|=1<<index;
            // RestReady is checked after the bit is set, so whichever repair comes last adds the
            // pin and posts the note. The pin is added only if there is room under MaxPins and no
            // pin exists there yet.
            if(RestReady)
            {
                if(Pins.Count<MaxPins&&!Pins.ContainsKey(RiverDistrict.Rest))Pins.Add(RiverDistrict.Rest,PinKind.Route);
                RoadNote("木棉旧驿站已修好，可以在这里睡到天亮。",Player);
            }
            else RoadNote(index==0?"门窗已修好。":index==1?"床铺已经铺好。":"炉灶已砌好。",null);
        }
        /// <summary>
        /// Sleeping is allowed only at night in the repaired rest house. At or after 18:00 the day
        /// advances first; a sleep at, say, 02:00 keeps the same day and only jumps the clock to
        /// 06:00.
        /// </summary>
        internal bool RestUntilDawn()
        {
            if(Room?.Id!=RestHouseId||!RestReady)return false;
            if(!IsNight){SetMessage("晚上 18:00 后可以在这里睡到清晨。");return false;}
            if(Hour>=18f)Day++;
            Hour=6f;
            // Weather and phase are refreshed after the clock jump so they match the new hour.
            RefreshWeather(true);
            // Heals 35, capped at 100, the same upper bound ReadSnapshot accepts for
            // Health.
            Health=Math.Min(100,Health+35);
            RoadNote("在木棉驿站休息到清晨 06:00。",null);
            ChangePhase();
            SetMessage("06:00 · 在驿站休息后恢复最多 35 点生命。");
            return true;
        }
        /// <summary>
        /// One key both casts and reels. Reeling always clears the line and starts a 0.65 s
        /// cooldown before the next cast, whatever the outcome. A fish is caught only when reeling
        /// falls between FishingBiteAt and FishingEndsAt and the backpack has room.
        /// </summary>
        internal void ToggleFishing()
        {
            if(Health<=0||IsDialogueOpen||Indoors||CoachSeated||Swimming)return;
            if(FishingSpot.HasValue)
            {
                var f=FishingSpot.Value;FishingSpot=null;nextCastAt=PlayTime+0.65f;
                if(PlayTime<FishingBiteAt){SetMessage("提竿太早了，等鱼咬钩再收线。");return;}
                if(PlayTime>=FishingEndsAt){SetMessage("鱼挣脱了。");return;}
                if(!Pack.TryAdd(Item.Fish,1)){BackpackFull();return;}
                SetMessage("钓到河鱼 × 1 · 可烹烤或卖给罐头厂。");Emit(GameEventType.FishingCaught,World.Middle(f));return;
            }
            if(PlayTime<nextCastAt)return;
            Point? spot=null;
            // Takes the first spot within 1.55 of the player. In a downpour the first spot is
            // skipped, matching the flood check in UpdateRoadLife.
            foreach(var p in RiverDistrict.FishingSpots)
                if(Near(p,1.55f)&&(Sky!=Weather.Downpour||p!=RiverDistrict.FishingSpots[0]))
                {spot=p;break;}
            if(spot==null){SetMessage("找岸边的钓点旗。暴雨涨水时避开浅滩。");return;}
            // The bite comes 1.7 seconds after the cast plus 0.2 s times World.Hash(spot X,
            // Day) % 4, so it stays fixed for a spot within a day; a remainder of 3, for example,
            // adds 0.6 s. The fish stays hooked for 1.55 s, and castFrom records where the player
            // stood so that walking away cancels the cast.
            FishingSpot=spot;castFrom=Player;FishingBiteAt=PlayTime+1.7f+World.Hash(spot.Value.X,Day)%4*0.2f;FishingEndsAt=FishingBiteAt+1.55f;SetMessage("已抛线。浮标沉下时再收线。");Emit(GameEventType.FishingCast,World.Middle(spot.Value));
        }
        void UpdateRoadLife(float delta)
        {
            if(FishingSpot.HasValue)
            {
                bool flooded=Sky==Weather.Downpour&&FishingSpot.Value==RiverDistrict.FishingSpots[0];
                // The line is dropped when the shallow spot floods, when the player moves more
                // than about 0.62 (squared 0.38) from castFrom, or when the hook window has
                // passed. Otherwise the bite message fires once, on the frame where PlayTime
                // crosses FishingBiteAt.
                if(flooded||DistanceSquared(Player,castFrom)>0.38f||PlayTime>=FishingEndsAt)
                {
                    SetMessage(flooded?"浅滩涨水了，来桥边再钓。":PlayTime>=FishingEndsAt?"鱼挣脱了。":"你走开了，鱼线已收回。");
                    FishingSpot=null;
                }
                else if(PlayTime>=FishingBiteAt&&PlayTime-delta<FishingBiteAt){SetMessage("鱼咬钩了！");Emit(GameEventType.FishingBite,World.Middle(FishingSpot.Value));}
            }
            if(Rescue==GuideSearch.Escorting)
            {
                // Arrival needs both the player near the rally point and the guide within a
                // squared distance of 6.8 (about 2.6) of its centre.
                GuideWalking=FollowRoadTraveler(ref GuidePosition,delta);
                if(Near(RestRally,1.55f)&&DistanceSquared(GuidePosition,World.Middle(RestRally))<6.8f)
                {
                    Rescue=GuideSearch.Complete;RoadNote("向导已安全抵达木棉驿站。他在日记里标出了北面的剑麻坡。",null);
                    if(Pins.Count<MaxPins&&!Pins.ContainsKey(RiverDistrict.Rest))Pins.Add(RiverDistrict.Rest,PinKind.Route);
                }
            }
            if(ShowEscort)
            {
                EscortWalking=FollowRoadTraveler(ref EscortPosition,delta);
                // Arrival makes job 2 Ready and clears EscortStarted; ReadRoadLife accepts
                // EscortStarted only while job 2 is Active.
                if(Near(RiverDistrict.EscortEnd,1.6f)&&DistanceSquared(EscortPosition,World.Middle(RiverDistrict.EscortEnd))<6.8f)
                {RoadJobs[2]=RoadJob.Ready;EscortStarted=false;RoadNote("木匠已到作坊。回河东驿村的委托板领取酬劳。",null);}
            }
        }
        /// <summary>
        /// Moves a companion toward the player and reports whether it moved. It stays still when
        /// the squared gap is under 1.55 or over 70, or while a dialogue is open. Each step is at
        /// most 3.9 units per second and never closes the gap below about 1.1. Example: at gap 9
        /// (distance 3) with delta 0.1 the step is min(0.39, 1.9) = 0.39.
        /// </summary>
        bool FollowRoadTraveler(ref PointF position,float delta)
        {
            float gap=DistanceSquared(position,Player);
            if(gap<1.55f||gap>70f||IsDialogueOpen)return false;
            var direction=Normalize(new PointF(Player.X-position.X,Player.Y-position.Y));
            var next=Move(position,Scale(direction,Math.Min(delta*3.9f,(float)Math.Sqrt(gap)-1.1f)),0.17f,false,false);
            bool walking=next!=position;position=next;return walking;
        }
        /// <summary>
        /// Writes the jobs, the search state and the clue and repair masks as single bytes, then
        /// the escort flag and both companion positions; ReadRoadLife reads them back in this exact
        /// order.
        /// </summary>
        internal void WriteRoadLife(BinaryWriter writer)
        {
            foreach(var job in RoadJobs)writer.Write((byte)job);
            writer.Write((byte)Rescue);
            writer.Write((byte)GuideClues);
            writer.Write((byte)RestRepairs);writer.Write(EscortStarted);
            writer.Write(GuidePosition.X);writer.Write(GuidePosition.Y);
            writer.Write(EscortPosition.X);writer.Write(EscortPosition.Y);
        }
        internal void ReadRoadLife(BinaryReader reader)
        {
            for(int i=0;i<RoadJobs.Length;i++)
            {
                // Each job byte is checked as it is read, so any value past Complete aborts the
                // load.
                RoadJobs[i]=(RoadJob)reader.ReadByte();if(RoadJobs[i]>RoadJob.Complete)throw new InvalidDataException();
            }
            // RoadCleared is derived from job 0 here rather than read from the save.
            Map.RoadCleared=RoadJobs[0]>=RoadJob.Ready;
            Rescue=(GuideSearch)reader.ReadByte();GuideClues=reader.ReadByte();RestRepairs=reader.ReadByte();EscortStarted=reader.ReadBoolean();
            // RestRepairs holds three bits, so 7 is the largest valid mask. An escort flag with
            // job 2 in any state but Active is rejected.
            if(Rescue>GuideSearch.Complete||GuideClues>15||RestRepairs>7||(EscortStarted&&RoadJobs[2]!=RoadJob.Active))throw new InvalidDataException();
            GuidePosition=ReadTraveler(reader);EscortPosition=ReadTraveler(reader);
        }
        /// <summary>
        /// Reads a companion position with each coordinate range-checked by SaveStore.ReadReal.
        /// </summary>
        static PointF ReadTraveler(BinaryReader reader)
        {return new PointF(SaveStore.ReadReal(reader,-1600f,1599.99f),SaveStore.ReadReal(reader,-1600f,1599.99f));}
        /// <summary>
        /// Writes every section in a fixed order that ReadSnapshot follows through its version
        /// gates, so new data must go at the end together with a new version check.
        /// </summary>
        internal void WriteSnapshot(BinaryWriter writer)
        {
            writer.Write(Player.X);writer.Write(Player.Y);writer.Write(Health);Pack.Write(writer);writer.Write(Collected);writer.Write(Hour);
            writer.Write((int)Task);writer.Write((int)Selected);writer.Write(carpenterAdvice);
            WriteIds(writer,claimedHouses);WriteIds(writer,discoveredVillages);Map.WriteTerrainChanges(writer);
            WriteExpedition(writer);WriteWayfarer(writer);WriteTrailcraft(writer);
            WriteRoadLife(writer);
            WriteCoachJourney(writer);
            // The route is stored as a presence flag, followed by its coordinates only when set.
            writer.Write(RouteTarget.HasValue);if(RouteTarget.HasValue){var p=RouteTarget.Value;writer.Write(p.X);writer.Write(p.Y);}
            writer.Write(Stamina);
            WriteExpansion(writer);
            WriteFieldStory(writer);
            WriteCityStory(writer);
            WriteRailState(writer);
            Map.WriteVeins(writer);
            WriteStationLobby(writer);
            writer.Write((byte)Map.MineGalleries);
            WriteCabin(writer);
            writer.Write(dinnerReturnTaken);
            // Only whether the revolver is held is saved; ReadSnapshot loads this flag into
            // revolverSelected.
            writer.Write(HeldWeapon==Item.Revolver);
            WriteActivities(writer);
            WriteMetro(writer);
            WriteMetroStation(writer);
            WriteMetroNightlife(writer);
            WriteMetroCity(writer);
            WriteFrontier(writer);
        }

        /// <summary>
        /// Reads a snapshot of the given version, skipping sections that version lacked and
        /// converting older data. Order matters: weather is refreshed once the core and road
        /// sections are read, the indoor position is repaired before later sections, and the saved
        /// route is applied only at the very end.
        /// </summary>
        internal void ReadSnapshot(BinaryReader reader,int version)
        {
            Player=new PointF(SaveStore.ReadReal(reader,-1600f,1599.999f),SaveStore.ReadReal(reader,-1600f,1599.999f));Health=SaveStore.ReadInt(reader,1,100);
            // Version 1 saves held only a wood count, which is imported into the pack.
            if(version==1)Pack.ImportLegacyWood(SaveStore.ReadInt(reader,0,int.MaxValue));else Pack.Read(reader,true);
            // From version 4 on, Selected may be 0..4; before that only 0 or 1.
            Collected=SaveStore.ReadInt(reader,0,RequiredWood);Hour=SaveStore.ReadReal(reader,0f,23.99999f);Task=(Quest)SaveStore.ReadInt(reader,0,7);Selected=(Construction)SaveStore.ReadInt(reader,0,version>=4?4:1);
            carpenterAdvice=reader.ReadBoolean();ReadIds(reader,claimedHouses,VillageMap.Houses.Length);ReadIds(reader,discoveredVillages,VillageMap.Villages.Length);Map.ReadTerrainChanges(reader,Player);
            if(version>=3)ReadExpedition(reader);
            if(version>=4)ReadWayfarer(reader);
            if(version>=5)ReadTrailcraft(reader);
            if(version>=6)ReadRoadLife(reader);
            if(version>=7)ReadCoachJourney(reader,version);
            RefreshWeather(false);
            if(Indoors)
            {
                // An indoor position that is not walkable in the room's plan is reset to the
                // entrance. The rest stop's plan depends on RestRepairs; every other room is
                // checked with all three repair bits (7).
                if(!RoomPlan.For(Room.Role).Walkable(IndoorPosition,Room.Role==HouseRole.RestStop?RestRepairs:7))IndoorPosition=RoomPlan.Entrance;
                PointF savedDoor=VillageLife.Door(Room);
                // If the outdoor position is out of the door's reach or blocked, the player is
                // moved to the door and all pending areas are loaded before the read goes on.
                if(DistanceSquared(Player,savedDoor)>DoorReachSquared||!CanStand(Player,0.22f,false))
                {
                    Player=savedDoor;Map.Refresh(Player,PointF.Empty);
                    while(Map.LoadPending)Map.LoadNextArea();
                }
            }
            Point? snapshotRoute=null;
            // The saved route is held in snapshotRoute and applied only at the end, after every
            // section that may move the player.
            if(version>=9&&reader.ReadBoolean())snapshotRoute=new Point(SaveStore.ReadInt(reader,-1600,1599),SaveStore.ReadInt(reader,-1600,1599));if(version>=10)RestoreStamina(SaveStore.ReadReal(reader,0f,MaxStamina));
            if(version>=11)ReadExpansion(reader);
            if(version>=12)
            {
                ReadFieldStory(reader);
                ReadCityStory(reader);
            }
            else
            {
                // Saves before version 12 had no story sections: Shutdown value 7 maps to CityStep
                // 8, and any other nonzero value is reset to 0 with the shutdown job tracked
                // again.
                if(Shutdown==7)CityStep=8;
                else if(Shutdown>0){Shutdown=0;Tracked=TrackedJob.Shutdown;}
            }
            MigrateFieldStory(version);
            if(version>=13)
            {
                ReadRailState(reader,version);
                Map.ReadVeins(reader,version);
            }
            if(version>=14)ReadStationLobby(reader);
            if(version>=17)
            {
                Map.OpenGallery(SaveStore.ReadIntByte(reader,3));
                ReadCabin(reader,version);
            }
            if(version>=19)dinnerReturnTaken=reader.ReadBoolean();
            if(version>=20)revolverSelected=reader.ReadBoolean();
            if(version>=21)ReadActivities(reader);
            // For saves before version 22, a route pointing at OldWorkOffice is moved to
            // WorkOffice.
            if(version>=22)ReadMetro(reader,version);
            else if(snapshotRoute==SouthDistrict.OldWorkOffice)snapshotRoute=SouthDistrict.WorkOffice;
            if(version>=23)ReadMetroStation(reader,version);
            if(version>=24)ReadMetroNightlife(reader);
            if(version>=25)ReadMetroCity(reader);
            if(version>=26)ReadFrontier(reader,version);
            // The room whose Id equals 64, the lodge, uses LodgeWalkable instead of the room plan
            // check above.
            if(Room?.Id==64&&!LodgeWalkable(IndoorPosition))IndoorPosition=RoomPlan.Entrance;
            Map.SyncVeins(Day,Player);
            // Only when the player is plainly outdoors, not in a station, vehicle, cabin or raft,
            // is the position checked again now that all terrain sections are loaded.
            if(!Indoors&&!InRailStation&&!CoachSeated&&!OnTram&&!MetroInterior&&!RaftActive&&!OnFrontierVehicle&&!CanStand(Player,0.22f,true))MoveOffNewObstacle();
            // RefreshJob runs after SetRoute, so a tracked job's current target replaces the saved
            // route when they differ.
            SetRoute(snapshotRoute);RefreshJob();
        }

        /// <summary>
        /// Searches square rings of cells around the player's cell, radius 1 to 6, and moves the
        /// player to the middle of the first standable cell. Only ring edges are tested (the larger
        /// of |dx| and |dy| equals the radius), so radius 2 tests 16 cells, not 25. If nothing
        /// within 6 is free, the player stays put.
        /// </summary>
        void MoveOffNewObstacle()
        {
            Point origin=World.Cell(Player);
            for(int radius=1;radius<=6;radius++)
                for(int dy=-radius;dy<=radius;dy++)
                    for(int dx=-radius;dx<=radius;dx++)
                        if(Math.Max(Math.Abs(dx),Math.Abs(dy))==radius)
                        {
                            PointF candidate=World.Middle(new Point(origin.X+dx,origin.Y+dy));
                            if(CanStand(candidate,0.22f,false)){Player=candidate;Map.Refresh(Player,PointF.Empty);return;}
                        }
        }

        static void WriteIds(BinaryWriter writer,System.Collections.Generic.HashSet<int> ids){writer.Write(ids.Count);foreach(var id in ids)writer.Write(id);}
        /// <summary>
        /// The count may be at most limit and each id must lie in 0..limit-1. A duplicate id throws
        /// InvalidDataException, so the set never holds more ids than there are houses or villages.
        /// </summary>
        static void ReadIds(BinaryReader reader,System.Collections.Generic.HashSet<int> ids,int limit)
        {int count=SaveStore.ReadInt(reader,0,limit);for(int i=0;i<count;i++)if(!ids.Add(SaveStore.ReadInt(reader,0,limit-1)))throw new InvalidDataException();}
    }
}
