/*
 * Handles animal tracks: roaming beasts leave marks, weather ages them, and the player reads
 * nearby marks for a direction. `LeaveTracks` adds marks to the shared `Tracks` list, with a size
 * limit. `AgeTracks` removes expired marks each frame and clears the highlighted mark.
 * `InspectTracks` picks the nearest mark and reports it. Equipped gear and tracks are saved and
 * loaded together.
 */
using System;
using System.Drawing;
using System.IO;
namespace SelreVio.Standalone {
 partial class SurvivalGame {
  internal TrailMark ReadMark{get;private set;}
  internal float ReadMarkUntil{get;private set;}
  void AgeTracks(float delta) {
   // Rain ages tracks 2.3 times as fast and a downpour 4 times; broken branches age at 0.76 of
   // that rate.
   float aging=delta*(Sky==Weather.Downpour?4:Sky==Weather.Rain?2.3f:1);
   // The loop runs backward so removing an entry does not skip the next one.
   for(int index=Tracks.Count-1;index>=0;index--){TrailMark item=Tracks[index];item.Age+=aging*(item.Branch?.76f:1);if(item.Age>=TrackLifetime)Tracks.RemoveAt(index);}
   if(ReadMark!=null&&(ReadMark.Age>=TrackLifetime||PlayTime>=ReadMarkUntil))ReadMark=null;
  }
  void LeaveTracks(Beast beast,PointF next,float walked) {
   // One mark per 0.78 of walking; the rest of the distance carries over.
   beast.TrackDistance+=walked;if(beast.TrackDistance<.78f)return;beast.TrackDistance-=.78f;
   Point cell=World.Cell(next);Terrain terrain;if(!Map.TryGround(cell,out terrain)||terrain==Terrain.Water||terrain==Terrain.Ford)return;
   PointF direction=Normalize(new PointF(next.X-beast.Position.X,next.Y-beast.Position.Y));
   // A branch appears on Grass cells whose hash is divisible by 5, at most one per cell.
   bool branch=terrain==Terrain.Grass&&World.Hash(cell.X+17,cell.Y-12)%5==0&&!Tracks.Exists(mark=>mark.Branch&&World.Cell(mark.Position)==cell);
   // When the list is full, the oldest mark, at index 0, is dropped first.
   if(Tracks.Count==TrackLimit)Tracks.RemoveAt(0);Tracks.Add(new TrailMark(next,direction,branch,0));
   // The crack sound is limited to one per 3 seconds and only within 10 cells.
   if(branch&&PlayTime>=nextBranchSound&&DistanceSquared(next,Player)<=10*10){nextBranchSound=PlayTime+3;SetMessage("树枝折断声 · 来自"+Compass(new PointF(next.X-Player.X,next.Y-Player.Y))+"方");Emit(GameEventType.BranchCrack,next,new PointF(),null);} }
  internal void InspectTracks() {
   if(Health<=0||Indoors||IsDialogueOpen||CoachSeated)return;
   if(FieldStoryTrack()||TrackDen()||InspectGuideTracks()){return;}
   // Search radius 3.3 (10.89 squared); with `<=`, the later mark in the list wins a tie.
   TrailMark best=null;float bestDistance=10.89f;
   foreach(TrailMark mark in Tracks){float distance=DistanceSquared(Player,mark.Position);if(distance<=bestDistance){best=mark;bestDistance=distance;}}
   if(best==null){SetMessage("附近没有可辨认的兽迹。");return;}
   // Marks younger than 16 read as fresh. A journal record is made at most once every 12 seconds;
   // otherwise the event carries empty text.
   ReadMark=best;ReadMarkUntil=PlayTime+5;string text=(best.Branch?"折断的树枝":"野兽足印")+" · 朝"+Compass(best.Direction)+"方"+(best.Age<16?" · 新鲜":" · 痕迹变浅");SetMessage(text);bool record=PlayTime>=nextTrackEntry;
   if(record)nextTrackEntry=PlayTime+12;Emit(GameEventType.TrackRead,best.Position,new PointF(),record?text:"");
  }
  /// <summary>
  /// Example: (0.5, -0.8) gives north-east, while (0.2, -0.9) gives just north. (0.1, 0.1) has no
  /// vertical part, so it falls back to east.
  /// </summary>
  static string Compass(PointF direction) {string vertical=direction.Y<-.35f?"北":direction.Y>.35f?"南":"";string horizontal=direction.X<0?"西":"东";return Math.Abs(direction.X)>.35f||vertical.Length==0?horizontal+vertical:vertical;}
  internal void WriteTrailcraft(BinaryWriter writer) {writer.Write((byte)gear);writer.Write(Tracks.Count);foreach(TrailMark mark in Tracks){writer.Write(mark.Position.X);writer.Write(mark.Position.Y);writer.Write(mark.Direction.X);writer.Write(mark.Direction.Y);writer.Write(mark.Branch);writer.Write(mark.Age);}}
  /// <summary>
  /// Three gear bits allow at most 7. Every equipped item must still be in the pack, and a
  /// direction must be close to unit length (squared ≥ 0.9).
  /// </summary>
  internal void ReadTrailcraft(BinaryReader reader) {gear=reader.ReadByte();if(gear>7)throw new InvalidDataException();for(int slot=10;slot<=12;slot++)if(Equipped((Item)slot)&&Pack.Quantity((Item)slot)==0)throw new InvalidDataException();int count=SaveStore.ReadInt(reader,0,TrackLimit);for(int index=0;index<count;index++){PointF point=new PointF(SaveStore.ReadReal(reader,-1600,1599.999f),SaveStore.ReadReal(reader,-1600,1599.999f));PointF direction=new PointF(SaveStore.ReadReal(reader,-1,1),SaveStore.ReadReal(reader,-1,1));if(DistanceSquared(direction,new PointF())<.9f)throw new InvalidDataException();Tracks.Add(new TrailMark(point,direction,reader.ReadBoolean(),SaveStore.ReadReal(reader,0,TrackLifetime)));}}
 }
}
