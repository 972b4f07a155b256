/*
 * Turns activity sites into scenery props, map dots and a nearest-site hover hit test, and draws
 * and handles clicks for whichever activity panel Game.Activity selects. DrawActivity and
 * ClickActivity branch on the same enum ranges and share the layout helpers (ActivityChoice,
 * ActivityNav, MarketBid, MarketBuy, GomokuField, GomokuColor), so each hit box is the rectangle
 * its button was drawn in. Festival blackjack and gomoku live in the cards and gomoku fields, and
 * CheckFestivalPrize uses prizeChecked so each finished game is judged once. Volume and mute are
 * read from a two-line file at AudioPath, pushed to Audio.MasterVolume, and written back whenever
 * a volume button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using SelreVio;

namespace SelreVio.Standalone {
    internal sealed partial class GameWindow : Form {
        /// <summary>
        /// Current festival blackjack deal; null until BeginCards first runs, and ClickActivity
        /// ignores card clicks while it is null.
        /// </summary>
        private FestivalCards cards;
        /// <summary>
        /// Current gomoku game; DrawGomoku and the gomoku click branch read it without a null
        /// check, so it is created before the activity is switched to Gomoku.
        /// </summary>
        private FestivalGomoku gomoku;
        /// <summary>
        /// Set once CheckFestivalPrize has judged a finished game, and cleared whenever a new deal
        /// or board is created.
        /// </summary>
        private bool prizeChecked;
        /// <summary>
        /// Muting only zeroes the master volume; audioVolume is kept, so unmuting restores the
        /// previous level.
        /// </summary>
        private bool audioMuted;
        private Point? focusedTask;
        private int taskPage;
        private int photoIndex;
        private Bitmap albumPreview;
        private Guid previewId;

        private int[] boothPieces;
        private int completedPairs;
        private int puzzleMoves;
        private int throwsLeft;
        private int targetPoints;
        private int pairsMask;
        private float peekEnds;
        private float timingStart;
        private bool boothWon;
        private readonly WaveSpeaker speaker;
        private float untilFootstep;
        private int frontierPage;
        private Facing facing = Facing.South;
        private float walkDistance;
        private bool moving;
        private float animationClock;
        private float sceneStartedAt;
        private float lineStartedAt;
        private bool revealLine;
        private GameEventType gesture = GameEventType.AreaEntered;
        private PointF gestureVector = new PointF(0f, 1f);
        private int bannerColor;
        private float messageAt = -10f;

        private const int MapWidth = 76;
        private const int SlotSide = 64;
        private const int SlotGap = 9;

        private Overlay overlay;
        private float overlayOpenedAt;

        private Bitmap mapTexture;
        private Point textureOrigin;
        private int textureRevision;
        private bool textureFlood;
        private Point dragStartedAt;
        private bool mapDragging, mapPanned;
        private Point dragMapStart;
        private PointF dragMapOrigin;

        private const float HalfWidth = 30f;
        private const float HalfHeight = 15f;
        private bool southAtlas;
        private PointF southAtlasOrigin;
        private PinKind selectedPin = PinKind.Route;
        private const float SpriteScale = 2f;
        /// <summary>
        /// Colours here use the same integer form that Write, BrushOf and Artwork.ColorOf take.
        /// </summary>
        private const int Cream = 15850411;
        private const int Gold = 13807217;
        private const int InkColor = 3681060;

        private double previousTime;
        private readonly Icon gameIcon;
        private readonly InputSettings controls = new InputSettings();
        private Control? rebinding;
        private Overlay tutorialReturn = Overlay.None;

        private int journalPage;
        private const int EntriesPerPage = 6;

        private int diceStake;
        private(int First, int Second) dice;
        private float diceRolledAt;

        private int songBeat;
        private int playedBeat;
        private float songStartedAt;
        private const float NoteLength = 0.56f;
        private bool songDemo;

        private const int MiniSide = 32;
        private const int MiniMargin = 8;
        private const int MiniCacheSide = 48;
        private Bitmap miniTexture;
        private Point miniOrigin;
        private int miniRevision;
        private bool miniFlood;

        private int tradePage;
        private const int TradePageSize = 12;
        private readonly ProfileStore profiles;
        private VillageMarket marketShown = VillageMarket.Northtown;

        /// <summary>
        /// Adds props for one map cell drawn at a screen point. Only the first site in
        /// ActivitySites.All at this cell counts, because of the break. A festival site that is
        /// closed, or not at Game.FestivalLocation, falls through to the last branch and shows a
        /// plain board. A lodge site adds nothing.
        /// </summary>
        private void AddActivityProp(Point cell, PointF screen) {
            if (Game.Underground) return;
            foreach ((ActivityKind kind, Point point, _) in ActivitySites.All) {
                if (point != cell) continue;
                // The stall shows a shelter while it has stock, and a bare board when StallStock
                // is 0.
                if (kind == ActivityKind.Stall) props.Add(new Prop(screen, Game.StallStock > 0 ? art.Shelter : art.Board));
                else if (kind == ActivityKind.Festival && cell == Game.FestivalLocation && Game.FestivalOpen) {
                    props.Add(new Prop(screen, art.Shelter));
                    props.Add(new Prop(new PointF(screen.X + 34f, screen.Y + 15f),
                                       art.Villager(HouseRole.Guide)));
                    props.Add(new Prop(new PointF(screen.X - 31f, screen.Y + 10f),
                                       art.Villager(HouseRole.Inn)));
                } else if (kind != ActivityKind.Lodge)
                    props.Add(new Prop(screen, art.Board));
                break;
            }
            // The flag marks the target cell (Item2) of the accepted work order, and only while
            // WorkStage is 0.
            if (Game.WorkOrder >= 0 && Game.WorkStage == 0 && cell == SurvivalGame.WorkOrders[Game.WorkOrder].Item2)
                props.Add(new Prop(screen, art.FishingFlag));
            // Floating crates appear only during a raft run.
            if (!Game.RaftActive) return;
            // A crate's bit in RaftSalvage is its index in ActivitySites.Crates. Shift binds
            // tighter than &, so crate 2 tests RaftSalvage & 4, and a set bit means the crate is
            // already salvaged and is not drawn.
            int crate = Array.IndexOf(ActivitySites.Crates, cell);
            if (crate >= 0 && (Game.RaftSalvage & 1 << crate) == 0)
                props.Add(new Prop(new PointF(screen.X, screen.Y +
                    (float)Math.Sin(Game.PlayTime * 4f) * 2f), art.Storage));
        }

        /// <summary>
        /// Projects every site with ChartPoint and skips those outside the field. Nothing is drawn
        /// underground.
        /// </summary>
        private void DrawActivityMarkers(Graphics g, Rectangle field, Point origin, int width, int height) {
            if (Game.Underground) return;
            foreach ((ActivityKind kind, Point point, string _) in ActivitySites.All) {
                PointF cell = ChartPoint(field, origin, World.Middle(point), width, height);
                if (!field.Contains(Point.Round(cell))) continue;
                DrawMapDot(g, cell, 8903617, 3.2f);
                // Only the work site gets a text label, and only when the field is wider than 200
                // pixels.
                if (kind != ActivityKind.Work || field.Width <= 200) continue;
                const string Label = "锦河人力市场";
                float boxWidth = g.MeasureString(Label, smallFont).Width + 10f;
                // The label normally starts 8 pixels right of the dot, but is pulled left so the
                // box ends 3 pixels inside field.Right.
                float labelX = Math.Min(field.Right - boxWidth - 3f, cell.X + 8f);
                g.FillRectangle(BrushOf(4080437), labelX, cell.Y + 4f, boxWidth, 17f);
                Write(g, Label, smallFont, Cream, labelX + 4f, cell.Y + 3f);
            }
        }

        /// <summary>
        /// Returns the site nearest the cursor on the survey map, or null. Distances are squared,
        /// so the starting limit of 70 accepts only sites within about 8.4 pixels.
        /// </summary>
        private (Point Cell, string Title)? ActivityAtMapPoint(Rectangle field, Point cursor) {
            if (!field.Contains(cursor)) return null;
            (Point, string)? result = null;
            float best = 70f;
            foreach ((FrontierSite kind, Point cell, string title, _) in FrontierLocations.All) {
                // Mine sites are offered only underground, and all other frontier sites only above
                // ground.
                if (ExpansionSites.Mine.Contains(cell) != Game.Underground) continue;
                float distanceSquared = SurvivalGame.DistanceSquared(
                    SurveyPoint(field, SurveyOrigin(), World.Middle(cell)), cursor);
                // A site must be strictly nearer than the current best, so on an exact tie the
                // earlier site is kept.
                if (distanceSquared >= best) continue;
                best = distanceSquared;
                result = (cell, title);
            }
            if (Game.Underground) return result;
            // Activity sites share the same best distance. A frontier site 6 pixels away (36)
            // therefore loses to an activity site 5 pixels away (25).
            foreach ((ActivityKind kind, Point cell, string title) in ActivitySites.All) {
                float distanceSquared = SurvivalGame.DistanceSquared(
                    SurveyPoint(field, SurveyOrigin(), World.Middle(cell)), cursor);
                if (distanceSquared >= best) continue;
                best = distanceSquared;
                result = (cell, title);
            }
            return result;
        }

        /// <summary>
        /// The box is 22 pixels wider than the title.
        /// </summary>
        private void DrawActivityTooltip(Graphics g, Rectangle field, string title) {
            int width = (int)g.MeasureString(title, labelFont).Width + 22;
            // The box sits 10 pixels right of the mouse but is pulled back to stay inside the
            // right edge. Math.Max is applied last, so when the box is wider than the field its
            // left edge sticks to field.Left. Vertically it sits 35 pixels above the mouse, but
            // never above field.Top.
            Rectangle box = new Rectangle(Math.Max(field.Left, Math.Min(field.Right - width, mouse.X + 10)),
                                          Math.Max(field.Top, mouse.Y - 35), width, 29);
            Panel(g, box, 3878437, 9161392);
            Write(g, title, labelFont, Cream, box.X + 9, box.Y + 4);
        }

        /// <summary>
        /// Draws furniture only in the room whose Id is 64. Bit i of LodgeFurniture selects
        /// LodgeItems[i], the same bits the lodge panel tests for its installed labels.
        /// </summary>
        private void DrawLodgeFurniture(Graphics g, RectangleF floor, float scale) {
            if (Game.Room.Id != 64) return;
            for (int index = 0; index < SurvivalGame.LodgeItems.Length; index++)
                if ((Game.LodgeFurniture & 1 << index) != 0)
                    DrawFurniture(g, floor, scale, SurvivalGame.LodgeItems[index]);
        }

        /// <summary>
        /// Bottom-right navigation pair: i = 0 starts 209 pixels and i = 1 starts 119 pixels from
        /// the right edge, each 83 wide with a 7-pixel gap between them.
        /// </summary>
        private Rectangle ActivityNav(Rectangle f, int i) {
            return new Rectangle(f.Right - 209 + i * 90, f.Bottom - 56, 83, 31);
        }

        /// <summary>
        /// Full-width menu rows spaced 46 pixels apart from 111 below the top, so row 3 starts at
        /// f.Y + 249. ClickActivity tests rows 0 to 4.
        /// </summary>
        private Rectangle ActivityChoice(Rectangle f, int i) {
            return new Rectangle(f.X + 28, f.Y + 111 + i * 46, f.Width - 56, 36);
        }

        /// <summary>
        /// The bid button spans Right-215 to Right-122 and the buy button (below) spans Right-111
        /// to Right-8. They never overlap, so a click inside a row reaches at most one of them.
        /// </summary>
        private Rectangle MarketBid(Rectangle row) {
            return new Rectangle(row.Right - 215, row.Y + 3, 93, 29);
        }

        private Rectangle MarketBuy(Rectangle row) {
            return new Rectangle(row.Right - 111, row.Y + 3, 103, 29);
        }

        /// <summary>
        /// A fixed 332-pixel square split into 11 by 11 cells, each about 30.2 pixels wide.
        /// </summary>
        private Rectangle GomokuField(Rectangle f) {
            return new Rectangle(f.X + 38, f.Y + 70, 332, 332);
        }

        /// <summary>
        /// Explicit cases come first. After the switch the fallbacks rely on enum order: values
        /// from Frontier upward are frontier sites, then Memory, Slide and Timing are named, and
        /// any other value gets the gomoku title.
        /// </summary>
        private string ActivityTitle() {
            switch (Game.Activity) {
                case ActivityKind.Work: return "锦河人力市场";
                case ActivityKind.Stall: return "白石铁路摊位";
                case ActivityKind.Market: return "沈平二手集市";
                case ActivityKind.Lodge: return "铁路小屋";
                case ActivityKind.Raft: return "白石漂流码头";
                case ActivityKind.Festival: return Game.FestivalName;
                case ActivityKind.Mail: return "锦河邮局";
                case ActivityKind.Album: return "远征相册";
                case ActivityKind.Cards: return "节日桌 · 四人二十一点";
                case ActivityKind.CasinoCards: return "南坊地下赌场 · 二十一点";
                case ActivityKind.CasinoDice: return "南坊地下赌场 · 单双骰";
                case ActivityKind.MetroMusic: return "青音楼 · 听曲与跟奏";
                case ActivityKind.MetroRumors: return "青音楼 · 茶桌闲谈";
                case ActivityKind.MetroRooms: return "青音楼 · 客房";
                case ActivityKind.MetroInfo: return "地铁服务台 · " + SouthDistrict.Names[Game.MetroStation];
                case ActivityKind.MetroRegulars: return "锦河夜场 · 人物委托";
            }
            if (Game.Activity >= ActivityKind.FrontierDesk)
                return FrontierTitle();
            if (Game.Activity == ActivityKind.Memory) return "配对翻牌";
            if (Game.Activity == ActivityKind.Slide) return "九宫格拼图";
            return Game.Activity == ActivityKind.Timing ? "木环投准" : "节日桌 · 五子棋";
        }

        /// <summary>
        /// Dispatch relies on enum order: Frontier and above go to the frontier panel, then
        /// CasinoCards and above to the metro panel, then Album, Cards, Gomoku and the
        /// Memory-and-up bonus games. Only the remaining kinds reach the switch below.
        /// </summary>
        private void DrawActivity(Graphics g, Rectangle f) {
            if (Game.Activity >= ActivityKind.FrontierDesk) {
                DrawFrontierPanel(g, f);
                return;
            }
            if (Game.Activity >= ActivityKind.CasinoCards) {
                DrawMetroActivity(g, f);
                return;
            }
            if (Game.Activity == ActivityKind.Album) {
                DrawAlbum(g, f);
                return;
            }
            if (Game.Activity == ActivityKind.Cards) { DrawCards(g, f); return; }
            if (Game.Activity == ActivityKind.Gomoku) { DrawGomoku(g, f); return; }
            if (Game.Activity >= ActivityKind.Memory) { DrawBonusGame(g, f); return; }
            // Kinds the switch does not handle leave the detail line empty.
            string detail = "";
            switch (Game.Activity) {
                case ActivityKind.Work:
                    // There are three states: no order taken, order in progress (stage 0), and
                    // work done waiting to be settled.
                    detail = Game.WorkOrder < 0 ? "选择工作，完成后回柜台结算。" :
                             Game.WorkStage == 0 ? "当前工作 · " + SurvivalGame.WorkOrders[Game.WorkOrder].Item1 :
                             "工作完成，点击对应委托结算。";
                    for (int i = 0; i < SurvivalGame.WorkOrders.Length; i++) {
                        (string name, _, Item item, int amount, int pay) = SurvivalGame.WorkOrders[i];
                        DrawMenuButton(g, ActivityChoice(f, i), name + " · " +
                            (item == Item.Empty ? "到场清点" : string.Format(
                                CultureInfo.InvariantCulture, "交付 {0} {1}",
                                amount, ItemName(item))) + " · " + SurvivalGame.MoneyText(pay));
                    }
                    // The metro repair job takes row 3, which ClickActivity maps to
                    // AcceptMetroRepair.
                    if (Game.MetroStormClosed)
                        DrawMenuButton(g, ActivityChoice(f, 3), "南渠桥站抽水抢修 · 7.20 元");
                    break;
                case ActivityKind.Stall:
                    detail = string.Format(CultureInfo.InvariantCulture,
                        "在架 {0}/12\u3000待收 {1}\u3000乘客到访 07:00–20:00", Game.StallStock,
                        SurvivalGame.MoneyText(Game.StallCash));
                    // One stock button per stall good, with collecting takings on row 3.
                    for (int slot = 0; slot < SurvivalGame.StallGoods.Length; slot++)
                        DrawMenuButton(g, ActivityChoice(f, slot), "上架一件 · " + ItemName(SurvivalGame.StallGoods[slot]));
                    DrawMenuButton(g, ActivityChoice(f, 3), "收取摊位收入");
                    break;
                case ActivityKind.Market:
                    detail = "每日换货 · 钱包 " + SurvivalGame.MoneyText(Game.Cents);
                    for (int i = 0; i < SurvivalGame.MarketGoods.Length; i++) {
                        Rectangle row = ActivityChoice(f, i);
                        Panel(g, row, 5257773, 9136976);
                        Write(g, ItemName(SurvivalGame.MarketGoods[i].Item1), labelFont, Cream, row.X + 12, row.Y + 5);
                        DrawMenuButton(g, MarketBid(row), "讨价");
                        // The buy button shows the current price while the item is available,
                        // otherwise a sold label.
                        DrawMenuButton(g, MarketBuy(row), Game.MarketAvailable(i)
                            ? SurvivalGame.MoneyText(Game.MarketPrice(i)) : "已售");
                    }
                    break;
                case ActivityKind.Lodge:
                    detail = Game.LodgeRented
                        ? "布置你自己的铁路小屋。" : "空置的铁路小屋 · 一次付清租金";
                    if (!Game.LodgeRented) {
                        DrawMenuButton(g, ActivityChoice(f, 0), "租用铁路小屋 · 8.50 元");
                    } else {
                        string[] names = { "床铺 · 4 木材", "储物箱 · 5 木材", "固定工作台 · 6 木材" };
                        for (int item = 0; item < 3; item++) {
                            // Installed items keep only the text before the separator, which drops
                            // the wood cost from the label. Bits 0 to 2 of LodgeFurniture match
                            // the three names.
                            string label = (Game.LodgeFurniture & 1 << item) != 0
                                ? "已安装 · " + names[item].Split('·')[0] : names[item];
                            DrawMenuButton(g, ActivityChoice(f, item), label);
                        }
                        // Rows 3 and 4 go to LodgeAction as well; ClickActivity passes every lodge
                        // row index straight through.
                        DrawMenuButton(g, ActivityChoice(f, 3), "睡到次日早上");
                        DrawMenuButton(g, ActivityChoice(f, 4), "打开储物箱");
                    }
                    break;
                case ActivityKind.Raft:
                    detail = "木筏沿河漂流。左右划桨，贴近漂浮箱时交互打捞。";
                    DrawMenuButton(g, ActivityChoice(f, 0), "制作木筏并下水 · 4 木材 + 1 绳索");
                    break;
                case ActivityKind.Festival:
                    detail = Game.FestivalOpen
                        ? "免费参赛，每种游戏当天首次获胜可领节日奖品。"
                        : "节日游艺桌开放时间为 08:00–21:00。";
                    // Game buttons are drawn only while the festival is open. ClickActivity maps
                    // rows 0 and 1 to cards and gomoku, and rows 2 to 4 to the bonus games in enum
                    // order.
                    if (Game.FestivalOpen) {
                        DrawMenuButton(g, ActivityChoice(f, 0), "四人二十一点 · 你、两位牌友和庄家");
                        DrawMenuButton(g, ActivityChoice(f, 1), "五子棋 · 可选执黑或执白");
                        DrawMenuButton(g, ActivityChoice(f, 2), "配对翻牌");
                        DrawMenuButton(g, ActivityChoice(f, 3), "九宫格拼图");
                        DrawMenuButton(g, ActivityChoice(f, 4), "木环投准");
                    }
                    break;
                case ActivityKind.Mail:
                    // A negative LetterRecipient means no letter is out. Otherwise the pickup day
                    // is shown as LetterDay.
                    detail = Game.LetterRecipient < 0
                        ? "寄信邮资 0.35 元。花两天送达并带回回信。" :
                          string.Format(CultureInfo.InvariantCulture,
                                        "已寄给{0} · 第 {1} 天可取信",
                                        SurvivalGame.PenPals[Game.LetterRecipient], Game.LetterDay);
                    for (int i = 0; i < SurvivalGame.PenPals.Length; i++)
                        DrawMenuButton(g, ActivityChoice(f, i), "寄信给 · " + SurvivalGame.PenPals[i]);
                    DrawMenuButton(g, ActivityChoice(f, 3), "领取回信");
                    break;
            }
            Write(g, detail, smallFont, Gold, f.X + 28, f.Y + 72);
            // packNotice holds the last Game.Message copied in by ClickActivity, so the result of
            // the previous click stays visible.
            Write(g, packNotice, smallFont, Cream, f.X + 28, f.Bottom - 45);
        }

        private void ClickActivity(Rectangle f, Point at) {
            // Uses the same range checks as DrawActivity, except that Memory and above is tested
            // before the Album, Cards and Gomoku branches below, so those branches are reached
            // only by kinds that sort before Memory.
            if (Game.Activity >= ActivityKind.FrontierDesk) { ClickFrontierPanel(f, at); return; }
            if (Game.Activity >= ActivityKind.CasinoCards) { ClickMetroActivity(f, at); return; }
            if (Game.Activity >= ActivityKind.Memory) { ClickBonusGame(f, at); return; }
            if (Game.Activity == ActivityKind.Album) {
                // The left button steps photoIndex back and the right one forward; no range limit
                // is applied here.
                for (int i = 0; i < 2; i++)
                    if (ActivityNav(f, i).Contains(at)) photoIndex += i == 0 ? -1 : 1;
                return;
            }
            if (Game.Activity == ActivityKind.Cards) {
                if (cards == null) return;
                // The left button draws a card during a hand and deals a fresh hand once it is
                // finished. The right button stands, or returns to the festival when the hand is
                // over.
                if (ActivityNav(f, 0).Contains(at)) {
                    if (cards.Finished) BeginCards(); else cards.Hit();
                } else if (ActivityNav(f, 1).Contains(at)) {
                    if (cards.Finished) Game.OpenActivity(ActivityKind.Festival); else cards.Stand();
                }
                // Runs after every card click. prizeChecked stops a repeat award, and a fresh deal
                // clears it again.
                CheckFestivalPrize(true);
                return;
            }
            if (Game.Activity == ActivityKind.Gomoku) {
                // Colour choice i becomes player colour i + 1: 1 plays black and moves first, 2
                // plays white.
                for (int i = 0; i < 2; i++)
                    if (GomokuColor(f, i).Contains(at)) {
                        gomoku = new FestivalGomoku(i + 1);
                        prizeChecked = false;
                        packNotice = "";
                        return;
                    }
                if (ActivityNav(f, 0).Contains(at)) {
                    // A restart keeps the colour chosen for the previous game.
                    gomoku = new FestivalGomoku(gomoku.PlayerColor);
                    prizeChecked = false;
                    packNotice = "";
                    return;
                }
                if (ActivityNav(f, 1).Contains(at)) {
                    Game.OpenActivity(ActivityKind.Festival);
                    return;
                }
                Rectangle field = GomokuField(f);
                // Integer division maps pixels to a cell. For example, 100 pixels into the
                // 332-pixel field gives 1100 / 332 = 3, column D; the largest in-field offset,
                // 331, gives 10.
                if (field.Contains(at))
                    gomoku.Place((at.X - field.X) * FestivalGomoku.Side / field.Width,
                                 (at.Y - field.Y) * FestivalGomoku.Side / field.Height);
                // Runs after any other click, even outside the board, so a game finished by the
                // last move is judged here.
                CheckFestivalPrize(false);
                return;
            }
            // Handles only the first row containing the click. Except for the festival branch,
            // which returns early, the game's message is then copied into packNotice.
            for (int i = 0; i < 5; i++) {
                Rectangle row = ActivityChoice(f, i);
                if (!row.Contains(at)) continue;
                switch (Game.Activity) {
                    case ActivityKind.Work:
                        if (i == 3) Game.AcceptMetroRepair(); else Game.WorkAction(i); break;
                    case ActivityKind.Stall:
                        if (i == 3) Game.CollectStall(); else Game.StockStall(i); break;
                    case ActivityKind.Market:
                        if (MarketBid(row).Contains(at)) Game.MarketAction(i, true);
                        if (MarketBuy(row).Contains(at)) Game.MarketAction(i, false);
                        break;
                    case ActivityKind.Lodge: Game.LodgeAction(i); break;
                    case ActivityKind.Raft:
                        if (i == 0) Game.LaunchRaft();
                        // The overlay closes only if the raft is actually on the water after the
                        // call.
                        if (Game.RaftActive) SetOverlay(Overlay.None);
                        break;
                    case ActivityKind.Mail:
                        if (i == 3) Game.CollectLetter(); else Game.PostLetter(i); break;
                    case ActivityKind.Festival: {
                        // While the festival is closed the click does nothing, apart from
                        // refreshing packNotice.
                        if (!Game.FestivalOpen) break;
                        if (i == 0) { Game.OpenActivity(ActivityKind.Cards); BeginCards(); CheckFestivalPrize(true); return; }
                        if (i == 1) { gomoku = new FestivalGomoku(1); prizeChecked = false; Game.OpenActivity(ActivityKind.Gomoku); return; }
                        // Rows 2, 3 and 4 start Memory, Memory + 1 and Memory + 2.
                        BeginBonus(ActivityKind.Memory + i - 2);
                        return;
                    }
                }
                packNotice = Game.Message;
                return;
            }
        }

        /// <summary>
        /// Deals a new festival hand from festivalRandom and resets the prize state and notice.
        /// </summary>
        private void BeginCards() {
            cards = new FestivalCards(festivalRandom);
            prizeChecked = false;
            packNotice = "";
        }

        /// <summary>
        /// Judges a game once, after it finishes. A win (Result 1 at cards, or Winner equal to
        /// PlayerColor at gomoku) asks Game.FestivalPrize for the table's daily prize; if that
        /// returns false the notice says the prize was already taken. A loss or draw leaves
        /// packNotice unchanged.
        /// </summary>
        private void CheckFestivalPrize(bool playingCards) {
            if (prizeChecked || !(playingCards ? cards.Finished : gomoku.Finished)) return;
            prizeChecked = true;
            if (playingCards ? cards.Result == 1 : gomoku.Winner == gomoku.PlayerColor)
                packNotice = Game.FestivalPrize(playingCards) ? Game.Message : "今天已领过本桌奖品。";
        }

        /// <summary>
        /// Two colour buttons to the right of the board, 113 pixels apart.
        /// </summary>
        private Rectangle GomokuColor(Rectangle f, int i) { return new Rectangle(f.X + 391 + i * 113, f.Y + 224, 102, 31); }

        private void DrawCards(Graphics g, Rectangle f) {
            DrawCardTable(g, f, cards, false);
        }

        /// <summary>
        /// Shared by the festival and casino tables; casino only changes the status text and button
        /// labels. The dealer's second card stays hidden until the hand is finished.
        /// </summary>
        private void DrawCardTable(Graphics g, Rectangle f, FestivalCards handState, bool casino) {
            int left = f.X + 30, dealerY = f.Y + 69;
            Write(g, "庄家", labelFont, Gold, left, dealerY);
            int handWidth = f.Width / 2 - 35;
            DrawHand(g, handState.Dealer, left, dealerY + 23, handWidth, !handState.Finished);

            int total = FestivalCards.Total(handState.Hand);
            Write(g, "我的牌 · " + total + " 点", labelFont, Gold, left, dealerY + 110);
            DrawHand(g, handState.Hand, left, dealerY + 134, handWidth, false);
            // The two guest hands fill the right half, 110 pixels apart. Each is scored against
            // the dealer only after the hand ends: 1 is a win, 0 a draw and anything else a loss.
            for (int player = 0; player < 2; player++) {
                int x = f.X + f.Width / 2, y = dealerY + player * 110;
                List<int> hand = handState.Guests[player];
                string status = "";
                if (handState.Finished) {
                    int score = FestivalCards.ScoreAgainstDealer(FestivalCards.Total(hand),
                                                                 FestivalCards.Total(handState.Dealer));
                    status = string.Format(" · {0} 点", FestivalCards.Total(hand)) +
                             (score == 1 ? " · 胜" : score == 0 ? " · 平" : " · 负");
                }
                Write(g, (player == 0 ? "牌友阿锦" : "牌友小禾") + status, labelFont, Gold, x, y);
                DrawHand(g, hand, x, y + 23, handWidth, false);
            }
            string summary;
            // Result 1 is a win, a negative value is a loss and 0 is a draw.
            if (handState.Finished)
                summary = (handState.Result == 1 ? "你赢了" : handState.Result < 0 ? "你输了" : "平局") +
                          " · 庄家 " + FestivalCards.Total(handState.Dealer) + " 点";
            else
                summary = casino ? "下注 " + SurvivalGame.MoneyText(Game.CasinoStake) + " · 离桌视为弃牌"
                                 : "选要牌或停牌，超过 21 点爆牌。";
            Write(g, summary, labelFont, Cream, left, f.Bottom - 100);
            Write(g, packNotice, smallFont, Gold, left, f.Bottom - 43);
            DrawMenuButton(g, ActivityNav(f, 0), handState.Finished ? casino ? "重新下注" : "再玩一次" : "要牌");
            DrawMenuButton(g, ActivityNav(f, 1), handState.Finished ? (casino ? "离桌" : "返回节日") : "停牌");
        }

        /// <summary>
        /// Cards are spaced at most 55 pixels apart and squeeze together when many share the width.
        /// With 300 pixels and 8 cards the pitch is 37 and each card is 35 wide. Only index 1 is
        /// hidden when hide is set.
        /// </summary>
        private void DrawHand(Graphics g, List<int> hand, int x, int y, int width, bool hide) {
            int pitch = Math.Min(55, width / Math.Max(1, hand.Count));
            for (int index = 0; index < hand.Count; index++) {
                int value = hand[index];
                // Values 1, 11, 12 and 13 show as A, J, Q and K, and all other values print as
                // numbers.
                string face = value == 1 ? "A" : value == 11 ? "J" : value == 12 ? "Q" :
                              value == 13 ? "K" : value.ToString();
                bool hidden = hide && index == 1;
                Rectangle card = new Rectangle(x + index * pitch, y, Math.Min(46, pitch - 2), 67);
                Panel(g, card, hidden ? 7161664 : 14929314, 10715993);
                Write(g, hidden ? "▧" : face, bodyFont, 4536624, card.X + 3, card.Y + 15);
            }
        }

        private void DrawGomoku(Graphics g, Rectangle f) {
            Rectangle field = GomokuField(f);
            float cell = field.Width / 11f;
            g.FillRectangle(BrushOf(11503186), field);
            using (Pen line = new Pen(Artwork.ColorOf(6505775)))
                for (int i = 0; i < FestivalGomoku.Side; i++) {
                    // Grid lines run through cell centres and stop half a cell short of each edge,
                    // so stones sit on the intersections.
                    float offset = (i + 0.5f) * cell;
                    g.DrawLine(line, field.X + cell * 0.5f, field.Y + offset, field.Right - cell * 0.5f, field.Y + offset);
                    g.DrawLine(line, field.X + offset, field.Y + cell * 0.5f, field.X + offset, field.Bottom - cell * 0.5f);
                }
            for (int y = 0; y < FestivalGomoku.Side; y++)
                for (int x = 0; x < FestivalGomoku.Side; x++) {
                    int value = gomoku.Board[x, y];
                    if (value == 0) continue;
                    // Value 1 draws a black stone and any other nonzero value a white one. Each
                    // stone is 0.7 of a cell, inset 0.15 on each side.
                    g.FillEllipse(BrushOf(value == 1 ? 3156775 : 15721414),
                                  field.X + (x + 0.15f) * cell, field.Y + (y + 0.15f) * cell,
                                  cell * 0.7f, cell * 0.7f);
                }
            // The opponent's last move gets a ring 0.84 of a cell wide and a label with a column
            // letter and a 1-based row, so cell (3, 0) reads D1.
            if (gomoku.OpponentMove is Point prior) {
                using Pen pen = new Pen(Artwork.ColorOf(15901539), 2.5f);
                g.DrawEllipse(pen, field.X + (prior.X + 0.08f) * cell,
                                  field.Y + (prior.Y + 0.08f) * cell, cell * 0.84f, cell * 0.84f);
                Write(g, string.Format(CultureInfo.InvariantCulture, "对手落子 · {0}{1}",
                                       (char)('A' + prior.X), prior.Y + 1), smallFont, Gold,
                      field.Right + 20, field.Top + 57);
            }
            DrawMenuButton(g, GomokuColor(f, 0), "执黑开局");
            DrawMenuButton(g, GomokuColor(f, 1), "执白开局");
            // Winner 1 is black and 2 is white; any other value at the end is a draw.
            string status = gomoku.Finished
                ? gomoku.Winner == 1 ? "黑棋获胜"
                    : gomoku.Winner == 2 ? "白棋获胜" : "平局"
                : gomoku.PlayerColor == 1 ? "你执黑先行" : "你执白后行";
            Write(g, status, labelFont, Cream, field.Right + 20, field.Top + 24);
            g.DrawString(packNotice, smallFont, BrushOf(Gold), new RectangleF(field.Right + 20,
                         field.Top + 104, TextColumnWidth(f, field), 55f));
            DrawMenuButton(g, ActivityNav(f, 0), "重新下棋");
            DrawMenuButton(g, ActivityNav(f, 1), "返回节日");
        }

        /// <summary>
        /// Width of the text column right of the board, never under 100 pixels.
        /// </summary>
        private static int TextColumnWidth(Rectangle f, Rectangle board) {
            return Math.Max(100, f.Right - board.Right - 47);
        }

        /// <summary>
        /// Expects exactly two lines: an invariant-culture integer volume and a bool. Any other
        /// shape keeps the current values, and the volume is clamped to 0 to 100. Read and access
        /// errors are ignored, and the values are applied either way so Audio always reflects the
        /// fields.
        /// </summary>
        private void ReadAudioPreference() {
            try {
                if (File.Exists(AudioPath)) {
                    string[] values = File.ReadAllLines(AudioPath);
                    if (values.Length == 2 && int.TryParse(values[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int volume) &&
                        bool.TryParse(values[1], out bool muted)) {
                        audioVolume = Math.Max(0, Math.Min(100, volume));
                        audioMuted = muted;
                    }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
            ApplyAudioPreference();
        }

        private void ApplyAudioPreference() {
            // Dividing by 100f gives a float, so a volume of 70 gives 0.7.
            Audio.MasterVolume = audioMuted ? 0f : audioVolume / 100f;
        }

        /// <summary>
        /// Three 79-pixel buttons spaced 86 pixels apart.
        /// </summary>
        private static Rectangle VolumeControl(Rectangle f, int i) {
            return new Rectangle(f.Right - 285 + i * 86, f.Y + 276, 79, 30);
        }

        private void DrawAudioControls(Graphics g, Rectangle frame) {
            Write(g, "总音量 " + audioVolume + "%", smallFont, Gold, frame.Right - 285, frame.Y + 252);
            DrawMenuButton(g, VolumeControl(frame, 0), "降低 10%");
            DrawMenuButton(g, VolumeControl(frame, 1), "提高 10%");
            DrawMenuButton(g, VolumeControl(frame, 2), audioMuted ? "取消静音" : "静音");
        }

        /// <summary>
        /// Returns true when a volume button was hit, false otherwise. Steps are 10 and clamped, so
        /// 95 plus 10 gives 100, and muting leaves the volume unchanged.
        /// </summary>
        private bool ClickAudioControls(Rectangle frame, Point at) {
            for (int index = 0; index < 3; index++) {
                if (!VolumeControl(frame, index).Contains(at)) continue;
                if (index == 2) audioMuted = !audioMuted;
                else audioVolume = Math.Max(0, Math.Min(100, audioVolume + (index == 0 ? -10 : 10)));
                ApplyAudioPreference();
                try {
                    // Creates the settings folder first so the write does not fail on a first run.
                    Directory.CreateDirectory(Path.GetDirectoryName(AudioPath)!);
                    // Writes the same two-line format ReadAudioPreference parses, since
                    // bool.ToString output is accepted by bool.TryParse.
                    File.WriteAllLines(AudioPath,
                        new[] { audioVolume.ToString(CultureInfo.InvariantCulture), audioMuted.ToString() });
                    settingsNotice = "声音设置已保存。";
                } catch (IOException) {
                    // When the write fails the new setting still applies for this session; only
                    // the notice differs.
                    settingsNotice = "声音设置本局生效，写入失败。";
                } catch (UnauthorizedAccessException) { settingsNotice = "声音设置本局生效，写入失败。"; }
                return true;
            }
            return false;
        }
    }
}
