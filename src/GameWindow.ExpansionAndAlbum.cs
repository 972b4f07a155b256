/*
 * Draws and handles input for several panels and world layers of the main form, as one part of the
 * GameWindow class. Each draw method has a matching click method that rebuilds the same rectangles
 * (RouteRow, ShopRow, SupplyOrderRow, BoothTile, ActivityNav), so a change to the layout of one
 * must be made in the other. Results from Game calls are shown by copying Game.Message into
 * packNotice, which the next draw writes at the bottom of the panel. Tile methods add entries to
 * the shared props list and reshape the shared diamond through SetDiamond, while the festival
 * booths keep their state in form fields that BeginBonus resets.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    internal sealed partial class GameWindow : Form
    {
        /// <summary>
        /// Has two modes. The field and city decision overlays show a prompt with two or three
        /// choice buttons and stop there. Every other overlay draws a buy/sell list, where camp
        /// (the rest shop) uses Game.ShopPrice and no stock, and the other shop uses the metro
        /// price and stock.
        /// </summary>
        private void DrawExpansionShop(Graphics g, Rectangle frame)
        {
            if (overlay == Overlay.FieldDecision || overlay == Overlay.CityDecision)
            {
                var prompt = overlay == Overlay.FieldDecision ? Game.FieldPrompt() : Game.CityPrompt();
                Write(g, prompt.name, bodyFont, Gold, frame.X + 32, frame.Y + 74);
                g.DrawString(prompt.prompt, labelFont, BrushOf(Cream), new RectangleF(frame.X + 32, frame.Y + 108, frame.Width - 70, 86));
                DrawMenuButton(g, RouteRow(frame, 2), prompt.first);
                DrawMenuButton(g, RouteRow(frame, 3), prompt.second);
                // The third button is drawn only when its text is non-empty, so a prompt can offer
                // just two choices.
                if (prompt.third.Length > 0) DrawMenuButton(g, RouteRow(frame, 4), prompt.third);
                Write(g, packNotice, smallFont, Gold, frame.X + 32, frame.Bottom - 55);
                return;
            }

            bool camp = overlay == Overlay.RestShop;
            Write(g, SurvivalGame.MoneyText(Game.Cents), labelFont, Gold, frame.X + 26, frame.Y + 62);
            var choices = ShopItems();
            // At rest level 1 the camp shows only the first three items. The same count is used
            // again in ExpansionShopClick, so hidden rows cannot be clicked.
            int visibleChoices = camp && Game.RestLevel == 1 ? 3 : choices.Length;
            for (int i = 0; i < visibleChoices; i++)
            {
                Item item = choices[i];
                Rectangle row = ShopRow(frame, i);
                // -1 means "no stock limit" and hides the stock text below, while 0 turns the buy
                // button into the out-of-stock label.
                int stock = camp ? -1 : Game.MetroShopStock(item);
                int buyPrice = camp ? Game.ShopPrice(item) : Game.MetroStoreSalePrice(item);
                Panel(g, row, 0x4D392D, 0x806347);
                g.DrawImage(art.ItemIcon(item), new Rectangle(row.X + 4, row.Y + 4, 31, 31));
                Write(g, ItemName(item) + $" ×{Game.Pack.Quantity(item)}" + (stock < 0 ? "" : $" · 库存 {stock}"), smallFont, Cream, row.X + 38, row.Y + 4);
                // Prices are held in cents and shown with two decimals, so 1250 prints as 12.50.
                Write(g, $"收 {buyPrice / 100.0:0.00}  售 {Game.CurrentShopBuyPrice(item, camp) / 100.0:0.00}",
                    smallFont, Gold, row.X + 38, row.Y + 21);
                DrawMenuButton(g, ShopBuy(row), stock == 0 ? "缺货" : "买一件");
                DrawMenuButton(g, ShopSell(row), "卖一件");
            }
            // Supply orders exist only outside the camp, and Item.Empty means no order is open, so
            // both order buttons are hidden.
            Item wanted = camp ? Item.Empty : Game.MetroSupplyItem();
            if (wanted != Item.Empty)
            {
                DrawMenuButton(g, SupplyOrderRow(frame, 0), $"收购单 · 交 3 {ItemName(wanted)} · {SurvivalGame.MoneyText(Game.MetroSupplyPay(wanted))}");
                DrawMenuButton(g, SupplyOrderRow(frame, 1), "标记该店，采集或采购后回来交货");
            }
            if (Game.Room?.Id == 88) DrawMenuButton(g, SupplyOrderRow(frame, 2), "和老板聊聊 · 夜宵铺最后一单");
            Write(g, packNotice, smallFont, Gold, frame.X + 26, frame.Bottom - 39);
        }

        /// <summary>
        /// Runs the same geometry as DrawExpansionShop in reverse. The first rectangle that
        /// contains the click wins and the method returns, so overlapping rows never fire twice.
        /// </summary>
        private void ExpansionShopClick(Rectangle frame, Point click)
        {
            if (overlay == Overlay.FieldDecision || overlay == Overlay.CityDecision)
            {
                for (int choice = 0; choice < 3; choice++)
                {
                    var row = RouteRow(frame, choice + 2);
                    if (!row.Contains(click)) continue;
                    // A true result from the choice method means the decision is settled and the
                    // overlay closes. Otherwise the game's message is shown and the panel stays
                    // open.
                    if (overlay == Overlay.FieldDecision ? Game.ChooseFieldAction(choice) : Game.ChooseCityAction(choice)) SetOverlay(Overlay.None);
                    else packNotice = Game.Message;
                    return;
                }
                return;
            }

            bool camp = overlay == Overlay.RestShop;
            // The story button is tested before the order and item rows, in the same room check
            // that decides whether DrawExpansionShop drew it.
            if (Game.Room?.Id == 88)
            {
                if (SupplyOrderRow(frame, 2).Contains(click)) { Game.OpenActivity(ActivityKind.MetroRegulars); return; }
            }
            Item wanted = camp ? Item.Empty : Game.MetroSupplyItem();
            if (wanted != Item.Empty)
            {
                if (SupplyOrderRow(frame, 0).Contains(click)) { Game.DeliverMetroSupply(wanted); packNotice = Game.Message; return; }
            }
            if (wanted != Item.Empty)
            {
                if (SupplyOrderRow(frame, 1).Contains(click)) { Game.MarkMetroSupplier(); packNotice = Game.Message; return; }
            }
            var choices = ShopItems();
            // The bound matches visibleChoices in DrawExpansionShop. A click in the buy rectangle
            // sets bought to true, and a click in the sell rectangle passes false to ShopDeal.
            for (int i = 0; i < (camp && Game.RestLevel == 1 ? 3 : choices.Length); i++)
            {
                Rectangle row = ShopRow(frame, i);
                bool bought = ShopBuy(row).Contains(click);
                if (!bought && !ShopSell(row).Contains(click)) continue;
                Game.ShopDeal(choices[i], bought, camp); packNotice = Game.Message; break;
            }
        }

        /// <summary>
        /// Marks the nearest interactable field site with a ring and the current Interact key
        /// label. Nothing is drawn while any overlay or dialogue is open, so the hint never sits
        /// over a panel.
        /// </summary>
        private void DrawFieldFocus(Graphics g)
        {
            if (overlay != Overlay.None || Game.IsDialogueOpen) return;
            Point? site = Game.NearbyFieldSite();
            if (!site.HasValue) return;
            PointF at = Project(World.Middle(site.Value));
            // The 28 by 14 ellipse is centred on the projected cell middle, which flattens it into
            // the isometric ground plane.
            using (var ring = new Pen(Artwork.ColorOf(0xFFCF77), 2f)) g.DrawEllipse(ring, at.X - 14f, at.Y - 7f, 28f, 14f);
            Write(g, controls.Label(Control.Interact), smallFont, 0xFFE4AA, at.X + 14f, at.Y - 19f);
        }

        /// <summary>
        /// Tints a mine floor cell according to the gallery number from ExpansionSites.GalleryAt: 1
        /// and 2 each get their own colour, and anything else gets a default brown. Water cells are
        /// left untouched.
        /// </summary>
        private void DrawMineGround(Graphics g, Point cell, PointF screen, Terrain terrain)
        {
            if (terrain == Terrain.Water) return;
            SetDiamond(screen);
            int gallery = ExpansionSites.GalleryAt(cell);
            int colour = gallery == 1 ? 0xA46B47 : gallery == 2 ? 0x5A6270 : 0x716355;
            using (var brush = new SolidBrush(Faded(colour, .62f))) g.FillPolygon(brush, diamond);
        }

        /// <summary>
        /// Queues story props for one cell, with each prop shown only while the matching story step
        /// is in range. For example, the fallen timber at the wreck shows only for FieldStep 1 and
        /// 2, and the embers at the camp only for 3 and 4. Several conditions can hold for the same
        /// cell, so more than one prop may be added.
        /// </summary>
        private void ExtraSceneProp(Point cell, PointF screen)
        {
            if (cell == StoryTrail.Wreck && Game.FieldStep is >= 1 and <= 2) props.Add(new Prop(screen, art.FallenTimber, null, 1f, 0f, false, null, null));
            if (cell == StoryTrail.Camp && Game.FieldStep is >= 3 and <= 4) props.Add(new Prop(screen, art.Embers, null, 1f, 0f, false, null, null));
            if (cell == StoryTrail.Shelter && Game.FieldStep is >= 5 and <= 6) props.Add(new Prop(screen, art.Shelter, null, 1f, 0f, false, null, null));
            // Three markers are set 22 pixels apart, centred on the cell and raised 26 pixels. The
            // first SignalLights of them show a lantern and the rest a sign, so with SignalLights
            // = 2 the icons are lantern, lantern, sign.
            if (cell == StoryTrail.Relay && Game.FieldStep >= 9) for (int i = 0; i < 3; i++) props.Add(new Prop(new PointF(screen.X + (i-1)*22, screen.Y - 26), i < Game.SignalLights ? art.ItemIcon(Item.Lantern) : art.Sign, null, 1f, 0f, false, screen.Y, null));
            // Three villagers sit 21 pixels apart and step 4 pixels lower each, so they stand in a
            // slanted line and not stacked.
            if (cell == CityStory.Picketers && Game.CityStep is >= 1 and <= 7) for (int i = 0; i < 3; i++) props.Add(new Prop(new PointF(screen.X + 21*(i-1), screen.Y + i*4), art.Villager(i == 0 ? HouseRole.Chief : i == 1 ? HouseRole.Cannery : HouseRole.RowHouse), null, 1f, 0f, false, null, null));
            // A closed mine pass draws a wall, and any other mine wall cell draws rock. Both only
            // appear while the player is underground.
            if (Game.Underground && (ExpansionSites.MineWall(cell) || Game.Map.MinePassClosed(cell))) props.Add(new Prop(screen, Game.Map.MinePassClosed(cell) ? art.Wall : art.MineRock, null, 1f, 0f, false, null, null));
            if (Game.MarkerAt(cell)) props.Add(new Prop(screen, cell == ExpansionSites.Winch ? art.Board : cell == ExpansionSites.Den ? art.MineRock : cell == ExpansionSites.Sighting ? art.Chief : art.FishingFlag, null, 1f, 0f, false, null, null));
        }

        private static string PhotoPath(Guid id)
        {
            // The "N" format writes the Guid as 32 hex digits with no hyphens, so every photo maps
            // to exactly one file name.
            return Path.Combine(PhotoFolder, id.ToString("N") + ".jpg");
        }

        /// <summary>
        /// Renders the whole scene offscreen at the client size and saves it as a JPEG. The photo
        /// is added to the game only after the save succeeds, so a failed write never leaves an
        /// album entry with no file.
        /// </summary>
        private void CaptureExpeditionPhoto()
        {
            // A full album refuses the capture before any file is made.
            if (Game.Photos.Count >= SurvivalGame.AlbumLimit) { ReportAlbumMessage("相册已满。"); return; }
            Guid id = Guid.NewGuid();
            try
            {
                Directory.CreateDirectory(PhotoFolder);
                using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
                using (var g = Graphics.FromImage(bitmap))
                {
                    DrawScene(g); bitmap.Save(PhotoPath(id), ImageFormat.Jpeg);
                }
                // photoIndex jumps to the new last entry, so the album opens on the photo just
                // taken.
                Game.AddPhoto(id); Game.ObserveFrontierPhoto(); photoIndex = Game.Photos.Count - 1;
            }
            catch (IOException) { ReportAlbumMessage("照片写入失败。"); }
            catch (UnauthorizedAccessException) { ReportAlbumMessage("照片写入失败。"); }
            catch (ExternalException) { ReportAlbumMessage("照片编码失败。"); }
        }

        private void ReportAlbumMessage(string text)
        {
            Game.ReportActivityMessage(text);
        }

        /// <summary>
        /// Shows one photo at a time with its place, day, time and weather. The decoded image is
        /// cached in albumPreview, keyed by previewId, so the file is read again only when the
        /// selected photo changes.
        /// </summary>
        private void DrawAlbum(Graphics g, Rectangle frame)
        {
            if (Game.Photos.Count == 0) { Write(g, "按 F2 拍摄当前画面。", labelFont, Cream, frame.X + 30, frame.Y + 88); return; }
            // Clamps the index into the photo range, because photos can be added or the index
            // moved elsewhere between draws.
            photoIndex = Math.Max(0, Math.Min(Game.Photos.Count - 1, photoIndex));
            var photo = Game.Photos[photoIndex];
            if (photo.Id != previewId)
            {
                albumPreview?.Dispose(); albumPreview = null; previewId = photo.Id;
                // The image is copied into a new Bitmap and the source is disposed. An Image
                // loaded from a file keeps that file open while it lives, and the copy lets the
                // file be released. Any load failure leaves albumPreview null, which shows the
                // missing-file text.
                try { using (var source = Image.FromFile(PhotoPath(photo.Id))) albumPreview = new Bitmap(source); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (ExternalException) { }
            }
            var canvas = new Rectangle(frame.X + 28, frame.Y + 77, frame.Width - 56, 280);
            if (albumPreview != null)
            {
                // Fits the photo inside the canvas by the smaller of the two ratios, then centres
                // it across and aligns it to the top. For example, 1280×720 into a 744×280 canvas
                // gives scale min(0.581, 0.389) = 0.389, which draws at about 498×280.
                float scale = Math.Min((float)canvas.Width / albumPreview.Width, (float)canvas.Height / albumPreview.Height);
                g.DrawImage(albumPreview, new RectangleF(canvas.X + (canvas.Width - albumPreview.Width * scale) / 2, canvas.Y, albumPreview.Width * scale, albumPreview.Height * scale));
            }
            else CenterText(g, "照片文件在这台电脑上找不到", labelFont, Gold, canvas, 100);
            Terrain terrain; World.TrySurveyTerrain(photo.Cell, out terrain);
            string home = VillageMap.Location(photo.Cell, terrain);
            // The day is shown as it is kept, counting from 1. Minutes become hh:mm, so
            // minute 425 reads 07:05.
            Write(g, $"{photoIndex + 1} / {Game.Photos.Count}  ·  {home}  ·  第 {photo.Day} 天 {photo.Minute / 60:00}:{photo.Minute % 60:00}  ·  {SurvivalGame.WeatherLabel(photo.Sky)}", smallFont, Cream, canvas.X, canvas.Bottom + 11);
            DrawMenuButton(g, ActivityNav(frame, 0), "上一张"); DrawMenuButton(g, ActivityNav(frame, 1), "下一张");
        }

        /// <summary>
        /// Gives the Manhattan distance between two indexes on a grid n columns wide. On a 3-wide
        /// grid, 5 and 8 give |2−2| + |1−2| = 1, which means they are adjacent. Indexes 2 and 3
        /// give 2 + 1 = 3, so the end of one row never counts as next to the start of the next.
        /// </summary>
        private static int TileDistance(int a, int b, int n)
        {
            return Math.Abs(a % n - b % n) + Math.Abs(a / n - b / n);
        }

        /// <summary>
        /// Resets every booth field to a fresh round, builds the board for the chosen kind, and
        /// only then opens the activity. The Timing booth needs only the reset values.
        /// </summary>
        private void BeginBonus(ActivityKind kind)
        {
            openedFirst = openedSecond = -1; pairsMask = completedPairs = puzzleMoves = targetPoints = 0;
            boothWon = false; throwsLeft = 3; timingStart = animationClock;
            if (kind == ActivityKind.Memory)
            {
                // Makes twelve cards, two of each of six faces, then does a Fisher–Yates shuffle
                // with the festival random generator.
                boothPieces = Enumerable.Range(0, 12).Select(i => i % 6).ToArray();
                for (int i = 11; i > 0; i--) { int j = festivalRandom.Next(i + 1); (boothPieces[i], boothPieces[j]) = (boothPieces[j], boothPieces[i]); }
            }
            else if (kind == ActivityKind.Slide)
            {
                // Starts from the solved layout 1…8 with the blank (0) in the last cell, then
                // makes 17 random legal slides. Because it only ever slides from solved, the
                // puzzle can always be solved. Skipping the previous blank cell keeps a move from
                // being undone straight away.
                boothPieces = Enumerable.Range(1, 8).Concat(new[] { 0 }).ToArray();
                int blank = 8, previous = -1;
                for (int i = 0; i < 17; i++)
                {
                    int[] options = Enumerable.Range(0, 9).Where(n => n != previous && TileDistance(n, blank, 3) == 1).ToArray();
                    int moved = options[festivalRandom.Next(options.Length)];
                    boothPieces[blank] = boothPieces[moved]; boothPieces[moved] = 0;
                    previous = blank; blank = moved;
                }
            }
            Game.OpenActivity(kind);
        }

        private Rectangle BoothTile(Rectangle f, int index, int columns)
        {
            // Four columns (Memory) use 73-pixel tiles on an 84-pixel pitch, and three columns
            // (Slide) use 87 on 98. For example, Memory index 5 is column 1, row 1, at offset
            // (126, 197).
            int side = columns == 4 ? 73 : 87;
            return new Rectangle(f.X + 42 + index % columns * (side + 11), f.Y + 113 + index / columns * (side + 11), side, side);
        }

        private float TargetCursor()
        {
            // A triangle wave from 0 to 1 and back to 0 over the time since timingStart. When the
            // elapsed time times 1.95 equals 1 the cursor is at 1, and at 2 it is back to 0, so
            // one sweep takes about 1.03 clock units.
            return 1f - Math.Abs(1f - (animationClock - timingStart) * 1.95f % 2f);
        }

        private void DrawBonusGame(Graphics g, Rectangle f)
        {
            var activity = Game.Activity;
            // A mismatched pair stays face up until peekEnds, and is turned back here on the first
            // draw after it.
            if (activity == ActivityKind.Memory && openedSecond >= 0 && animationClock >= peekEnds)
                openedFirst = openedSecond = -1;
            string instruction = activity == ActivityKind.Slide ? $"点击空格旁的方块，把 1 到 8 按顺序排好 · {puzzleMoves} 步"
                                : activity == ActivityKind.Memory ? $"翻两张牌找相同图案 · 已找到 {completedPairs}/6 对"
                                : $"指针进入中心区域时投出木环 · 剩余 {throwsLeft} 次 · 得分 {targetPoints}";
            Write(g, instruction, labelFont, Gold, f.X + 41, f.Y + 73);
            if (activity == ActivityKind.Timing)
            {
                var track = new Rectangle(f.X + 43, f.Y + 155, f.Width - 86, 43);
                Panel(g, track, 0x48362A, 0x9A7955);
                // The wide band (.32–.68) and the narrow band (.43–.57) match the 1-point and
                // 3-point limits in ClickBonusGame, .18 and .07 from the centre.
                g.FillRectangle(BrushOf(0x89754B), track.X + track.Width * .32f, track.Y + 4, track.Width * .36f, track.Height - 8);
                g.FillRectangle(BrushOf(0x96A870), track.X + track.Width * .43f, track.Y + 4, track.Width * .14f, track.Height - 8);
                g.FillRectangle(BrushOf(0xF2D394), track.X + track.Width * TargetCursor() - 3, track.Y - 8, 7, track.Height + 16);
                if (throwsLeft > 0) DrawMenuButton(g, ActivityChoice(f, 3), "投出木环");
            }
            else
            {
                int columns = activity == ActivityKind.Memory ? 4 : 3;
                for (int index = 0; index < boothPieces.Length; index++)
                {
                    var tile = BoothTile(f, index, columns);
                    // Bit index of pairsMask is set once that card has been matched.
                    bool matched = (pairsMask & 1 << index) != 0;
                    bool showing = activity == ActivityKind.Slide || matched || index == openedFirst || index == openedSecond;
                    Panel(g, tile, matched ? 0x626A44 : showing ? 0xA27D55 : 0x563E31, 0xC7A477);
                    // Slide tiles always show their number, and the blank shows nothing. Memory
                    // cards show their face only when matched or turned up, and the piece value
                    // 0–5 picks from the six face words.
                    string label = !showing ? "◆" : activity == ActivityKind.Slide ? boothPieces[index] == 0 ? "" : boothPieces[index].ToString() : new[] { "鱼", "灯", "叶", "车", "绳", "石" }[boothPieces[index]];
                    CenterText(g, label, bodyFont, Cream, tile, 23);
                }
            }
            Write(g, boothWon ? "挑战完成！" : packNotice, smallFont, Cream, f.X + 41, f.Bottom - 39);
            DrawMenuButton(g, ActivityNav(f, 0), "重新挑战"); DrawMenuButton(g, ActivityNav(f, 1), "返回节日");
        }

        /// <summary>
        /// Restart and return work even after a win. Any other click is ignored once boothWon is
        /// set.
        /// </summary>
        private void ClickBonusGame(Rectangle f, Point at)
        {
            var activity = Game.Activity;
            if (ActivityNav(f, 0).Contains(at)) { BeginBonus(activity); return; }
            if (ActivityNav(f, 1).Contains(at)) { Game.OpenActivity(ActivityKind.Festival); return; }
            if (boothWon) return;
            if (activity == ActivityKind.Timing)
            {
                if (throwsLeft == 0 || !ActivityChoice(f, 3).Contains(at)) return;
                // Scores by distance from the centre: 3 within .07, 1 within .18, and 0 otherwise.
                // After three throws, 3+1+1 = 5 wins, while 3+1+0 = 4 fails.
                float miss = Math.Abs(.5f - TargetCursor()); targetPoints += miss <= .07f ? 3 : miss <= .18f ? 1 : 0; throwsLeft--;
                boothWon = throwsLeft == 0 && targetPoints >= 5f;
                if (throwsLeft == 0 && !boothWon) packNotice = "至少拿到 5 分可以通关。";
                return;
            }
            for (int index = 0; index < boothPieces.Length; index++) if (BoothTile(f, index, activity == ActivityKind.Memory ? 4 : 3).Contains(at))
            {
                if (activity == ActivityKind.Slide)
                {
                    int blank = Array.IndexOf(boothPieces, 0);
                    // Only a tile next to the blank, by TileDistance, can slide into it.
                    if (TileDistance(index, blank, 3) != 1) return;
                    boothPieces[blank] = boothPieces[index]; boothPieces[index] = 0; puzzleMoves++;
                    // Solved means cells 0–7 hold 1–8 in order, which leaves the blank in the last
                    // cell.
                    boothWon = Enumerable.Range(0, 8).Select(n => boothPieces[n] == n + 1).All(ok => ok);
                    return;
                }
                // Clicks are ignored while a mismatched pair is still showing, on the card already
                // turned, or on a matched card.
                if (openedSecond >= 0 || openedFirst == index || (pairsMask & 1 << index) != 0) return;
                if (openedFirst < 0) { openedFirst = index; return; }
                if (boothPieces[openedFirst] == boothPieces[index])
                {
                    pairsMask |= 1 << openedFirst | 1 << index; completedPairs++; openedFirst = -1;
                    boothWon = completedPairs == 6; return;
                }
                // A miss leaves both cards up for .85 clock units, and DrawBonusGame then turns
                // them back.
                openedSecond = index; peekEnds = animationClock + .85f; return;
            }
        }

        /// <summary>
        /// Sets the audio scene on every call, then counts down untilFootstep by the distance
        /// travelled and plays one cue each time it runs out. The first matching movement mode
        /// decides both the cue and the next gap.
        /// </summary>
        private void Footsteps(float travel)
        {
            Audio.SetScene(Game.Sky, Game.Indoors || Game.InRailStation || Game.MetroInterior || (Game.OnTram && !Game.CabinOutside), Game.IsNight);
            // When standing still, the countdown is capped at .17, so the first step after moving
            // again sounds soon and does not wait out a long leftover gap.
            if (travel <= .0001f) { untilFootstep = Math.Min(untilFootstep, .17f); return; }
            untilFootstep -= travel; if (untilFootstep > 0) return;
            untilFootstep = Game.Sneaking ? 1.05f : .82f;
            // The gap alternates between .64 and 1.02 with the parity of the whole half-units of
            // coach distance, giving an uneven rhythm.
            if (Game.CoachMoving) { untilFootstep = (int)(Game.CoachDistance*2)%2==0 ? .64f : 1.02f; Audio.Play(SoundCue.BridgeStep, .72f); return; }
            if (Game.Swimming) { untilFootstep = Game.Stamina > 0 ? .95f : .56f; Audio.Play(SoundCue.SwimStroke, 1); return; }
            if (Game.Wading) { untilFootstep = .6f; Audio.Play(SoundCue.WadeStep, 1); return; }
            // Interior places use the floorboard cue, a bridge under the player uses the bridge
            // cue, and any other ground uses the natural step cue. Sneaking lowers the volume to
            // .48.
            SoundCue cue = Game.Indoors || Game.InRailStation || Game.MetroInterior || (Game.OnTram && !Game.CabinOutside) ? SoundCue.RoomStep : Game.Map.TryGround(World.Cell(Game.Player), out var ground) && ground == Terrain.Bridge ? SoundCue.BridgeStep : SoundCue.EarthStep;
            Audio.Play(cue, Game.Sneaking ? .48f : 1);
        }

        /// <summary>
        /// Maps game events to sound cues. The last case lists the events that are known to have no
        /// sound here.
        /// </summary>
        private void SoundEvent(GameEvent gameEvent)
        {
            switch (gameEvent.Type)
            {
                case GameEventType.HarvestSwing: Audio.Play(SoundCue.Swing, 1); break;
                case GameEventType.ConstructionPlaced: case GameEventType.ChestOpened: case GameEventType.GateChanged: case GameEventType.StorageChanged: case GameEventType.WorkbenchCrafted: Audio.Play(SoundCue.Wood, 1); break;
                // The volume falls by one seventeenth per unit of distance and never goes below
                // .2, so a beast 8.5 units away plays at .5.
                case GameEventType.BeastAttack: case GameEventType.BeastAlerted: { float ds = SurvivalGame.DistanceSquared(Game.Player, gameEvent.Position); Audio.Play(SoundCue.Wolf, Math.Max(.2f, 1f - (float)Math.Sqrt(ds) / 17f)); break; }
                case GameEventType.RevolverFired: Audio.Play(SoundCue.Pop, 1); break;
                case GameEventType.BranchCrack: { float ds = SurvivalGame.DistanceSquared(gameEvent.Position, Game.Player); Audio.Play(SoundCue.Wood, 1f - .055f * (float)Math.Sqrt(ds)); break; }
                case GameEventType.DeliveryAccepted: case GameEventType.DeliveryFinished: case GameEventType.RelicClue: case GameEventType.TradeMade: case GameEventType.Equipped: case GameEventType.MealCooked: case GameEventType.TrackRead: case GameEventType.RoadAction: case GameEventType.FishingBite: case GameEventType.FishingCaught: case GameEventType.CoachAction: case GameEventType.MetroArrived: Audio.Play(SoundCue.Chime, 1); break;
                case GameEventType.NoiseMade: case GameEventType.EnteredHouse: case GameEventType.LeftHouse: case GameEventType.BoardOpened: case GameEventType.RestOpened: case GameEventType.RoadJournal: case GameEventType.FishingCast: case GameEventType.CoachOpened: case GameEventType.InspectionOpened: case GameEventType.ShopOpened: case GameEventType.MetroOpened: case GameEventType.ActivityOpened: case GameEventType.TramOpened: case GameEventType.FieldDecision: case GameEventType.CityDecision: break;
            }
        }

        /// <summary>
        /// Adds the frontier overlays for one ground cell: mine rail lines, earth blocks, trenches,
        /// location boards, farm plots with crops, and wildlife.
        /// </summary>
        private void AddFrontierTile(Graphics g, Point cell, PointF screen)
        {
            var earth = Game.Map.EarthAt(cell);
            if (Game.MineRailBuilt && cell.Y == -257 && cell.X is >= 312 and <= 318)
            {
                var mid = World.Middle(cell);
                // Draws two parallel rails .23 units on either side of the cell centre, each
                // running the full cell width, and projects them to the screen.
                for (int side = -1; side <= 1; side += 2)
                {
                    float offset = side * .23f;
                    g.DrawLine(PenOf(0x97876E), Project(new PointF(mid.X - .5f, mid.Y + offset)), Project(new PointF(mid.X + .5f, mid.Y + offset)));
                }
            }
            // Block is tested as a flag, but the trench check below needs an exact match, so a
            // cell with other bits set is not outlined as a trench.
            if ((earth & EarthTile.Block) != 0) props.Add(new Prop(screen, art.EarthStone, null, 1f, 0f, false, null, null));
            if (earth == EarthTile.Trench && Game.Map.TryGround(cell, out var terrain) && terrain != Terrain.Water)
            {
                SetDiamond(screen);
                g.DrawPolygon(PenOf(0x6F593B), diamond);
            }
            // Each cell gets at most one board, even if several locations share it.
            foreach (var site in FrontierLocations.All)
                if (site.cell == cell) { props.Add(new Prop(screen, art.Board, null, 1f, 0f, false, null, null)); break; }
            int plot = FrontierLocations.PlotAt(cell);
            if (plot >= 0)
            {
                SetDiamond(screen);
                // The parity of the cell hash picks one of two soil shades, giving neighbouring
                // plots a fixed, uneven pattern that does not flicker between frames.
                int fill = World.Hash(cell.X, cell.Y) % 2 == 0 ? 0x966B42 : 0x8C6040;
                g.FillPolygon(BrushOf(fill), diamond);
                // Three furrows, offset 5.5, 14.5 and 23.5 pixels, run diagonally across the
                // diamond.
                for (int row = 0; row < 3; row++) { float step = 5.5f + row*9; g.DrawLine(PenOf(0x69472E), screen.X-HalfWidth+step, screen.Y-step*.5f, screen.X+step, screen.Y+HalfHeight-step*.5f); }
                int stage = Game.CropStage(plot);
                // Stage 0 draws no crop, stage 3 draws the ripe crop, and every other positive
                // stage draws the young crop.
                if (stage > 0) props.Add(new Prop(screen, stage == 3 ? art.RipeCrop : art.YoungCrop, null, 1f, 0f, false, null, null));
            }
            int habitat = Array.IndexOf(FrontierLocations.Habitats, cell);
            if (habitat >= 0) DrawFrontierWildlife(g, screen, habitat);
        }
    }
}
