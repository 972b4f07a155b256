/*
 * Routes mouse presses and drawing to whichever pop-up panel `overlay` names, and handles the
 * backpack slots and the panned survey map itself. OverlayMouseDown and DrawOverlay test the
 * overlay kind in a chain and return after the first match, so only one panel reacts. A left press
 * on a backpack slot records a drag that FinishSlotDrag completes later; both share selectedSlot
 * and draggedSlot with UseSelectedItem. The map keeps its view origin in AtlasPosition and clamps
 * it through BoundedMap. MapField and SurveyPoint convert between pixels and world cells, and the
 * terrain bitmap is cached until its origin, terrain revision or ford state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelreVio.Standalone {
internal sealed partial class GameWindow : Form {
/// <summary>
/// The close box is tested first, so it wins over any panel content under it. On the profiles panel
/// it is ignored until a slot is active, which matches the drawing code hiding it then.
/// </summary>
private void OverlayMouseDown(MouseEventArgs args) {
Rectangle frame = OverlayFrame();
if (args.Button == MouseButtons.Left && OverlayClose(frame).Contains(args.Location) &&
(overlay != Overlay.Profiles || activeSlot >= 0)) {
CloseOverlay();
return;
}
// Shop-like panels share one click handler. Presses with other buttons are swallowed here and do
// not reach the backpack code below.
if (overlay == Overlay.Shop || overlay == Overlay.RestShop || overlay == Overlay.FieldDecision ||
overlay == Overlay.CityDecision) {
if (args.Button == MouseButtons.Left) ExpansionShopClick(frame,args.Location);
return;
}
// The map gets the whole event because it reacts to both the left button (drag) and the right
// button (pins).
if (overlay == Overlay.Map) {
MapMouseDown(frame,args);
return;
}
if (overlay == Overlay.Metro) {
if (args.Button == MouseButtons.Left) ClickMetroMenu(frame,args.Location);
return;
}
if (overlay == Overlay.Activities) {
if (args.Button == MouseButtons.Left) ClickActivity(frame,args.Location);
return;
}
if (overlay == Overlay.Weapons) {
if (args.Button == MouseButtons.Left) WeaponWheelClick(frame,args.Location);
return;
}
if (overlay == Overlay.RailService) {
if (args.Button == MouseButtons.Left) RailServiceClick(frame,args.Location);
return;
}
if (overlay == Overlay.Tram) {
if (args.Button == MouseButtons.Left) TramMenuClick(frame,args.Location);
return;
}
if (overlay == Overlay.TradeDirectory) {
if (args.Button == MouseButtons.Left) TradeDirectoryClick(frame,args.Location);
return;
}
if (overlay == Overlay.Tasks || overlay == Overlay.Coach || overlay == Overlay.Inspection) {
if (args.Button == MouseButtons.Left) JourneyPageClick(frame,args.Location);
return;
}
if (overlay == Overlay.RoadBoard || overlay == Overlay.RestHouse) {
if (args.Button == MouseButtons.Left) RoadMenuMouse(frame,args.Location);
return;
}
if (overlay == Overlay.Profiles || overlay == Overlay.Kitchen) {
if (args.Button == MouseButtons.Left) {
if (overlay == Overlay.Profiles) ProfileMouse(frame,args.Location);
else KitchenMouse(frame,args.Location);
}
return;
}
// Trade and chest also accept right presses, but WaysideMouse receives only the location, so it
// cannot tell the two buttons apart.
if (overlay == Overlay.Trade || overlay == Overlay.Chest) {
if (args.Button == MouseButtons.Left || args.Button == MouseButtons.Right) WaysideMouse(frame,args.Location);
return;
}
if (overlay == Overlay.Settings || overlay == Overlay.Tutorial || overlay == Overlay.Journal) {
if (args.Button == MouseButtons.Left) MenuMouseDown(frame,args.Location);
return;
}
// Everything past this point is the backpack; any other overlay ignores the press.
if (overlay != Overlay.Backpack) return;
// A workbench hit consumes the press before slot hit-testing.
if (args.Button == MouseButtons.Left && WorkbenchClick(frame,args.Location)) return;
// A negative slot means the press missed every slot, so only the Use button is checked.
int slot = SlotAt(frame,args.Location);
if (slot >= 0) {
selectedSlot = slot;
// Any press on a slot selects it. A left press on a non-empty slot starts a drag rather than using
// the item, and the start point lets FinishSlotDrag tell a click from a drag.
if (args.Button == MouseButtons.Left && Game.Pack[slot].Item != Item.Empty) {
draggedSlot = slot;
dragStartedAt = args.Location;
return;
}
if (args.Button == MouseButtons.Right) {
UseSelectedItem();
return;
}
} else if (args.Button == MouseButtons.Left && UseButton(frame).Contains(args.Location)) {
UseSelectedItem();
}
}
/// <summary>
/// draggedSlot of -1 means no drag is in progress, and every path out of this method leaves it at
/// -1.
/// </summary>
private void FinishSlotDrag(Point location) {
if (draggedSlot < 0) return;
int target = SlotAt(OverlayFrame(),location);
// A kit released on its own slot within 5 pixels (squared distance 25) counts as a click and is
// used. For example, a 3,4 pixel wobble gives 9+16=25 and still counts. draggedSlot is cleared
// first so the drag ends even when placement closes the panel.
if (target == draggedSlot && SurvivalGame.IsKit(Game.Pack[target].Item) &&
SurvivalGame.DistanceSquared(dragStartedAt,location) <= 25f) {
draggedSlot = -1;
UseSelectedItem();
return;
}
// Selection follows the item only when Move reports success. A release outside every slot just
// cancels the drag.
if (target >= 0 && Game.Pack.Move(draggedSlot,target)) {
selectedSlot = target;
packNotice = "已整理物品。";
}
draggedSlot = -1;
}
private void UseSelectedItem() {
// Does nothing when no slot is selected or health is zero or less.
if (selectedSlot < 0 || Game.Health <= 0) return;
Item item = Game.Pack[selectedSlot].Item;
// Kits enter placement mode and close the panel. If placement is refused, the game's message is
// shown in the pack instead.
if (SurvivalGame.IsKit(item)) {
if (Game.BeginPlacement(item)) {
SetOverlay(Overlay.None);
return;
}
packNotice = Game.Message;
return;
}
// Only wood, food and gear get used; other items are ignored and packNotice is left unchanged.
if (item != Item.Wood && !Backpack.IsFood(item) && !Backpack.IsGear(item)) return;
Game.UseBackpackSlot(selectedSlot);
packNotice = Game.Message;
}
/// <summary>
/// Draws the shade, frame, title and close box shared by every panel, then draws the body in the
/// same order the click dispatcher uses. Any overlay not matched falls through to settings.
/// </summary>
private void DrawOverlay(Graphics graphics) {
if (overlay == Overlay.None) return;
Rectangle frame = OverlayFrame();
// The shade fades in over 0.17 seconds. For example, 0.085 seconds after opening, EaseOut receives
// 0.5, and the shade opacity is 0.6 times its result.
float fade = EaseOut((animationClock-overlayOpenedAt)/0.17f);
using (SolidBrush shade = new SolidBrush(Faded(0x191B18,0.6f*fade))) {
graphics.FillRectangle(shade,ClientRectangle);
}
Panel(graphics,frame,0x3A2D25,0xB38C5B);
string title;
switch (overlay) {
case Overlay.Map: title = southAtlas ? "锦河城南部 · 地铁南线" : "行军地图"; break;
case Overlay.TradeDirectory: title = "交易地点"; break;
case Overlay.RailService: title = "电车餐饮服务站"; break;
case Overlay.Weapons: title = "武器轮盘"; break;
case Overlay.Activities: title = ActivityTitle(); break;
case Overlay.Metro: title = "锦河地铁 · 南线"; break;
case Overlay.Tram: title = Game.OnPlatform ? "双城电车站台" : "售票与托运"; break;
case Overlay.Backpack: title = "探险背包"; break;
case Overlay.Journal: title = "旅行日记"; break;
case Overlay.Tutorial: title = "新手教程"; break;
case Overlay.Trade: title = "村落交易"; break;
case Overlay.Chest: title = "营地储物箱"; break;
case Overlay.Profiles: title = "荒野远征"; break;
case Overlay.Kitchen: title = "营地烹饪"; break;
case Overlay.RoadBoard: title = "村落委托板"; break;
case Overlay.Tasks: title = "任务面板"; break;
case Overlay.Coach: title = "驿路马车"; break;
case Overlay.Inspection: title = "沿途查验单"; break;
case Overlay.Shop:
// At a metro kiosk the title is the kiosk tuple's first element; otherwise it is the room name,
// with a fixed fallback when there is no room or the name is null.
title = Game.AtMetroKiosk ? MetroCommerce.Kiosks[Game.MetroStation].Item1 : Game.Room?.Name ?? "杂货铺";
break;
case Overlay.RestShop: title = "木棉驿站补给"; break;
case Overlay.FieldDecision: title = "现场调查"; break;
case Overlay.CityDecision: title = "锦河停工调查"; break;
case Overlay.RestHouse: title = "木棉旧驿站"; break;
default: title = "设置"; break;
}
Write(graphics,title,titleFont,Cream,frame.X+25,frame.Y+11);
Rectangle close = OverlayClose(frame);
// Same condition as the close test in OverlayMouseDown, so the box appears exactly when it is
// clickable. It is highlighted while the cursor is over it.
if (overlay != Overlay.Profiles || activeSlot >= 0) {
Panel(graphics,close,close.Contains(mouse)?0x886444:0x564033,0x8E6A4A);
Write(graphics,"×",labelFont,Cream,close.X+9,close.Y+4);
}
graphics.FillRectangle(BrushOf(0x76543C),frame.X+18,frame.Y+55,frame.Width-36,2);
// The map draws its own body and status line, so it returns before the other panels.
if (overlay == Overlay.Map) {
DrawSurvey(graphics,frame);
return;
}
if (overlay == Overlay.Shop || overlay == Overlay.RestShop || overlay == Overlay.FieldDecision ||
overlay == Overlay.CityDecision) {
DrawExpansionShop(graphics,frame);
return;
}
if (overlay == Overlay.Metro) {
DrawMetroMenu(graphics,frame);
return;
}
if (overlay == Overlay.Activities) {
DrawActivity(graphics,frame);
return;
}
if (overlay == Overlay.Weapons) {
DrawWeaponWheel(graphics,frame);
return;
}
if (overlay == Overlay.RailService) {
DrawRailService(graphics,frame);
return;
}
if (overlay == Overlay.Tram) {
DrawTramMenu(graphics,frame);
return;
}
if (overlay == Overlay.TradeDirectory) {
DrawTradeDirectory(graphics,frame);
return;
}
if (overlay == Overlay.Backpack) {
DrawPack(graphics,frame);
return;
}
if (overlay == Overlay.Tasks || overlay == Overlay.Coach || overlay == Overlay.Inspection) {
DrawJourneyPage(graphics,frame);
return;
}
if (overlay == Overlay.Journal) {
DrawJournal(graphics,frame);
return;
}
if (overlay == Overlay.Tutorial) {
DrawTutorial(graphics,frame);
return;
}
if (overlay == Overlay.Profiles) {
DrawProfiles(graphics,frame);
return;
}
if (overlay == Overlay.Kitchen) {
DrawKitchen(graphics,frame);
return;
}
if (overlay == Overlay.RoadBoard) {
DrawRoadBoard(graphics,frame);
return;
}
if (overlay == Overlay.RestHouse) {
DrawRestMenu(graphics,frame);
return;
}
if (overlay == Overlay.Trade || overlay == Overlay.Chest) {
DrawWayside(graphics,frame);
return;
}
DrawSettings(graphics,frame);
}
/// <summary>
/// The world cell at the map's top-left, derived from the current atlas position.
/// </summary>
private Point SurveyOrigin() {
return World.Cell(AtlasPosition);
}
private Rectangle MapField(Rectangle frame) {
// Fits the map into the frame at a fixed aspect ratio, leaving room for the right-hand column. For
// example, an 800x560 frame with MapHeight 50 gives min(591/76, 466/50) ≈ 7.78, so the field is
// 591x388 pixels at offset (24,71).
float scale = Math.Min((frame.Width-209f)/MapWidth,(frame.Height-94f)/MapHeight);
return new Rectangle(frame.X+24,frame.Y+71,(int)(MapWidth*scale),(int)(MapHeight*scale));
}
private PointF BoundedMap(float x, float y) {
// Clamps x to -1600..1524 and y to -1600..(1600-MapHeight); for example, an x of 2000 becomes
// 1524.
return new PointF(Math.Max(-1600f,Math.Min(1524f,x)),Math.Max(-1600f,Math.Min((float)(1600-MapHeight),y)));
}
private void CenterMap() {
// Leaves the south atlas first. The player is then placed 38 cells from the left edge and half the
// map height from the top, before clamping.
if (southAtlas) ToggleSouthAtlas();
Game.AtlasOrigin = BoundedMap(Game.Player.X-38f,Game.Player.Y-MapHeight/2f);
}
private void ToggleSouthAtlas() {
southAtlas = !southAtlas;
// The south view resets to the same clamped origin each time it opens. Dropping the bitmap forces
// a redraw, and any drag in progress is cancelled.
if (southAtlas) southAtlasOrigin = BoundedMap(39f,8f);
mapTexture?.Dispose();
mapTexture = null;
mapDragging = false;
}
private void DragMap(Point location) {
Rectangle field = MapField(OverlayFrame());
// Pixel distance becomes cells through the field's cells-per-pixel ratio and is subtracted from
// the origin saved at press time, so dragging right moves the view left. For example, a 100 pixel
// drag on a 760 pixel field with MapWidth 76 shifts 10 cells.
AtlasPosition = BoundedMap(dragMapOrigin.X-(location.X-dragMapStart.X)*MapWidth/(float)field.Width,
dragMapOrigin.Y-(location.Y-dragMapStart.Y)*MapHeight/(float)field.Height);
}
private static Rectangle PinButton(Rectangle field, int slot) {
// The three pin buttons stack 30 pixels apart in the right column.
return new Rectangle(field.Right+21,field.Y+173+slot*30,149,25);
}
private static Rectangle RouteModeButton(Rectangle field) {
return new Rectangle(field.Right+21,field.Bottom-69,149,28);
}
private static Rectangle RecenterButton(Rectangle field) {
return new Rectangle(field.Right+21,field.Bottom-37,149,28);
}
private static Rectangle SouthAtlasButton(Rectangle field) {
return new Rectangle(field.Right+21,field.Top+267,149,27);
}
/// <summary>
/// Inside the field, left starts a drag and right places a pin or route point; outside the field,
/// only left clicks on the side buttons count.
/// </summary>
private void MapMouseDown(Rectangle frame, MouseEventArgs args) {
Rectangle field = MapField(frame);
if (field.Contains(args.Location)) {
if (args.Button == MouseButtons.Left) {
mapDragging = true;
mapPanned = false;
dragMapStart = args.Location;
// Keeping the origin from press time lets DragMap measure every move from a fixed base instead of
// accumulating error.
dragMapOrigin = AtlasPosition;
return;
}
if (args.Button == MouseButtons.Right) {
// In route mode, a right click on a trade place navigates there instead of marking a cell.
if (selectedPin == PinKind.Route) {
TradePlace? place = TradeAtMapPoint(field,args.Location);
if (place.HasValue) {
NavigateTrade(place.Value,false);
return;
}
}
Point origin = SurveyOrigin();
// Integer division snaps the pixel to a cell; for example, 95 pixels into a 760 pixel field with
// width 76 gives origin+9.
Point cell = new Point(origin.X+(args.X-field.X)*MapWidth/field.Width,
origin.Y+(args.Y-field.Y)*MapHeight/field.Height);
if (selectedPin == PinKind.Route) {
// Right-clicking the current route target again clears the route.
Game.MarkManualRoute(Game.RouteTarget == cell ? (Point?)null : cell);
} else {
Game.TogglePin(cell,selectedPin);
}
packNotice = selectedPin == PinKind.Route ? "" : Game.Message;
}
return;
}
if (args.Button != MouseButtons.Left) return;
if (FindWorkButton(field).Contains(args.Location)) {
NavigateTrade(WorkMapEntry(),true);
return;
}
// The south atlas button does nothing underground, where it is also not drawn.
if (!Game.Underground && SouthAtlasButton(field).Contains(args.Location)) {
ToggleSouthAtlas();
return;
}
if (TradeDirectoryButton(field).Contains(args.Location)) {
SetOverlay(Overlay.TradeDirectory);
return;
}
if (RouteModeButton(field).Contains(args.Location)) {
Game.FlipRoutePreference();
return;
}
if (RecenterButton(field).Contains(args.Location)) {
CenterMap();
return;
}
// Button index is cast straight to PinKind, and the labels in DrawSurvey assume 0 is route, 1
// resource and 2 danger.
for (int i=0;i<3;i++) {
if (PinButton(field,i).Contains(args.Location)) selectedPin = (PinKind)i;
}
}
private Bitmap SurveyTerrain(Point origin) {
// The returned bitmap stays cached and is disposed here on rebuild, so callers must not dispose
// it.
if (mapTexture != null && textureOrigin == origin && textureRevision == Game.Map.TerrainRevision &&
textureFlood == Game.Map.FordsClosed) {
return mapTexture;
}
mapTexture?.Dispose();
textureOrigin = origin;
textureRevision = Game.Map.TerrainRevision;
textureFlood = Game.Map.FordsClosed;
return mapTexture = DrawChartTerrain(origin,MapWidth,MapHeight);
}
/// <summary>
/// One pixel per cell. Later checks overwrite earlier colours, so earth blocks beat houses and
/// buildings, which beat mine walls, which beat terrain.
/// </summary>
private Bitmap DrawChartTerrain(Point origin, int width, int height) {
Bitmap chart = new Bitmap(width,height);
for (int y=0;y<height;y++) {
for (int x=0;x<width;x++) {
Point cell = new Point(origin.X+x,origin.Y+y);
int color = 0x3C3A32;
Terrain terrain;
// Underground, only cells inside the mine get terrain colours; all others keep the base colour.
if ((!Game.Underground || ExpansionSites.Mine.Contains(cell)) && Game.Map.ChartTerrain(cell,out terrain)) {
switch (terrain) {
case Terrain.Trail: color = 0xD4A071; break;
case Terrain.Footpath: color = 0xCDB684; break;
case Terrain.Water: color = 0x598590; break;
case Terrain.Bridge: color = 0xE1BE86; break;
// The ford colour depends on FordsClosed, which is why the cache in SurveyTerrain also keys on it.
case Terrain.Ford: color = Game.Map.FordsClosed ? 0x436878 : 0x88A3A0; break;
case Terrain.Paving: color = 0x9B9789; break;
case Terrain.Marsh: color = 0x5D7C60; break;
case Terrain.Upland: color = 0x9F9C66; break;
default: color = Game.Map.SurveyTree(cell,terrain) ? 0x4B6049 : 0x637454; break;
}
}
if (ExpansionSites.MineWall(cell) || Game.Map.MinePassClosed(cell)) color = 0x383637;
HouseSite house;
Construction building;
if (VillageMap.TryHouse(cell,out house) || Game.Map.TryBuilding(cell,out building)) color = 0x584338;
if (Game.Map.EarthBlock(cell)) color = 0xB6A180;
chart.SetPixel(x,y,Artwork.ColorOf(color));
}
}
return chart;
}
/// <summary>
/// Layers are drawn clipped to the field, with the player last so it stays on top. Tooltips, legend
/// and buttons are drawn after the clip is restored.
/// </summary>
private void DrawSurvey(Graphics graphics, Rectangle frame) {
Point origin = SurveyOrigin();
Rectangle field = MapField(frame);
Panel(graphics,Rectangle.Inflate(field,3,3),0x594330,0xC0A173);
graphics.DrawImage(SurveyTerrain(origin),field);
GraphicsState state = graphics.Save();
graphics.SetClip(field);
using (Pen grid = new Pen(Faded(0x2B392D,0.36f))) {
for (int x=0;x<MapWidth;x++) {
// Grid lines sit on world coordinates divisible by 32, so they scroll with the map; negative
// multiples also leave a remainder of 0.
if ((origin.X+x)%32 == 0) {
float left = field.X+field.Width*x/(float)MapWidth;
graphics.DrawLine(grid,left,field.Top,left,field.Bottom);
}
}
for (int y=0;y<MapHeight;y++) {
if ((origin.Y+y)%32 == 0) {
float top = field.Y+(float)(field.Height*y)/MapHeight;
graphics.DrawLine(grid,field.Left,top,field.Right,top);
}
}
}
// Signs are not range-checked; the clip hides any that fall off the field.
foreach (Point sign in VillageMap.Signs.Keys) {
PointF spot = SurveyPoint(field,origin,World.Middle(sign));
graphics.FillRectangle(BrushOf(0xF2DEC3),spot.X-2f,spot.Y-2f,4f,4f);
}
PointF rest = SurveyPoint(field,origin,World.Middle(RiverDistrict.Rest));
if (field.Contains(Point.Round(rest))) {
DrawMapDot(graphics,rest,Game.RestReady ? 0xF6C977 : 0xA7A88D,4f);
Write(graphics,Game.RestReady ? "木棉驿站" : "旧驿站",smallFont,Cream,rest.X+6f,rest.Y+3f);
}
foreach (Campfire fire in Game.Map.KnownFires) {
PointF spot = SurveyPoint(field,origin,fire.Center);
if (field.Contains(Point.Round(spot))) DrawMapDot(graphics,spot,fire.Fuel > 0f ? 0xF7A757 : 0xAC9F94,3.5f);
}
// The shortcut trail and resource sites appear only after the lookout is restored.
if (Game.Lookout == TowerTask.Restored) {
PointF[] shortcut = new PointF[VillageMap.Shortcut.Length];
for (int i=0;i<shortcut.Length;i++) {
shortcut[i] = SurveyPoint(field,origin,World.Middle(VillageMap.Shortcut[i]));
}
using (Pen trail = new Pen(Artwork.ColorOf(0xF3DEA8),2f){DashStyle=DashStyle.Dash}) {
graphics.DrawLines(trail,shortcut);
}
foreach (Point site in World.ResourceSites.Keys) {
Item resource;
if (Game.Map.TryResource(site,out resource)) {
DrawMapDot(graphics,SurveyPoint(field,origin,World.Middle(site)),resource == Item.Stone ? 0xCAC8B7 : 0xA7D68B,2.7f);
}
}
}
foreach (KeyValuePair<Point,PinKind> pin in Game.Pins) {
PointF spot = SurveyPoint(field,origin,World.Middle(pin.Key));
if (field.Contains(Point.Round(spot))) DrawMapDot(graphics,spot,PinColor(pin.Value),4f);
}
foreach (VillageSite village in VillageMap.Villages) {
PointF spot = SurveyPoint(field,origin,World.Middle(village.Center));
if (field.Contains(Point.Round(spot))) {
DrawMapDot(graphics,spot,0xF8D88F,4.5f);
float width = graphics.MeasureString(village.Name,smallFont).Width+8f;
float left = Math.Min(field.Right-width-2f,spot.X+8f);
graphics.FillRectangle(BrushOf(0x3A362A),left,spot.Y-9f,width,19f);
Write(graphics,village.Name,smallFont,Cream,left+2f,spot.Y-8f);
}
}
PointF station = SurveyPoint(field,origin,World.Middle(VillageMap.Houses[14].Cell));
if (field.Contains(Point.Round(station))) {
DrawMapDot(graphics,station,0xC9AFCF,3.8f);
Write(graphics,"旧考察站",smallFont,Cream,station.X+5f,station.Y-14f);
}
if (Game.RelicChart) {
for (int i=0;i<VillageMap.RelicCaches.Length;i++) {
// Caches whose bit is set in RelicNotes are skipped; only unset bits get a dot.
if ((Game.RelicNotes & 1 << i) == 0) {
DrawMapDot(graphics,SurveyPoint(field,origin,World.Middle(VillageMap.RelicCaches[i])),0xD2B1DF,4f);
}
}
}
Point? target = Game.Task == Quest.ExploreRiver ? VillageMap.EastCamp
: Game.Task == Quest.FindVillage || Game.Task == Quest.ReturnToChief ? VillageMap.Chief : (Point?)null;
// Carrying a delivery overrides the quest target for the ring.
if (Game.Delivery == DeliveryTask.Carrying) target = VillageMap.Houses[11].Cell;
PointF tower = SurveyPoint(field,origin,World.Middle(VillageMap.Tower));
if (field.Contains(Point.Round(tower))) {
DrawMapDot(graphics,tower,Game.Lookout == TowerTask.Restored ? 0xFFB85E : 0xF2DAC2,4f);
Write(graphics,Game.Lookout == TowerTask.Restored ? "瞭望台" : "旧瞭望台",smallFont,Cream,tower.X+6f,tower.Y-15f);
}
if (target.HasValue) {
PointF spot = SurveyPoint(field,origin,World.Middle(target.Value));
using (Pen ring = new Pen(Artwork.ColorOf(0xFFDF94),1.7f)) {
graphics.DrawEllipse(ring,spot.X-8f,spot.Y-8f,16f,16f);
}
}
DrawRouteTrace(graphics,field,origin,MapWidth,MapHeight);
DrawCoachMap(graphics,field,origin);
DrawRailMap(graphics,field,origin,MapWidth,MapHeight);
DrawTradeMarkers(graphics,field,origin,MapWidth,MapHeight,false);
DrawActivityMarkers(graphics,field,origin,MapWidth,MapHeight);
DrawFrontierMarkers(graphics,field,origin,MapWidth,MapHeight,false);
if (!Game.Underground) DrawMetroMap(graphics,field,origin,MapWidth,MapHeight,southAtlas);
PointF player = SurveyPoint(field,origin,Game.Player);
float pulse = 0.7f+0.3f*(float)Math.Sin(animationClock*5f);
using (Pen halo = new Pen(Faded(0xCAEDCC,0.6f),1.3f)) {
float radius = 6f+pulse*4f;
graphics.DrawEllipse(halo,player.X-radius,player.Y-radius,radius*2f,radius*2f);
}
DrawMapDot(graphics,player,0xD3F3CF,4.3f);
graphics.Restore(state);
// Tooltip precedence is trade place, then activity, then the first sign within about 7 pixels
// (squared 48); the loop stops at the first hit.
TradePlace? hovered = TradeAtMapPoint(field,mouse);
if (hovered.HasValue) {
DrawTradeTooltip(graphics,field,hovered.Value);
} else {
var activity = ActivityAtMapPoint(field,mouse);
if (activity.HasValue) {
DrawActivityTooltip(graphics,field,activity.Value.Item2);
} else {
foreach (KeyValuePair<Point,string> sign in VillageMap.Signs) {
PointF spot = SurveyPoint(field,origin,World.Middle(sign.Key));
if (field.Contains(mouse) && SurvivalGame.DistanceSquared(spot,mouse) <= 48f) {
float width = graphics.MeasureString(sign.Value,smallFont).Width+10f;
float left = Math.Min(field.Right-width,mouse.X+10f);
graphics.FillRectangle(BrushOf(0x3A362A),left,mouse.Y-22f,width,19f);
Write(graphics,sign.Value,smallFont,Cream,left+4f,mouse.Y-21f);
break;
}
}
}
}
int legendX = field.Right+23;
int legendY = field.Top+2;
Write(graphics,"北 ↑",labelFont,Cream,legendX,legendY);
Legend(graphics,legendX,legendY+30,0xD3F3CF,"当前位置");
Legend(graphics,legendX,legendY+48,0xF8D88F,"村落 / 任务点");
Legend(graphics,legendX,legendY+66,0xCDB684,"小路与桥");
Legend(graphics,legendX,legendY+84,0x88A3A0,Game.Map.FordsClosed ? "浅滩需游过" : "可涉水浅滩");
DrawMenuButton(graphics,FindWorkButton(field),"定位人力市场");
DrawMenuButton(graphics,TradeDirectoryButton(field),"店铺与交易地点");
for (int i=0;i<3;i++) {
PinKind kind = (PinKind)i;
Rectangle button = PinButton(field,i);
Panel(graphics,button,selectedPin == kind ? 0x856445 : 0x503B2E,0x8A6848);
Legend(graphics,button.X+8,button.Y+5,PinColor(kind),i == 0 ? "路线" : i == 1 ? "资源" : "危险");
}
if (!Game.Underground) {
DrawMenuButton(graphics,SouthAtlasButton(field),southAtlas ? "返回行军地图" : "查看锦河城南线");
}
DrawMenuButton(graphics,RouteModeButton(field),Game.SwimRoute ? "路线 · 优先直游" : "路线 · 优先走桥");
DrawMenuButton(graphics,RecenterButton(field),"定位我");
// Shows the pack notice if there is one, otherwise the trail status, otherwise a fixed hint.
string status = packNotice.Length > 0 ? packNotice : Game.TrailStatus;
if (status.Length == 0) status = "左键拖动 · 点击站点规划步行路线 · 右键标注";
Write(graphics,status,smallFont,Gold,frame.X+26,frame.Bottom-19);
}
private static int PinColor(PinKind kind) {
switch (kind) {
case PinKind.Resource: return 0xBDE592;
case PinKind.Route: return 0xBBD5EC;
}
// Any kind other than resource or route, including danger, gets this colour.
return 0xF1A58E;
}
private PointF SurveyPoint(Rectangle field, Point origin, PointF point) {
// Converts back to pixels without rounding, so a cell's middle lands inside that cell's pixel
// block.
return new PointF(field.X+(point.X-origin.X)*field.Width/MapWidth,field.Y+(point.Y-origin.Y)*field.Height/MapHeight);
}
}
}
