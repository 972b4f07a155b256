/*
 * Renders one frame of the world and the heads-up display onto a Graphics surface. DrawWorld first
 * works out the range of cells the window can show, then draws ground tiles at once. In the same
 * pass it fills the shared props, fires and walls lists. Lighting is laid over the ground, and the
 * gathered sprites are then layered against house walls by SortSceneProps and drawn with a night
 * tint. DrawHud paints the title, toolbar panels, minimap and a single toast, whose text is chosen
 * by a priority chain that ends in NearbySign.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SelreVio.Standalone
{
    sealed partial class GameWindow : System.Windows.Forms.Form
    {
        void DrawWorld(Graphics graphics)
        {
            // Each bound comes from the screen corner that reaches furthest in that direction once
            // unprojected. The pad of 20 px above and 200 px below the client area, plus 2 extra
            // cells on every side, lets tall sprites rooted off screen still be gathered.
            PointF topLeft = Unproject(new PointF(0, -20));
            int left = (int)Math.Floor(topLeft.X) - 2;
            int top = (int)Math.Floor(Unproject(new PointF(ClientSize.Width, -20)).Y) - 2;
            int right = (int)Math.Ceiling(Unproject(new PointF(ClientSize.Width, ClientSize.Height + 200)).X) + 2;
            int bottom = (int)Math.Ceiling(Unproject(new PointF(0, ClientSize.Height + 200)).Y) + 2;
            // These lists are rebuilt every frame. fires must be filled by the tile loop before
            // DrawFirelight reads it, and walls before SortSceneProps merges them.
            props.Clear();
            fires.Clear();
            walls.Clear();
            for (int y = top; y <= bottom; y++) for (int x = left; x <= right; x++)
            {
                var cell = new Point(x, y);
                // Underground, only cells of the mine site are drawn.
                if (Game.Underground && !ExpansionSites.Mine.Contains(cell)) continue;
                if (!Game.Map.TryGround(cell, out Terrain terrain)) continue;
                PointF center = Project(World.Middle(cell));
                var viewport = ClientSize;
                // Skips tiles whose centre is more than 116 px past either side, 30 px above the
                // top or 196 px below the bottom of the client area.
                if (center.X < -116 || center.X > viewport.Width + 116 || center.Y < -30 || center.Y > viewport.Height + 196)
                    continue;
                // A ford is painted as water while fords are closed. The cell hash is passed on so
                // the tile's shade and speckles stay the same from frame to frame.
                DrawTile(graphics, center, terrain == Terrain.Ford && Game.Map.FordsClosed ? Terrain.Water : terrain, World.Hash(x, y));
                if (Game.Underground) DrawMineGround(graphics, cell, center, terrain);
                else DrawRailGround(graphics, cell, center);
                if (Game.Map.HasTree(cell)) props.Add(new Prop(center, art.Tree, cell));
                if (Game.Map.TryResource(cell, out Item item)) props.Add(new Prop(center, art.ItemIcon(item), cell));
                AddFrontierTile(graphics, cell, center);
                // Houses go to walls rather than props, because SortSceneProps orders every other
                // sprite around them.
                if (VillageMap.TryHouse(cell, out HouseSite house)) AddHouseProp(house, center);
                AddActivityProp(cell, center);
                if (!Game.Underground && Array.IndexOf(SouthDistrict.Stops, cell) >= 0)
                    props.Add(new Prop(center, art.MetroEntrance, null));
                // A story flag replaces any sign on the same cell. Signs on coach stops are not
                // drawn.
                if (Game.IsStoryFlag(cell))
                    props.Add(new Prop(center, art.FishingFlag, null));
                else if (VillageMap.Signs.ContainsKey(cell) && !CoachRoutes.IsStop(cell))
                    props.Add(new Prop(center, art.Sign, null));
                AddRoadProps(cell, terrain, center, World.Hash(x, y));
                ExtraSceneProp(cell, center);
                if (Game.RelicChart && Array.IndexOf(VillageMap.RelicCaches, cell) >= 0)
                    props.Add(new Prop(center, art.JournalCache, null));
                if (cell == VillageMap.Tower)
                    props.Add(new Prop(center, Game.Lookout == TowerTask.Restored ? art.RestoredTower : art.RuinedTower, null));
                if (Game.Map.TryBuilding(cell, out Construction construction))
                {
                    // The sprite is drawn at the animated position, but its depth argument is the
                    // tile's own centre.Y, so the placement animation never changes sort order.
                    PointF render = AnimatePlacement(cell, center);
                    if (construction != Construction.Campfire)
                        props.Add(new Prop(render, BuildingSprite(construction, cell), null, 1, 0, false, center.Y));
                    else if (Game.Map.TryFire(cell, out Campfire fire))
                    {
                        // Only burning fires join fires and so cast a glow. A fire with no fuel
                        // shows embers.
                        props.Add(new Prop(render, fire.Fuel > 0 ? FireSprite() : art.Embers, null, 1, 0, false, center.Y));
                        if (fire.Fuel > 0) fires.Add(fire);
                    }
                }
            }
            // The night tint and firelight are drawn after the ground and before any sprite, so
            // they darken tiles only. Sprites get their own tint below.
            float darkness = Darkness();
            DrawNightTint(graphics, darkness);
            DrawFirelight(graphics, darkness);
            if (!Game.Underground) DrawRailLines(graphics);
            if (!Game.Underground)
                DrawRailPlatforms(graphics);
            DrawTracks(graphics);
            DrawDistrictDetails(graphics);
            // The placement ghost appears only when no overlay or dialogue is open and the mouse
            // is inside the client area but outside the header, toolbar, minimap frame and wallet.
            if (Game.Placing && overlay == Overlay.None && !Game.IsDialogueOpen && ClientRectangle.Contains(mouse) && !Header().Contains(mouse) && !Toolbar().Contains(mouse) && !MiniFrame().Contains(mouse) && !WalletArea.Contains(mouse))
            {
                Point preview = World.Cell(Unproject(mouse));
                PointF center = Project(World.Middle(preview));
                // A cell is valid when PlacementProblem returns null. The outline colour and the
                // fourth Prop argument, 0.65 or 0.32, both follow that result.
                bool valid = Game.PlacementProblem(preview) == null;
                SetDiamond(center);
                using (var pen = new Pen(Artwork.ColorOf(valid ? 0xB8EC99 : 0xFF866B), 3f)) graphics.DrawPolygon(pen, diamond);
                props.Add(new Prop(center, art.ItemIcon(SurvivalGame.Kit(Game.Selected)), null, valid ? 0.65f : 0.32f));
            }
            AddCoaches();
            DrawEarthPreview(graphics);
            AddFrontierActors();
            if (Game.RaftActive) props.Add(new Prop(Project(Game.Player), art.RaftSprite));
            // The player sprite is left out while seated in a coach, riding the tram, or driving
            // the freight or mine-cart vehicle.
            if (!Game.CoachSeated && !Game.OnTram && Game.DrivenVehicle != FrontierVehicle.Freight && Game.DrivenVehicle != FrontierVehicle.MineCart) props.Add(PlayerProp());
            AddTram();
            foreach (HouseSite house in VillageMap.Houses)
            {
                VillagerPose pose = VillageLife.Get(house, Game.Hour, Game.Map.VillageBridgeOpen, Game.DenProgress == 5);
                // A villager is skipped when staffed at a story counter, not visible, or standing
                // on a cell with no ground.
                if (Game.StoryCounterStaffed(house) || !pose.Visible || !Game.Map.TryGround(World.Cell(pose.Position), out Terrain _)) continue;
                PointF center = Project(pose.Position);
                if (center.X < -130 || center.X > ClientSize.Width + 130 || center.Y < -100 || center.Y > ClientSize.Height + 130) continue;
                // Walk frames run 1 to 4 and advance five times a second. Adding house.Id offsets
                // each villager so they don't step in unison.
                Bitmap sprite = pose.Walking ? art.Scout(pose.Facing, 1 + (int)(Game.PlayTime * 5 + house.Id) % 4) :
                    house.Role == HouseRole.Chief ? art.Chief : art.Villager(house.Role);
                // The sine bob moves the sprite by at most 1.1 px, while the depth argument stays
                // the unbobbed centre.Y.
                props.Add(new Prop(new PointF(center.X, center.Y + (float)Math.Sin(Game.PlayTime * 3 + house.Id) * 1.1f), sprite, null, 1, 0, false, center.Y));
            }
            foreach (SurvivalGame.Beast beast in Game.Beasts) props.Add(BeastProp(beast));
            AddRoadTravelers();
            if (Game.CourierVisible)
                props.Add(new Prop(Project(Game.CourierPosition), Game.CourierWalking ?
                    art.Scout(Facing.South, 1 + (int)(Game.PlayTime * 5) % 4) : art.Villager(HouseRole.Guide)));
            if (Game.CityWorkerVisible)
                props.Add(new Prop(Project(Game.CityWorker), art.Scout(Facing.South, 1 + (int)(Game.PlayTime * 4) % 4)));
            SortSceneProps();
            // Sprite tint uses the same alpha as DrawNightTint, divided by 255. For example,
            // darkness 0.5 gives (int)75.5 = 75, so tint is about 0.294. Below 0.01 there is no
            // tint and attributes stays null.
            float tint = darkness < 0.01f ? 0 : (int)(darkness * 151) / 255f;
            using (ImageAttributes attributes = tint > 0 ? SpriteTint(tint, 1f) : null)
                foreach (Prop prop in props)
                {
                    // Flame sprites bypass the tint so burning fires stay bright at night.
                    bool flame = ReferenceEquals(prop.Sprite, art.Fire) || ReferenceEquals(prop.Sprite, art.FireStep);
                    DrawProp(graphics, prop, flame ? null : attributes, flame ? 0 : tint);
                }
            if (Game.LampLit) DrawLanternLight(graphics, darkness);
            if (Game.Wading) DrawWadeSplash(graphics);
            DrawWorldEffects(graphics);
            DrawReadTrack(graphics);
            DrawFishing(graphics);
            if (!Game.Underground) DrawRain(graphics);
            DrawFieldFocus(graphics);
        }

        /// <summary>
        /// A rest stop shows its restored picture once the game reports it ready. Every house prop
        /// carries its HouseSite, which SortSceneProps needs for the footprint test.
        /// </summary>
        void AddHouseProp(HouseSite house, PointF screen)
        {
            Bitmap picture = (house.Role == HouseRole.RestStop && Game.RestReady) ? art.RestoredStop : art.House((int)house.Role);
            walls.Add(new Prop(screen, picture, null, 1, 0, false, null, house));
        }

        /// <summary>
        /// Gives each non-wall prop an even layer 2k, meaning it sits after wall k-1 and before
        /// wall k once walls are sorted by depth. Walls take the odd layers 2i+1. A prop starts
        /// after every wall no deeper than itself. It is pushed behind the first overlapping wall
        /// whose footprint edge lies in front of it, and kept after the last overlapping wall it
        /// stands in front of. The front limit wins. Example: wall A has depth 100 and wall B depth
        /// 200, and a prop of depth 150 overlaps B behind its footprint. Then rearIndex=1,
        /// frontIndex=1 and matchingIndex=-1, giving layer 2, between A (1) and B (3).
        /// </summary>
        void SortSceneProps()
        {
            walls.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            for (int i = 0; i < props.Count; i++)
            {
                Prop prop = props[i];
                RectangleF bounds = SpriteBounds(prop.Screen, prop.Sprite);
                int rearIndex = 0, frontIndex = walls.Count, matchingIndex = -1;
                for (int j = 0; j < walls.Count; j++)
                {
                    Prop wall = walls[j];
                    if (wall.Depth <= prop.Depth) rearIndex++;
                    if (!bounds.IntersectsWith(SpriteBounds(wall.Screen, wall.Sprite))) continue;
                    // The footprint's front edge is measured at the prop's horizontal offset from
                    // the house, so a sprite beside a house corner can still sort in front of it.
                    float footDepth = wall.Screen.Y + wall.House.Footprint.FrontDepth(prop.Screen.X - wall.Screen.X);
                    if (prop.Depth >= footDepth) matchingIndex = j;
                    else frontIndex = Math.Min(frontIndex, j);
                }
                prop.Layer = 2 * Math.Min(frontIndex, Math.Max(rearIndex, matchingIndex + 1));
                // The prop is written back so the new Layer is stored in the list.
                props[i] = prop;
            }
            for (int i = 0; i < walls.Count; i++)
            {
                Prop wall = walls[i];
                wall.Layer = 2 * i + 1;
                // Walls join props only after every prop is layered, so they are not tested
                // against each other. Calling this twice in one frame would add them again.
                props.Add(wall);
            }
            // Within one layer, props fall back to depth order.
            props.Sort((a, b) => a.Layer == b.Layer ? a.Depth.CompareTo(b.Depth) : a.Layer.CompareTo(b.Layer));
        }

        void DrawTile(Graphics graphics, PointF position, Terrain terrain, int hash)
        {
            SetDiamond(position);
            // hash % 5 picks one of five shades for the terrain type.
            graphics.FillPolygon(BrushOf(GroundColors[(int)terrain, hash % 5]), diamond);
            if (terrain == Terrain.Bridge) graphics.DrawLine(Pens.Tan, position.X - 15f, position.Y + 4, position.X + 15f, position.Y - 10);
            if (terrain == Terrain.Paving)
            {
                graphics.DrawLine(Pens.DimGray, position.X - 13, position.Y + 4, position.X + 14, position.Y - 9);
                if (hash % 2 == 0) graphics.DrawLine(Pens.Gray, position.X - 7, position.Y - 3, position.X + 10, position.Y + 5);
            }
            // Only cells whose hash is a multiple of 5 get speckles. On water the speckle is wider
            // and sways up to 4 px with the animation clock.
            if (hash % 5 != 0) return;
            float offset = terrain == Terrain.Water ? (float)Math.Sin(animationClock * 2.3f + hash % 13) * 4 : 0;
            float x = position.X + hash % 23 - 11 + offset, y = position.Y + hash % 9 - 4;
            int color = terrain == Terrain.Water ? 0x608E8D : terrain == Terrain.Ford ? 0x738451 : 0x80563D;
            graphics.FillRectangle(BrushOf(color), x, y, terrain == Terrain.Water ? 12 : 3, 2);
            graphics.FillRectangle(BrushOf(color), x + 7, y + 4, 2, 2);
        }

        /// <summary>
        /// Writes into the shared diamond array, so each caller must draw the polygon before the
        /// next call. The extra 0.7 px on three corners makes neighbouring tiles overlap and hides
        /// seams.
        /// </summary>
        void SetDiamond(PointF center)
        {
            diamond[0] = new PointF(center.X, center.Y - HalfHeight);
            diamond[1] = new PointF(center.X + HalfWidth + 0.7f, center.Y);
            diamond[2] = new PointF(center.X, center.Y + HalfHeight + 0.7f);
            diamond[3] = new PointF(center.X - HalfWidth - 0.7f, center.Y);
        }

        /// <summary>
        /// Smoothstep of the distance, in 2.2-hour units, to the nearer edge of the 5.2 to 19.4 day
        /// window. At hour 12 the clamped value is 1, so darkness is 0. At hour 6.3 it is 0.5, so
        /// darkness is 0.5. Before 5.2 or after 19.4 darkness is 1. Underground it is fixed at
        /// 0.93.
        /// </summary>
        float Darkness()
        {
            if (Game.Underground) return 0.93f;
            float interval = Math.Min((Game.Hour - 5.2f) / 2.2f, (19.4f - Game.Hour) / 2.2f);
            float value = Math.Max(0, Math.Min(1, interval));
            return 1 - value * value * (3 - 2 * value);
        }

        void DrawNightTint(Graphics graphics, float darkness)
        {
            if (darkness < 0.01f) return;
            // Alpha runs up to 151 at full darkness, the same factor used for sprite tint in
            // DrawWorld.
            using (var tint = new SolidBrush(Color.FromArgb((int)(darkness * 151), 15, 23, 54)))
                graphics.FillRectangle(tint, ClientRectangle);
        }

        void DrawFirelight(Graphics graphics, float darkness)
        {
            foreach (Campfire fire in fires)
            {
                PointF center = Project(fire.Center);
                // 1.414214 is √2. It turns the fire radius into the semi-axes of a screen ellipse
                // using the tile half-width and half-height.
                float radiusX = fire.Radius * HalfWidth * 1.414214f, radiusY = fire.Radius * HalfHeight * 1.414214f;
                var bounds = new RectangleF(center.X - radiusX, center.Y - radiusY, radiusX * 2, radiusY * 2);
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(bounds);
                    using (var glow = new PathGradientBrush(path))
                    {
                        // Flicker stays between 0.8 and 1.0. The centre alpha therefore ranges
                        // from about 17–22 in daylight to 112–140 at full darkness, and fades to
                        // fully transparent at the rim.
                        float flicker = 0.9f + 0.1f * (float)Math.Sin(Game.PlayTime * 9);
                        glow.CenterColor = Color.FromArgb((int)((22 + darkness * 118) * flicker), 0xE8, 0x80, 0x38);
                        glow.SurroundColors = new[] { Color.FromArgb(0, 0xE8, 0x80, 0x38) };
                        graphics.FillPath(glow, path);
                    }
                }
                if (Game.IsNight) using (var light = new Pen(Color.FromArgb(66, 245, 181, 91), 1.2f))
                    graphics.DrawEllipse(light, bounds);
            }
        }

        /// <summary>
        /// Swaps between the two flame frames every eighth of a second.
        /// </summary>
        Bitmap FireSprite() { return ((int)(Game.PlayTime * 8) % 2 == 0) ? art.Fire : art.FireStep; }

        /// <summary>
        /// Any construction not listed, including plain walls, uses the wall sprite. Campfires
        /// never reach here from DrawWorld.
        /// </summary>
        Bitmap BuildingSprite(Construction construction, Point cell)
        {
            switch (construction)
            {
                case Construction.Storage: return art.Storage;
                case Construction.Gate: return Game.Map.GateOpen(cell) ? art.GateOpen : art.GateClosed;
                case Construction.Shelter: return art.Shelter;
                default: return art.Wall;
            }
        }

        /// <summary>
        /// Sprites are drawn at twice their size, centred on the foot point. Their bottom sits 8
        /// screen px below it. For example, a 16×20 image at (100,200) gives x 84, y 168, width 32,
        /// height 40.
        /// </summary>
        static RectangleF SpriteBounds(PointF foot, Bitmap image)
        {
            return new RectangleF(foot.X - image.Width * 2 * 0.5f, foot.Y - (image.Height - 4) * 2, image.Width * 2, image.Height * 2);
        }

        Rectangle Header() { return new Rectangle((ClientSize.Width - 370) / 2, 17, 370, 78); }
        Rectangle Toolbar() { return new Rectangle(20, ClientSize.Height - 54, ClientSize.Width - 40, 35); }
        Rectangle DialoguePanel()
        {
            // DialogueOffset moves the panel vertically. ContinueButton follows it because it is
            // placed from this rectangle.
            return new Rectangle(50, ClientSize.Height - 255 + DialogueOffset(), ClientSize.Width - 100, 169);
        }
        Rectangle ContinueButton()
        {
            Rectangle panel = DialoguePanel();
            return new Rectangle(panel.Right - 128, panel.Bottom - 48, 105, 29);
        }

        void DrawHud(Graphics graphics)
        {
            Rectangle header = Header();
            CenterText(graphics, "荒野远征", titleFont, Cream, header, 0);
            CenterText(graphics, Game.LocationName(), labelFont, 0xF2D09A, header, 36);
            if (Game.OnMetro) DrawOnboardMetroRoute(graphics);
            // Game.Hour becomes minutes for the clock. For example, 13.75 gives 825, shown as
            // 13:45.
            int minutes = (int)(Game.Hour * 60);
            Rectangle toolbar = Toolbar();
            var health = new Rectangle(toolbar.X, toolbar.Y, 212, toolbar.Height);
            Panel(graphics, health, 0x3D3128, 0x8E6A4A);
            Write(graphics, $"生命 {Game.Health}   木材 {Game.Wood}", labelFont, Cream, health.X + 12, health.Y + 6);
            var stamina = new Rectangle(toolbar.X + 222, toolbar.Y, 156, toolbar.Height);
            Panel(graphics, stamina, 0x3D3128, 0x8E6A4A);
            Write(graphics, $"体力 {Math.Ceiling(Game.Stamina):0}", smallFont, Cream, stamina.X + 9, stamina.Y + 3);
            graphics.FillRectangle(BrushOf(0x29241E), stamina.X + 10, stamina.Bottom - 12, 136, 6);
            // Low stamina (below 30) takes colour priority over swimming.
            int staminaColor = Game.Stamina < 30 ? 0xE38D60 : Game.Swimming ? 0x70BCCC : 0xA8BF7A;
            // The bar fills 136 px at stamina 100. For example, stamina 50 gives 68 px.
            graphics.FillRectangle(BrushOf(staminaColor), stamina.X + 10, stamina.Bottom - 12, 136 * Game.Stamina / SurvivalGame.MaxStamina, 6);
            if (Game.HeldWeapon == Item.Revolver && overlay == Overlay.None && !Game.OnTram && !Game.MetroInterior && !Game.Indoors)
                Write(graphics, "已选左轮 · Tab 切换", smallFont, Gold, toolbar.X, toolbar.Y - 23);
            var time = new Rectangle(toolbar.Right - 247, toolbar.Y, 247, toolbar.Height);
            Panel(graphics, time, 0x3D3128, 0x8E6A4A);
            // Day is shown counting from 1.
            Write(graphics, $"第 {Game.Day} 天  {minutes / 60:00}:{minutes % 60:00}   {SurvivalGame.WeatherLabel(Game.Sky)}", smallFont, Cream, time.X + 11, time.Y + 8);
            if (!Game.Indoors && !Game.MetroInterior)
            {
                // The fire panel appears only outdoors, and only when NearbyFire finds a fire near
                // the player.
                Campfire nearby = Game.Map.NearbyFire(Game.Player);
                if (nearby != null)
                {
                    var fire = new Rectangle(toolbar.X + 388, toolbar.Y, 150, toolbar.Height);
                    Panel(graphics, fire, 0x3D3128, 0x8E6A4A);
                    Write(graphics, nearby.Fuel > 0 ? "篝火燃料 " + (int)Math.Ceiling(nearby.Fuel) + " / 108" : "篝火已熄灭", smallFont, Cream, fire.X + 9, fire.Y + 8);
                }
            }
            DrawWallet(graphics);
            if (overlay == Overlay.None)
            {
                if (!Game.MetroInterior) DrawMiniMap(graphics);
                if (Game.OnTram) DrawMenuButton(graphics, RailServiceButton(), "餐饮服务站");
            }
            // Only one message shows at a time. Dialogue comes first, then the downed state, game
            // messages, placement, earth tool, exhausted swimming and wading, and finally any
            // nearby sign.
            if (DialogueVisible) DrawDialogue(graphics);
            else if (Game.Health <= 0) DrawToast(graphics, "你倒下了。打开存档菜单可以读取上一次的进度。");
            else if (Game.Message.Length > 0) DrawToast(graphics, Game.Message);
            else if (Game.Placing) DrawToast(graphics, "放置" + SurvivalGame.BuildName(Game.Selected) + " · 左键确认，右键取消");
            else if (Game.EarthTool != EarthMode.Off) DrawToast(graphics, Game.EarthHint + " · 左键施工，右键收起");
            else if (Game.Swimming && Game.Stamina <= 0) DrawToast(graphics, "体力耗尽 · 可以慢游上岸恢复");
            else if (Game.Wading) DrawToast(graphics, "浅滩 · 正在涉水");
            else { string sign = NearbySign(); if (sign != null) DrawToast(graphics, sign); }
        }

        void CenterText(Graphics graphics, string text, Font font, int color, Rectangle region, int offset)
        {
            // The text is centred with a measured width. A dark copy drawn 2 px down and right
            // first acts as a drop shadow.
            float x = region.X + (region.Width - graphics.MeasureString(text, font).Width) * 0.5f;
            Write(graphics, text, font, 0x2D241D, x + 2, region.Y + offset + 2);
            Write(graphics, text, font, color, x, region.Y + offset);
        }

        /// <summary>
        /// Returns the first prompt that applies, in a fixed priority order, or null when none
        /// does. Vehicle and tram states are checked before location prompts.
        /// </summary>
        string NearbySign()
        {
            if (Game.OnFrontierVehicle) return Game.FrontierVehicleStatus;
            if (Game.Indoors) return null;
            if (Game.OnTram && !Game.CabinOutside)
            {
                if (!Game.CabinSeated) return (Game.TramWaiting ? "停站 · 车厢两端可下车" : "靠近座位，" + controls.Label(Control.Interact) + " 坐下") + " · F4 车外";
                return "窗边座位 · " + controls.Label(Control.Interact) + " 起身 · F3 换侧 · F4 车外";
            }
            string tram = Game.TramPrompt;
            // A moving tram shows its prompt alone. Otherwise the interact key is appended.
            if (tram != null) return (Game.OnTram && !Game.TramWaiting) ? tram : tram + " · " + controls.Label(Control.Interact);
            if (Game.OnMetro)
            {
                string key = controls.Label(Control.Interact);
                if (Game.CabinOutside)
                    return Game.MetroWaiting ? key + " 下车 · F4 回车厢" : "F4 回车厢";
                if (Game.CabinSeated) return key + " 起身 · F3 换窗 · F4 车外";
                return Game.MetroWaiting ? "到站 · 到车厢两端按 " + key + " 下车" :
                    "靠近座位按 " + key + " 坐下 · F4 车外";
            }
            if (Game.InMetroStation) return Game.MetroStationPrompt(controls.Label(Control.Interact));
            string vehicle = Game.FrontierPrompt();
            if (vehicle != null) return vehicle + " · " + controls.Label(Control.Interact);
            int stop = Game.MetroStopNearby();
            // A metro stop prompt is suppressed on the tram, in a rail station, underground or
            // while swimming.
            if (stop >= 0 && !Game.OnTram && !Game.InRailStation && !Game.Underground && !Game.Swimming)
                return SouthDistrict.Names[stop] + " · " + controls.Label(Control.Interact) + " 下楼进入站厅";
            string activity = Game.ActivityPrompt();
            if (activity != null) return activity + " · " + controls.Label(Control.Interact);
            string site = Game.SitePrompt();
            if (site != null) return site + " · " + controls.Label(Control.Interact);
            string coach = Game.CoachHint;
            if (coach != null) return Game.CoachMoving ? coach : coach + " · " + controls.Label(Control.Interact);
            // These squared thresholds are radii of 1.15 cells for boards, 1.55 for fishing spots
            // and 2.5, inclusive, for signs. The first match in iteration order wins.
            foreach (Point board in RiverDistrict.Boards)
                if (SurvivalGame.DistanceSquared(Game.Player, World.Middle(board)) < 1.3225f)
                    return "村落委托板 · " + controls.Label(Control.Interact) + " 查看";
            foreach (Point spot in RiverDistrict.FishingSpots)
                if (SurvivalGame.DistanceSquared(Game.Player, World.Middle(spot)) < 2.4025f)
                    return Game.Sky == Weather.Downpour && spot == RiverDistrict.FishingSpots[0] ? "浅滩涨水 · 去木桥旁钓鱼" : "河边钓点 · " + controls.Label(Control.Fish) + " 抛线";
            foreach (var sign in VillageMap.Signs)
                if (SurvivalGame.DistanceSquared(Game.Player, World.Middle(sign.Key)) <= 6.25f) return sign.Value;
            return null;
        }

        /// <summary>
        /// Forwards the current game to the QuestText overload.
        /// </summary>
        string QuestText() { return QuestText(Game); }
    }
}
