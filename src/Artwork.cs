/*
 * Builds every sprite at start-up by filling rectangles, ellipses and polygons onto transparent
 * bitmaps through the shared Paint helper, with colours packed as 0xRRGGBB integers. The
 * constructor's order matters: the scout grid is painted before BuildSwimmers and BuildWaders,
 * which copy pixels out of it, and the Build helpers write more slots into the same inventory and
 * houses arrays. Callers read sprites through the fields, properties and lookup methods, which
 * return the stored bitmaps themselves. Tram views are the one lazy case: each of 72 angles is
 * painted on first request and then cached. Dispose frees every stored bitmap, cached tram views
 * included.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Pixel sprites for people, animals, buildings and items, painted in code
    /// when the artwork is created.
    /// </summary>
    internal sealed class Artwork : IDisposable
    {
        /// <summary>
        /// Row of the 108-pixel-tall tram bitmap that At maps a point with zero lift and no depth
        /// offset onto. It is internal, so code outside this class can line the tram up with the
        /// ground using the same row.
        /// </summary>
        internal const int TramGroundRow = 82;

        /// <summary>
        /// Icon slots are indexed by (int)Item or by fixed numbers in the Build helpers. A slot
        /// that no code here paints stays null, which is why Dispose null-checks this array.
        /// </summary>
        readonly Bitmap[] inventory = new Bitmap[30];
        /// <summary>
        /// Indexed by (int)HouseRole: the constructor paints the adobe kinds and BuildDistrictArt
        /// paints the brick kinds.
        /// </summary>
        readonly Bitmap[] houses = new Bitmap[14];
        /// <summary>
        /// Indexed [direction, frame, gear]: direction is (int)Facing, frame runs 0 to 4, and gear
        /// is a two-bit mask where bit 0 adds the cape and bit 1 adds the boots, so gear 3 has
        /// both.
        /// </summary>
        readonly Bitmap[,,] scout = new Bitmap[4, 5, 4];
        /// <summary>
        /// Four walking frames for the animal, one per MakeBeast frame value.
        /// </summary>
        readonly Bitmap[] beasts = new Bitmap[4];
        /// <summary>
        /// One townsperson per slot, each in its own clothing colour from the constructor's table.
        /// Villager reads a slot by (int)HouseRole.
        /// </summary>
        readonly Bitmap[] residents = new Bitmap[14];
        /// <summary>
        /// Indexed [load, step]: load 1 adds a passenger, and step is one of four motion frames.
        /// </summary>
        internal readonly Bitmap[,] Coaches = new Bitmap[2, 4];
        /// <summary>
        /// Same [direction, frame, gear] layout as the scout grid. Each entry is the matching scout
        /// sprite cut off at a waterline.
        /// </summary>
        readonly Bitmap[,,] waders = new Bitmap[4, 5, 4];
        /// <summary>
        /// Indexed [direction, phase]. Phase 0 draws no arm strokes.
        /// </summary>
        internal readonly Bitmap[,] Swimmer = new Bitmap[4, 5];
        /// <summary>
        /// Lazy cache of tram views, one per 5 degrees (360 / 72). A slot stays null until Tram is
        /// asked for that angle.
        /// </summary>
        readonly Bitmap[] tramAngles = new Bitmap[72];

        internal readonly Bitmap Tree;
        internal readonly Bitmap Chief;
        internal readonly Bitmap Wall;
        internal readonly Bitmap Fire;
        internal readonly Bitmap FireStep;
        internal readonly Bitmap Embers;
        internal readonly Bitmap Sign;
        internal readonly Bitmap Storage;
        internal readonly Bitmap GateClosed;
        internal readonly Bitmap GateOpen;
        internal readonly Bitmap Shelter;
        internal readonly Bitmap JournalCache;
        internal readonly Bitmap RuinedTower;
        internal readonly Bitmap RestoredTower;
        internal readonly Bitmap EarthStone;
        internal readonly Bitmap YoungCrop;
        internal readonly Bitmap RipeCrop;
        internal readonly Bitmap OreCart;
        internal readonly Bitmap MetroEntrance;

        /// <summary>
        /// These are assigned inside the Build helpers the constructor calls, not in the
        /// constructor body, so they are properties with private setters rather than readonly
        /// fields.
        /// </summary>
        internal Bitmap MineRock { get; private set; }
        internal Bitmap RaftSprite { get; private set; }
        internal Bitmap Board { get; private set; }
        internal Bitmap FallenTimber { get; private set; }
        internal Bitmap FishingFlag { get; private set; }
        internal Bitmap ThreadClue { get; private set; }
        internal Bitmap WetlandReeds { get; private set; }
        internal Bitmap Sisal { get; private set; }
        internal Bitmap RestoredStop { get; private set; }

        /// <summary>
        /// Paints every fixed sprite up front. Within each Paint callback, shapes are drawn in
        /// order, so later fills cover earlier ones; a dark ground shadow usually comes first for
        /// that reason.
        /// </summary>
        internal Artwork()
        {
            Tree = Paint(43, 55, g =>
            {
                // Shadow, then trunk, then overlapping canopy ovals, then two small highlight
                // rectangles on top of everything.
                Oval(g, 8, 45, 29, 8, 2636590);
                Rect(g, 18, 35, 9, 14, 5453095);
                Rect(g, 19, 30, 4, 16, 8936250);
                Oval(g, 1, 12, 42, 28, 2309426);
                Oval(g, 5, 5, 35, 27, 3692610);
                Oval(g, 9, 0, 24, 23, 5534539);
                Oval(g, 2, 12, 21, 17, 4548423);
                Oval(g, 23, 11, 19, 18, 4680010);
                Oval(g, 10, 6, 14, 8, 7373903);
                Oval(g, 25, 15, 10, 6, 6586962);
                Rect(g, 16, 25, 3, 2, 8491605);
                Rect(g, 30, 26, 2, 2, 8491605);
            });
            // The houses differ only in their six colours and in doorOffset, which moves the door
            // that many pixels left (negative) or right of centre. Sprite width comes from
            // HouseFootprint.SpriteWidth for the role.
            houses[(int)HouseRole.Chief] = MakeHouse(HouseRole.Chief, 13083239, 10779206, 10712141, 12157013, 8736313, 0);
            houses[(int)HouseRole.Carpenter] = MakeHouse(HouseRole.Carpenter, 12098147, 8874308, 9726023, 11434836, 6911321, -4);
            houses[(int)HouseRole.Supply] = MakeHouse(HouseRole.Supply, 12756343, 10057808, 11368021, 12487267, 9984580, 4);
            houses[(int)HouseRole.Medic] = MakeHouse(HouseRole.Medic, 11899993, 9334083, 10315595, 12353620, 8083523, -3);
            houses[(int)HouseRole.Guide] = MakeHouse(HouseRole.Guide, 13020539, 10255700, 10777938, 12157795, 7305049, 3);
            houses[(int)HouseRole.Inn] = MakeHouse(HouseRole.Inn, 10778193, 7359288, 10710608, 12222815, 5728867, 5);
            houses[(int)HouseRole.Kitchen] = MakeHouse(HouseRole.Kitchen, 12290889, 9069881, 9921608, 11433557, 7690305, -1);
            houses[(int)HouseRole.Archive] = MakeHouse(HouseRole.Archive, 10720121, 7828059, 8547156, 11046000, 9987403, 1);
            houses[(int)HouseRole.Ruin] = MakeHouse(HouseRole.Ruin, 10654323, 6512464, 7300692, 10060909, 8087630, 2);
            RuinedTower = MakeTower(false);
            RestoredTower = MakeTower(true);
            // Paints all 4 × 5 × 4 = 80 scout variants. The gear index's bit 0 becomes the cape
            // flag and bit 1 the boots flag, the same mask Scout and Wader rebuild from their two
            // flags.
            for (int direction = 0; direction < scout.GetLength(0); direction++)
                for (int frame = 0; frame < scout.GetLength(1); frame++)
                    for (int gear = 0; gear < scout.GetLength(2); gear++)
                        scout[direction, frame, gear] = Person(12951652, 10783059, 12223066,
                            (Facing)direction, frame, false, (gear & 1) != 0, (gear & 2) != 0);
            // Same figure as everyone else, but with chief set, which adds three extra bars drawn
            // without lean or bob.
            Chief = Person(5860437, 7950407, 9462086, Facing.South, 0, true);
            // Must hold at least residents.Length (14) colours, since the loop below reads
            // clothing[i] for every resident slot.
            int[] clothing = { 5860437, 9135184, 9339479, 6848094, 6712185, 9072485,
                8870729, 6648948, 8747109, 10975559, 5340547, 5794458, 10250567, 6584680 };
            for (int i = 0; i < residents.Length; i++)
                residents[i] = Person(clothing[i], 9793104, 10842964, Facing.South, 0, false);
            for (int frame = 0; frame < beasts.Length; frame++) beasts[frame] = MakeBeast(frame);

            // Planks start at x = 2, 7, 12, 17, 22, 27. top = 5 + x % 6 gives tops of 7, 6, 5, 10,
            // 9, 8 for a ragged edge, while height 29 - top ends every plank at row 29.
            Wall = Paint(29, 35, g =>
            {
                Oval(g, 0, 25, 29, 9, 4799024);
                for (int x = 2; x < 28; x += 5)
                {
                    int top = 5 + (x % 6);
                    Rect(g, x, top, 5, 29 - top, 5518889);
                    // For the same reason, the inner fill ends at row 25 and the light strip at
                    // row 21, whatever the plank's top is.
                    Rect(g, x + 1, top + 1, 3, 24 - top, 10776646);
                    Rect(g, x + 1, top + 3, 1, 18 - top, 13015137);
                }
                // The crossbar is drawn after the loop so it lies across every plank.
                Rect(g, 2, 18, 26, 3, 6176299);
            });
            // Two flame frames: Flame moves the tip and the spark depending on its flag.
            Fire = Flame(false); FireStep = Flame(true);
            Embers = Paint(24, 32, g =>
            {
                Oval(g, 2, 23, 20, 8, 6442048);
                Rect(g, 5, 21, 15, 6, 4799024);
                Rect(g, 9, 24, 9, 3, 7955543);
            });
            Sign = Paint(22, 24, g =>
            {
                Rect(g, 10, 6, 3, 17, 5322793);
                // A pentagon with its point at (21, 8), on a post, under a lighter face with one
                // dark line.
                Poly(g, 6309431, new Point(1, 4), new Point(15, 4), new Point(21, 8), new Point(15, 12), new Point(1, 12));
                Rect(g, 3, 5, 12, 5, 12950373);
                Rect(g, 5, 7, 9, 1, 7689275);
            });
            Storage = Paint(34, 27, g =>
            {
                Oval(g, 1, 19, 31, 6, 4011563);
                Rect(g, 4, 7, 26, 14, 5717293);
                Rect(g, 5, 5, 24, 7, 10843466);
                Rect(g, 6, 13, 22, 7, 8870976);
                Rect(g, 12, 6, 2, 14, 12621921);
                Rect(g, 23, 6, 2, 14, 12621921);
                Rect(g, 16, 10, 4, 5, 15186037);
            });
            GateClosed = MakeGate(false); GateOpen = MakeGate(true);
            Shelter = Paint(49, 43, g =>
            {
                Oval(g, 3, 35, 44, 7, 3490866);
                Rect(g, 6, 19, 3, 20, 6965813);
                Rect(g, 40, 19, 3, 20, 6965813);
                Poly(g, 7888451, new Point(0, 22), new Point(10, 5), new Point(41, 5), new Point(48, 22));
                Poly(g, 12030556, new Point(1, 19), new Point(11, 4), new Point(40, 4), new Point(47, 19));
                Rect(g, 2, 19, 45, 3, 9267781);
                Rect(g, 9, 11, 33, 2, 13214828);
            });
            JournalCache = Paint(18, 17, g =>
            {
                Rect(g, 3, 8, 12, 7, 5126444);
                Rect(g, 4, 7, 10, 6, 9200964);
                Rect(g, 8, 8, 3, 4, 14400388);
                Rect(g, 7, 4, 6, 2, 13084530);
            });
            // Inventory icons are 24 × 24 and indexed by the Item value, so each cast must land
            // inside the 30-slot array.
            inventory[(int)Item.Axe] = Paint(24, 24, g =>
            {
                Poly(g, 9920057, new Point(5, 23), new Point(2, 21), new Point(16, 6), new Point(19, 8));
                Poly(g, 6187366, new Point(11, 7), new Point(16, 2), new Point(22, 5), new Point(23, 11), new Point(20, 14));
                Poly(g, 13026478, new Point(19, 3), new Point(22, 5), new Point(23, 11), new Point(20, 14), new Point(19, 9));
            });
            inventory[(int)Item.Wood] = Paint(24, 24, g =>
            {
                Poly(g, 7030323, new Point(2, 13), new Point(15, 7), new Point(21, 10), new Point(22, 15), new Point(9, 21));
                Poly(g, 10382407, new Point(2, 11), new Point(15, 5), new Point(21, 7), new Point(21, 11), new Point(8, 17));
                Oval(g, 3, 12, 8, 8, 12684121);
                Oval(g, 5, 14, 4, 4, 10513736);
                Rect(g, 13, 9, 6, 1, 12157525);
            });
            inventory[(int)Item.Herb] = Paint(24, 24, g =>
            {
                Poly(g, 7301438, new Point(5, 23), new Point(3, 21), new Point(17, 6), new Point(18, 8));
                Oval(g, 7, 3, 8, 11, 8955749); Oval(g, 12, 2, 9, 7, 11648118);
                Oval(g, 8, 11, 11, 7, 7247198); Oval(g, 3, 12, 7, 7, 10726757);
            });
            inventory[(int)Item.Stone] = Paint(24, 24, g =>
            {
                Poly(g, 7303781, new Point(2, 16), new Point(7, 8), new Point(17, 6), new Point(22, 14), new Point(19, 20), new Point(4, 20));
                Poly(g, 10328702, new Point(7, 8), new Point(17, 6), new Point(20, 12), new Point(11, 15), new Point(5, 14));
            });
            inventory[(int)Item.Vine] = Paint(24, 24, g =>
            {
                Oval(g, 4, 7, 17, 14, 6324561); Oval(g, 8, 10, 9, 8, 3755837);
                Oval(g, 12, 2, 8, 7, 11053669); Oval(g, 3, 10, 5, 8, 9020006);
            });
            inventory[(int)Item.Rope] = Paint(24, 24, g =>
            {
                Oval(g, 2, 6, 20, 15, 7754556); Oval(g, 3, 5, 17, 14, 12950620);
                Oval(g, 7, 8, 9, 8, 7952957); Oval(g, 9, 9, 5, 6, 15120248);
            });
            inventory[(int)Item.MedicineParcel] = Paint(24, 24, g =>
            {
                Rect(g, 3, 5, 18, 15, 6638392); Rect(g, 4, 5, 16, 13, 13085569);
                Rect(g, 7, 9, 10, 7, 14272155); Rect(g, 11, 8, 2, 9, 10310469); Rect(g, 8, 11, 8, 2, 10310469);
            });
            inventory[(int)Item.Ration] = Paint(24, 24, g =>
            {
                Oval(g, 3, 5, 19, 15, 8738875); Oval(g, 4, 4, 16, 13, 12816985);
                Rect(g, 8, 7, 2, 4, 14924150); Rect(g, 12, 6, 2, 5, 14924150);
            });
            inventory[(int)Item.Pick] = Paint(24, 24, g =>
            {
                Poly(g, 11369297, new Point(4, 22), new Point(3, 20), new Point(15, 7), new Point(18, 9));
                Poly(g, 11053986, new Point(6, 4), new Point(12, 2), new Point(19, 5), new Point(22, 11), new Point(20, 11), new Point(16, 7), new Point(11, 5));
            });
            inventory[(int)Item.Lantern] = Paint(24, 24, g =>
            {
                Oval(g, 7, 1, 10, 11, 9795145); Oval(g, 9, 2, 6, 9, 5588278);
                Rect(g, 6, 6, 12, 14, 6309421); Rect(g, 8, 8, 8, 10, 16168273);
                Rect(g, 10, 10, 4, 7, 16771494); Rect(g, 6, 6, 12, 3, 11372105);
                Rect(g, 5, 19, 14, 3, 8215865);
            });
            inventory[(int)Item.RainCape] = Paint(24, 24, g =>
            {
                Poly(g, 3361091, new Point(9, 4), new Point(16, 4), new Point(23, 19), new Point(15, 22), new Point(2, 20));
                Poly(g, 6323045, new Point(10, 5), new Point(14, 5), new Point(19, 18), new Point(12, 20), new Point(5, 18));
                Oval(g, 8, 1, 9, 9, 8295539); Oval(g, 10, 2, 5, 5, 4544846);
                Rect(g, 12, 8, 2, 8, 10069121);
            });
            inventory[(int)Item.TrailBoots] = Paint(24, 24, g =>
            {
                Rect(g, 10, 2, 9, 12, 9266504); Oval(g, 8, 10, 15, 8, 6966073); Rect(g, 8, 16, 15, 2, 3484713);
                Rect(g, 4, 6, 9, 12, 12094040); Oval(g, 2, 14, 16, 8, 9988164); Rect(g, 2, 20, 16, 2, 3484713);
                Rect(g, 9, 9, 5, 1, 14923904); Rect(g, 9, 12, 5, 1, 14923904);
            });
            inventory[(int)Item.Berry] = Paint(24, 24, g =>
            {
                Oval(g, 5, 4, 15, 10, 5139016); Oval(g, 12, 1, 9, 8, 7374416);
                Oval(g, 2, 10, 10, 10, 8994387); Oval(g, 8, 13, 10, 10, 10437206);
                Oval(g, 13, 8, 9, 10, 11883873); Rect(g, 6, 12, 2, 2, 14718355); Rect(g, 16, 10, 2, 2, 15377562);
            });
            inventory[(int)Item.Soup] = Paint(24, 24, g =>
            {
                Oval(g, 2, 9, 20, 13, 10574912); Oval(g, 1, 8, 22, 9, 13866852);
                Oval(g, 4, 10, 16, 5, 15710049); Rect(g, 8, 11, 2, 2, 10310485);
                Rect(g, 14, 12, 3, 1, 7964500); Rect(g, 8, 3, 1, 4, 15720107);
                Rect(g, 12, 1, 1, 5, 16049593); Rect(g, 16, 4, 1, 3, 15720107);
            });
            // These helpers set the property sprites and write more slots into inventory and
            // houses. BuildSwimmers and BuildWaders must come after the scout loop above, because
            // both read scout bitmaps.
            BuildDistrictArt();
            BuildCoaches();
            BuildSwimmers();
            BuildWaders();
            BuildCrossingGear();
            BuildRailArt();
            BuildActivityArt();
            MetroEntrance = MakeMetroEntrance();
            EarthStone = MakeEarthStone(); YoungCrop = MakeCrop(false);
            RipeCrop = MakeCrop(true); OreCart = MakeOreCart();
            inventory[(int)Item.Tea] = Paint(24, 24, g =>
            {
                Oval(g, 3, 16, 18, 5, 10522470); Oval(g, 15, 7, 7, 8, 11570524);
                Oval(g, 16, 9, 4, 4, 4879186); Rect(g, 5, 7, 12, 11, 8820085);
                Oval(g, 5, 4, 12, 6, 13285765); Oval(g, 7, 6, 8, 4, 9986358);
                Rect(g, 10, 1, 2, 3, 13286817);
            });
        }

        /// <summary>
        /// Returns the stored bitmap for a raw index. An index outside 0 to 13 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal Bitmap House(int index)
        {
            return houses[index];
        }

        /// <summary>
        /// Rebuilds the gear mask from the two flags: cape alone gives 1, boots alone 2, both 3.
        /// frame must be 0 to 4, and the default flags give the plain sprite.
        /// </summary>
        internal Bitmap Scout(Facing facing, int frame, bool cape = false, bool boots = false)
        {
            return scout[(int)facing, frame, (cape ? 1 : 0) | (boots ? 2 : 0)];
        }

        /// <summary>
        /// Same indexing as Scout, but on the waterline-cut copies.
        /// </summary>
        internal Bitmap Wader(Facing facing, int frame, bool cape, bool boots)
        {
            return waders[(int)facing, frame, (cape ? 1 : 0) | (boots ? 2 : 0)];
        }

        internal Bitmap Beast(int frame)
        {
            return beasts[frame];
        }

        /// <summary>
        /// Uses the role's enum value as the slot, so each role's resident keeps a fixed clothing
        /// colour.
        /// </summary>
        internal Bitmap Villager(HouseRole role)
        {
            return residents[(int)role];
        }

        /// <summary>
        /// The kit items return the full-size placed sprites held in fields, so the icon and the
        /// placed object are the same bitmap object. Every other item reads its inventory slot,
        /// which is null if nothing painted it.
        /// </summary>
        internal Bitmap ItemIcon(Item item)
        {
            switch (item)
            {
                case Item.CampfireKit: return Fire;
                case Item.WallKit: return Wall;
                case Item.StorageKit: return Storage;
                case Item.GateKit: return GateClosed;
                case Item.ShelterKit: return Shelter;
                default: return inventory[(int)item];
            }
        }

        internal Bitmap Tram(PointF direction)
        {
            // Maps the direction's angle to one of 72 slots. Atan2 gives -π to π, which is scaled
            // to -36 to 36 and rounded; adding 72 and taking % 72 folds negatives into 0 to 71.
            // For (0, 1) the angle is π/2, giving slot 18. For (-1, 0) it is π, giving 36, and -π
            // also ends at 36. A zero vector gives Atan2 of 0 and slot 0.
            int index = ((int)Math.Round(Math.Atan2(direction.Y, direction.X) * tramAngles.Length / (2 * Math.PI))
                + tramAngles.Length) % tramAngles.Length;
            // Each view is painted once and then reused; Dispose frees whatever has been cached.
            if (tramAngles[index] != null) return tramAngles[index];
            // Redraws at the slot's own angle, not the requested one, so every direction that maps
            // to a slot gets the same picture. Slot 18 draws at exactly 90 degrees.
            double angle = index * 2 * Math.PI / tramAngles.Length;
            float x = (float)Math.Cos(angle);
            float y = (float)Math.Sin(angle);

            // Converts a point in the tram's own frame to bitmap pixels. The frame is along its
            // length, across its width, and lift in pixels. It scales along by 1.26 and across by
            // 1.3, rotates by the slot angle, then projects with 15 pixels sideways and 7.5 down
            // per unit around column 67 and TramGroundRow. For slot 0 (x = 1, y = 0), At(1, 0, 0)
            // gives forward 1.26 and lateral 0, so the point is (86, 91).
            Point At(float along, float across, int lift)
            {
                along *= 1.26f;
                across *= 1.3f;
                float forward = along * x - across * y;
                float lateral = along * y + across * x;
                return new Point((int)Math.Round(67f + (forward - lateral) * 15f),
                    (int)Math.Round(TramGroundRow + (forward + lateral) * 7.5f - lift));
            }

            return tramAngles[index] = Paint(134, 108, g =>
            {
                // Fills the quad between two along positions on the side plane at across, from
                // lift low up to lift high. All four corners pass through At, so the panel turns
                // with the car.
                void Panel(int color, float from, float to, float across, int low, int high)
                {
                    Poly(g, color, At(from, across, low), At(to, across, low), At(to, across, high), At(from, across, high));
                }

                // The signs of x - y and x + y choose the long side (across ±0.25) and the end
                // (along ±1.15) whose projection lies lower on screen, which is nearer the viewer.
                // Only those faces are painted, so no hidden face ever covers a visible one.
                float offset = x - y >= 0f ? 0.25f : -0.25f;
                float front = x + y >= 0f ? 1.15f : -1.15f;
                // Wheels are drawn first so the body panels painted next cover their upper halves.
                // The axles sit at ±0.79 along and at 0.173 across on the visible side.
                foreach (float axle in new[] { -0.79f, 0.79f })
                {
                    Point wheel = At(axle, Math.Sign(offset) * 0.173f, 1);
                    Oval(g, wheel.X - 4, wheel.Y - 7, 8, 8, 3157544);
                    Oval(g, wheel.X - 2, wheel.Y - 5, 4, 4, 5593424);
                }
                Panel(5535577, -1.15f, 1.15f, offset, 5, 24);
                Panel(7837556, -1.12f, 1.12f, offset, 14, 24);
                // Six windows start at -0.99 + 0.34 × pane and are 0.23 long, so the last one runs
                // from 0.71 to 0.94, inside the ±1.12 band drawn just before.
                for (int pane = 0; pane < 6; pane++)
                {
                    float start = -0.99f + pane * 0.34f;
                    Panel(13950388, start, start + 0.23f, offset, 14, 21);
                }
                // The end face is drawn over the side panels, then a smaller light window inset on
                // it between lifts 15 and 22.
                Poly(g, 4284748, At(front, -0.25f, 5), At(front, 0.25f, 5), At(front, 0.25f, 24), At(front, -0.25f, 24));
                Poly(g, 13031597, At(front, -0.18f, 15), At(front, 0.18f, 15), At(front, 0.18f, 22), At(front, -0.18f, 22));
                // A flat roof quad at lift 25, slightly longer and wider than the body, so it
                // overhangs both the side and the end.
                Poly(g, 10992523, At(-1.21f, -0.3f, 25), At(1.21f, -0.3f, 25), At(1.21f, 0.3f, 25), At(-1.21f, 0.3f, 25));
                // Three strokes rise from the roof centre to lift 38 and end in a short
                // crosspiece. The pen is disposed as soon as they are drawn.
                using (Pen pole = new Pen(ColorOf(11246704), 1.6f))
                {
                    g.DrawLine(pole, At(-0.18f, 0f, 25), At(0.03f, 0f, 32));
                    g.DrawLine(pole, At(0.03f, 0f, 32), At(-0.07f, 0f, 38));
                    g.DrawLine(pole, At(-0.23f, 0f, 38), At(0.14f, 0f, 38));
                }
            });
        }

        void BuildActivityArt()
        {
            // Two stacked parallelograms, a dark rim and a lighter deck, crossed by two rope
            // lines.
            RaftSprite = Paint(40, 23, g =>
            {
                Poly(g, 5653560, new Point(1, 14), new Point(17, 3), new Point(38, 11), new Point(22, 21));
                Poly(g, 9991750, new Point(3, 13), new Point(17, 4), new Point(36, 11), new Point(22, 19));
                using (Pen rope = new Pen(ColorOf(14331760), 2f))
                {
                    g.DrawLine(rope, 10, 9, 30, 16);
                    g.DrawLine(rope, 16, 5, 35, 12);
                }
            });
        }

        void BuildCoaches()
        {
            for (int load = 0; load < 2; load++)
            {
                for (int step = 0; step < 4; step++)
                {
                    // The loop values are copied into locals for the lambda. Paint runs the lambda
                    // at once, before the loop moves on.
                    int frame = step;
                    bool occupied = load == 1;
                    Coaches[load, step] = Paint(73, 43, g =>
                    {
                        // Odd frames lift the cart and the animal one pixel. Frames 1 and 3 swing
                        // the legs 2 px in opposite directions; frames 0 and 2 leave them
                        // together.
                        int bounce = frame % 2;
                        int stride = frame == 1 ? 2 : frame == 3 ? -2 : 0;
                        Oval(g, 3, 33, 66, 8, 4670773);
                        Oval(g, 8, 23, 12, 14, 4338990);
                        Rect(g, 48 - stride, 28, 3, 9, 6505778);
                        Rect(g, 58 + stride, 28, 3, 9, 6505778);
                        Rect(g, 16, 24, 38, 3, 10911056);
                        Oval(g, 43, 18 + bounce, 21, 13, 10184773);
                        Poly(g, 11171149, new Point(56, 24 + bounce), new Point(60, 11 + bounce), new Point(65, 10 + bounce),
                            new Point(65, 21 + bounce), new Point(61, 26 + bounce));
                        Rect(g, 62, 11 + bounce, 8, 6, 11631186);
                        Rect(g, 66, 15 + bounce, 6, 4, 7951420);
                        Rect(g, 61, 7 + bounce, 2, 6, 5783862);
                        Rect(g, 65, 8 + bounce, 2, 4, 7951420);
                        Rect(g, 65, 12 + bounce, 1, 1, 3157033);
                        // The nearer legs are drawn after the animal's body and move opposite to
                        // the farther pair drawn above, giving the alternating gait.
                        Rect(g, 45 + stride, 28, 3, 9, 8672827);
                        Rect(g, 57 - stride, 28, 3, 10, 8672827);
                        Rect(g, 44 + stride, 36, 4, 2, 4339502);
                        Rect(g, 56 - stride, 37, 4, 2, 4339502);
                        Poly(g, 4732719, new Point(44, 19 + bounce), new Point(40, 20), new Point(38, 30 + stride),
                            new Point(42, 28), new Point(46, 22));
                        Rect(g, 53, 19 + bounce, 3, 12, 5719605);
                        Rect(g, 54, 21 + bounce, 2, 3, 14005363);
                        Poly(g, 9003841, new Point(3, 18 + bounce), new Point(27, 16 + bounce), new Point(38, 21 + bounce),
                            new Point(30, 29 + bounce), new Point(4, 28 + bounce));
                        Rect(g, 4, 18 + bounce, 25, 3, 12621666);
                        Rect(g, 6, 24 + bounce, 23, 2, 11501905);
                        // Only the loaded variant draws the extra figure at x 10 to 21, before the
                        // driver at x 27 to 40.
                        if (occupied)
                        {
                            Rect(g, 12, 10 + bounce, 7, 9, 11772266);
                            Rect(g, 13, 5 + bounce, 5, 6, 12882792);
                            Rect(g, 10, 4 + bounce, 11, 2, 7493949);
                            Rect(g, 13, 2 + bounce, 6, 3, 9927502);
                        }
                        Rect(g, 29, 12 + bounce, 7, 10, 7701355);
                        Rect(g, 30, 7 + bounce, 5, 6, 9265737);
                        Rect(g, 27, 6 + bounce, 11, 2, 12689779);
                        Rect(g, 30, 3 + bounce, 6, 4, 10717025);
                        Rect(g, 34, 15 + bounce, 6, 3, 11568480);
                        using (Pen reins = new Pen(ColorOf(5522227)))
                        {
                            g.DrawLine(reins, 39, 17 + bounce, 64, 18 + bounce);
                        }
                        // Two wheels at x 6 and 25. The spoke runs from (wheel + 2 + frame, 28) to
                        // (wheel + 10 - frame, 36), so frame 0 is a diagonal and frame 3 nearly
                        // upright (wheel + 5 to wheel + 7), which makes the wheel seem to turn.
                        foreach (int wheel in new[] { 6, 25 })
                        {
                            Oval(g, wheel, 25, 13, 14, 4733745);
                            Oval(g, wheel + 2, 27, 9, 10, 11766614);
                            Oval(g, wheel + 4, 29, 5, 6, 6508602);
                            using (Pen spoke = new Pen(ColorOf(14003826)))
                            {
                                g.DrawLine(spoke, wheel + 2 + frame, 28, wheel + 10 - frame, 36);
                            }
                            Rect(g, wheel + 6, 31, 2, 2, 14003826);
                        }
                    });
                }
            }
        }

        void BuildDistrictArt()
        {
            // The brick kinds use widths from HouseFootprint.SpriteWidth. Only Textile and Cannery
            // are drawn as tall factories, and only Textile gets the sawtooth roof. RestoredStop
            // reuses the rest stop's width with other colours.
            houses[(int)HouseRole.RestStop] = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.RestStop), 7690312, 6246731, 8945768, false, false);
            RestoredStop = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.RestStop), 10907723, 7950660, 8891046, false, false);
            houses[(int)HouseRole.Textile] = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.Textile), 11037776, 6650496, 10798006, true, true);
            houses[(int)HouseRole.Cannery] = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.Cannery), 10123360, 8410955, 11714987, true, false);
            houses[(int)HouseRole.Depot] = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.Depot), 9138772, 7042152, 11646883, false, false);
            houses[(int)HouseRole.RowHouse] = BrickWorks(HouseFootprint.SpriteWidth(HouseRole.RowHouse), 10583395, 9262928, 11650230, false, false);
            Board = Paint(29, 32, g =>
            {
                Rect(g, 4, 7, 4, 24, 5718320);
                Rect(g, 22, 7, 3, 24, 5718320);
                Rect(g, 2, 4, 25, 20, 5323824);
                Rect(g, 4, 7, 21, 15, 9990989);
                Rect(g, 7, 9, 8, 10, 15783832);
                Rect(g, 17, 11, 5, 7, 13873280);
                Rect(g, 9, 12, 4, 1, 9202769);
                Rect(g, 9, 15, 4, 1, 9202769);
            });
            FallenTimber = Paint(40, 25, g =>
            {
                Oval(g, 4, 16, 30, 7, 3621941);
                Poly(g, 7687477, new Point(1, 12), new Point(35, 3), new Point(39, 11), new Point(6, 21));
                Poly(g, 10909771, new Point(3, 11), new Point(34, 4), new Point(36, 8), new Point(6, 15));
                Oval(g, 2, 12, 11, 9, 12489052);
                Oval(g, 5, 14, 6, 5, 8545092);
                Poly(g, 8871230, new Point(16, 10), new Point(18, 2), new Point(21, 1), new Point(20, 9));
            });
            FishingFlag = Paint(18, 26, g =>
            {
                Rect(g, 8, 3, 2, 22, 9007705);
                Poly(g, 7188917, new Point(9, 3), new Point(17, 6), new Point(10, 12));
                Rect(g, 3, 23, 8, 2, 4280125);
            });
            ThreadClue = Paint(21, 24, g =>
            {
                Poly(g, 9594444, new Point(2, 20), new Point(16, 7), new Point(18, 9), new Point(5, 23));
                Poly(g, 14516816, new Point(12, 8), new Point(17, 11), new Point(16, 19), new Point(10, 15));
                Rect(g, 12, 11, 3, 2, 16165479);
            });
            WetlandReeds = Paint(21, 26, g =>
            {
                for (int stalk = 0; stalk < 5; stalk++)
                {
                    int x = 2 + stalk * 4;
                    // stalk % 3 sets both top and height, so the tops rise to 9, 6, 3 while every
                    // stalk still ends at row 25. Even stalks use the first green.
                    Rect(g, x, 9 - stalk % 3 * 3, 2, 16 + stalk % 3 * 3, stalk % 2 == 0 ? 7442511 : 10134369);
                    Rect(g, x, 5 - stalk % 3 * 2, 3, 6, 7955269);
                }
            });
            Sisal = Paint(27, 24, g =>
            {
                Oval(g, 1, 18, 25, 5, 8549458);
                // Five leaves, leaf -2 to 2. Each tip sits 5 px further out and 4 px lower per
                // step from the centre, and all bases meet near (12, 20). C# gives -2 % 2 == 0, so
                // leaves -2, 0 and 2 share one colour.
                for (int leaf = -2; leaf <= 2; leaf++)
                    Poly(g, leaf % 2 == 0 ? 6520149 : 10136677, new Point(13 + leaf * 5, 1 + Math.Abs(leaf) * 4),
                        new Point(15 + leaf, 20), new Point(10 + leaf, 19));
            });
            // Slots 15 to 18 are set by fixed index rather than by Item name; 15 and 16 are the
            // uncooked and cooked forms of the same fish shape.
            inventory[15] = FishIcon(false);
            inventory[16] = FishIcon(true);
            inventory[17] = Paint(24, 24, g =>
            {
                Poly(g, 12095585, new Point(4, 6), new Point(19, 5), new Point(22, 17), new Point(7, 19));
                Rect(g, 6, 8, 14, 9, 14598283);
                // Lines at y = 10, 13 and 16.
                for (int y = 10; y <= 16; y += 3) Rect(g, 7, y, 11, 1, 13610100);
                Oval(g, 1, 6, 7, 13, 15650456);
                Oval(g, 3, 9, 4, 7, 8415307);
            });
            inventory[18] = Paint(24, 24, g =>
            {
                // Five fibres fanning from the top, with the same alternating colour rule as the
                // Sisal leaves, bound by a band at row 13.
                for (int fibre = -2; fibre <= 2; fibre++)
                    Poly(g, fibre % 2 == 0 ? 12761721 : 10463073, new Point(11 + fibre * 4, 2 + Math.Abs(fibre)),
                        new Point(14 + fibre * 2, 22), new Point(10 + fibre * 2, 20));
                Rect(g, 7, 13, 11, 3, 12025686);
            });
        }

        void BuildCrossingGear()
        {
            MineRock = Paint(33, 28, g =>
            {
                Poly(g, 3617591, new Point(1, 19), new Point(6, 7), new Point(15, 2), new Point(26, 6), new Point(32, 17), new Point(27, 25), new Point(8, 26));
                Poly(g, 6709352, new Point(5, 14), new Point(10, 6), new Point(18, 3), new Point(26, 8), new Point(15, 15));
                Poly(g, 5327700, new Point(6, 15), new Point(15, 15), new Point(26, 8), new Point(30, 17), new Point(19, 22), new Point(8, 23));
                Rect(g, 11, 10, 5, 1, 9140844);
            });
            // Slots 24 and 25 are filled by fixed index.
            inventory[24] = Paint(26, 26, g =>
            {
                Oval(g, 2, 6, 22, 15, 8675655);
                Oval(g, 5, 8, 17, 10, 14066286);
                Oval(g, 8, 9, 12, 8, 3221795);
                Rect(g, 4, 9, 4, 7, 15781268);
                Rect(g, 18, 10, 4, 6, 15781268);
            });
            inventory[25] = Paint(26, 26, g =>
            {
                Rect(g, 6, 7, 15, 16, 5465673);
                Rect(g, 7, 6, 13, 3, 10197095);
                Rect(g, 8, 10, 11, 11, 7571809);
                Rect(g, 12, 6, 3, 13, 12295007);
                Rect(g, 10, 12, 7, 3, 5457974);
            });
        }

        void BuildRailArt()
        {
            // Slots 26 and 27 share OreSprite's shape and differ only in their colour pair.
            inventory[26] = OreSprite(13603951, 8541762);
            inventory[27] = OreSprite(12039594, 7237994);
            inventory[28] = Paint(28, 26, g =>
            {
                Rect(g, 5, 7, 21, 4, 7830647);
                Rect(g, 10, 6, 8, 8, 6843753);
                Poly(g, 7623489, new Point(8, 11), new Point(16, 12), new Point(9, 23), new Point(3, 20));
                Rect(g, 6, 8, 17, 1, 12697769);
            });
        }

        void BuildWaders()
        {
            for (int direction = 0; direction < 4; direction++)
            {
                for (int frame = 0; frame < 5; frame++)
                {
                    for (int gear = 0; gear < 4; gear++)
                    {
                        // Copies only rows 0 up to the waterline of the matching scout sprite,
                        // 1:1, because the source and destination rectangles are the same. The
                        // waterline is row 29, or 30 on frames 1 and 3. Rows below stay
                        // transparent because Paint clears the bitmap, so the lower legs and feet
                        // drop out.
                        Bitmap source = scout[direction, frame, gear];
                        bool midStride = frame == 1 || frame == 3;
                        int waterline = midStride ? 30 : 29;
                        waders[direction, frame, gear] = Paint(source.Width, source.Height, g =>
                        {
                            Rectangle dry = new Rectangle(0, 0, source.Width, waterline);
                            g.DrawImage(source, dry, dry, GraphicsUnit.Pixel);
                        });
                    }
                }
            }
        }

        void BuildSwimmers()
        {
            for (int direction = 0; direction < 4; direction++)
            {
                for (int frame = 0; frame < 5; frame++)
                {
                    // Loop values are copied into locals for the lambda, which Paint runs
                    // immediately.
                    int phase = frame;
                    Facing facing = (Facing)direction;
                    Swimmer[direction, frame] = Paint(42, 32, g =>
                    {
                        Oval(g, 2, 23, 38, 8, 4158331);
                        Oval(g, 7, 22, 28, 6, 6659488);
                        // Phases 2 and 4 drop the figure one pixel. Then 15 rows of the standing
                        // south-frame scout, starting at source row 1, are copied 1:1 to (8, 8 +
                        // bob).
                        int bob = phase == 2 || phase == 4 ? 1 : 0;
                        Rectangle target = new Rectangle(8, 8 + bob, 27, 15);
                        g.DrawImage(Scout(facing, 0), target, new Rectangle(0, 1, 27, 15), GraphicsUnit.Pixel);
                        if (phase != 0)
                        {
                            // Phases 1 and 4 reach 5 px, phases 2 and 3 reach 2 px. Facing east
                            // keeps the left arm at 2 and facing west keeps the right arm at 2, so
                            // only the forward arm stretches.
                            int reach = phase == 1 || phase == 4 ? 5 : 2;
                            int leftReach = facing == Facing.East ? 2 : reach;
                            int rightReach = facing == Facing.West ? 2 : reach;
                            Rect(g, 9 - leftReach, 20 + bob, 6 + leftReach, 3, 12751463);
                            Rect(g, 27, 19 + bob, 6 + rightReach, 3, 12751463);
                            Rect(g, 5, 25 - bob, 7, 1, 10667705);
                            Rect(g, 29, 24 + bob, 8, 1, 11850436);
                        }
                        // This line is drawn in every phase, after the figure, so it crosses the
                        // body at row 27.
                        Rect(g, 13, 27, 16, 1, 8498861);
                    });
                }
            }
        }

        static Bitmap MakeGate(bool open)
        {
            // open draws one angled leaf and returns early, skipping the bars and rails of the
            // closed gate.
            return Paint(43, 36, g =>
            {
                Oval(g, 2, 27, 39, 8, 3621170);
                Rect(g, 4, 6, 5, 28, 5914673);
                Rect(g, 34, 6, 5, 28, 5914673);
                if (open)
                {
                    Poly(g, 10252619, new Point(9, 12), new Point(17, 4), new Point(17, 25), new Point(9, 30));
                    return;
                }
                // Bars at x = 10, 15, 20, 25 and 30, then two rails and a small light block on
                // top.
                for (int x = 10; x <= 30; x += 5) Rect(g, x, 11, 4, 19, 10120006);
                Rect(g, 9, 13, 25, 3, 6901818);
                Rect(g, 9, 23, 25, 3, 7163961);
                Rect(g, 27, 18, 4, 3, 15250803);
            });
        }

        static Bitmap MakeTower(bool restored)
        {
            // Posts are taller when restored but always end at row 77: the left post runs 23 + 54
            // or 42 + 35, and the right post 23 + 54 or 36 + 41. Rungs sit at y = 33, 42, 51, 60
            // and 69.
            return Paint(54, 83, g =>
            {
                Oval(g, 2, 72, 49, 8, 3425590);
                Rect(g, 9, restored ? 23 : 42, 7, restored ? 54 : 35, 6899506);
                Rect(g, 39, restored ? 23 : 36, 6, restored ? 54 : 41, 8478789);
                for (int y = 33; y < 76; y += 9) Rect(g, 17, y, 21, 3, 9661255);
                Rect(g, 4, restored ? 26 : 49, 46, 5, 9990993);
                // The ruined version draws one slanted beam and returns before the platform, roof
                // and light.
                if (!restored)
                {
                    Poly(g, 10648401, new Point(7, 39), new Point(44, 30), new Point(47, 35), new Point(10, 45));
                    return;
                }
                Rect(g, 13, 17, 29, 10, 12489048);
                Poly(g, 13282678, new Point(5, 18), new Point(25, 2), new Point(49, 18));
                Rect(g, 23, 19, 7, 6, 16763764);
            });
        }

        static Bitmap MakeHouse(HouseRole role, int straw, int roofShade, int adobe, int adobeLight, int pot, int doorOffset)
        {
            int width = HouseFootprint.SpriteWidth(role);
            // The body spans x 11 to width - 11 (body = width - 22), so the sprite must be wider
            // than 22 pixels.
            return Paint(width, 64, g =>
            {
                int centre = width / 2;
                int door = centre + doorOffset;
                int body = width - 22;
                Oval(g, 4, 51, width - 8, 12, 3884593);
                Oval(g, 11, 41, body, 17, adobe);
                Rect(g, 11, 30, body, 20, adobe);
                Rect(g, 13, 35, body * 2 / 3, 12, adobeLight);
                Rect(g, door - 6, 38, 12, 18, 6045745);
                Rect(g, door - 4, 40, 8, 16, 3746595);
                Rect(g, door - 8, 56, 16, 3, 9135685);
                Rect(g, 16, 40, 6, 5, 6899251);
                Rect(g, 17, 41, 4, 3, 13210199);
                // Roof rows 2 to 33 widen linearly: half = (centre - 2) × row / 33. For a 64-wide
                // sprite (centre 32), row 2 is 3 px wide and row 33 is 61 px. Rows where row % 6
                // is 0 or 1 use the darker shade, which gives stripes.
                for (int row = 2; row < 34; row++)
                {
                    int half = (centre - 2) * row / 33;
                    Rect(g, centre - half, row, half * 2 + 1, 1, row % 6 < 2 ? roofShade : straw);
                    // From row 12 down, a 3 px dark mark at centre - row / 4 moves one pixel left
                    // every four rows, skipped on rows divisible by 7, which draws a broken
                    // slanted seam.
                    if (row > 11 && row % 7 != 0) Rect(g, centre - row / 4, row, 3, 1, roofShade);
                }
                // The eaves band is drawn after the roof loop so it covers the roof's ragged
                // bottom edge.
                Rect(g, 1, 34, width - 2, 4, roofShade);
                // The pot and its rim are drawn last so they sit in front of the wall on the
                // right.
                Oval(g, width - 21, 47, 9, 10, pot);
                Rect(g, width - 19, 47, 5, 2, 12289624);
            });
        }

        static Bitmap Person(int clothing, int hat, int skin, Facing direction, int frame, bool chief, bool cape = false, bool boots = false)
        {
            return Paint(27, 37, g =>
            {
                // lean shifts the body one pixel toward the facing side: west -1, east +1, north
                // and south 0.
                bool side = direction == Facing.West || direction == Facing.East;
                bool back = direction == Facing.North;
                int lean = direction == Facing.West ? -1 : direction == Facing.East ? 1 : 0;
                // Frames map to stride 0, -3, -1, +3, +1 and bob 0, -1, +1, -1, 0. In side views
                // stride moves the feet sideways; in front and back views it moves them up and
                // down. Frame 1 facing east puts the feet at x 4 and 18; frame 1 facing south puts
                // them at y 24 and 30.
                int stride = frame == 1 ? -3 : frame == 2 ? -1 : frame == 3 ? 3 : frame == 4 ? 1 : 0;
                int bob = frame == 1 || frame == 3 ? -1 : frame == 2 ? 1 : 0;
                int leftX = 7 + (side ? stride : 0);
                int rightX = 15 - (side ? stride : 0);
                int leftY = 27 + (side ? 0 : stride);
                int rightY = 27 - (side ? 0 : stride);
                Oval(g, 3, 30, 21, 6, 3621939);
                Rect(g, leftX, leftY - 2, 5, 7, 5520174);
                Rect(g, rightX, rightY - 2, 5, 7, 4600616);
                Rect(g, leftX + lean, leftY + 3, 6, 2, 3877924);
                Rect(g, rightX + lean, rightY + 3, 6, 2, 3877924);
                // Boots are drawn over the top of each leg, and the feet drawn just above stay
                // visible below them.
                if (boots)
                {
                    Rect(g, leftX, leftY, 5, 4, 10911833);
                    Rect(g, rightX, rightY, 5, 4, 10056017);
                }
                Rect(g, 6 + lean, 17 + bob, 15, 10, 6639675);
                Rect(g, 8 + lean, 17 + bob, 12, 8, clothing);
                // stride / 2 truncates toward zero, so frame 1 (stride -3) moves the left arm up 1
                // and the right arm down 1, opposite to the legs.
                Rect(g, 5 + lean, 19 + bob + stride / 2, 4, 7, skin);
                Rect(g, 19 + lean, 19 + bob - stride / 2, 3, 7, skin);
                // Only one detail is drawn per view: a large patch over the torso from the back, a
                // side strip toward the rear in side views, or a narrow centre line from the
                // front.
                if (back) Rect(g, 8, 17 + bob, 11, 9, 8082230);
                else if (side) Rect(g, lean > 0 ? 6 : 18, 18 + bob, 4, 8, 8082230);
                else Rect(g, 14, 17 + bob, 2, 9, 9400649);
                if (cape)
                {
                    Poly(g, 6454633, new Point(8 + lean, 16 + bob), new Point(19 + lean, 16 + bob),
                        new Point(23 + lean, 27 + bob), new Point(5 + lean, 27 + bob));
                    Rect(g, 12 + lean, 19 + bob, 2, 7, 8623995);
                }
                // The head is drawn after the torso so it covers the neck. From the back the whole
                // oval takes one colour instead of skin, and no eyes are drawn.
                Oval(g, 7 + lean * 2, 6 + bob, 13, 13, back ? 7821377 : skin);
                if (side)
                {
                    // In side views the eye moves 5 px and the skin block 7 px per unit of lean,
                    // so both sit toward the facing side.
                    Rect(g, 13 + lean * 5, 12 + bob, 2, 2, 3747368);
                    Rect(g, 13 + lean * 7, 14 + bob, 3, 2, skin);
                }
                else if (!back)
                {
                    Rect(g, 10, 12 + bob, 2, 2, 3747368);
                    Rect(g, 16, 12 + bob, 2, 2, 3747368);
                }
                Rect(g, 7 + lean, 3 + bob, 13, 6, hat);
                Rect(g, 4 + lean, 8 + bob, 19, 3, hat);
                Rect(g, 8 + lean, 7 + bob, 11, 1, 6638901);
                // These bars ignore lean and bob; only the south frame 0 is painted with chief
                // set.
                if (chief)
                {
                    Rect(g, 21, 15, 2, 18, 9267529);
                    Rect(g, 19, 2, 2, 7, 10974550);
                    Rect(g, 21, 0, 2, 6, 13016695);
                }
            });
        }

        static Bitmap MakeBeast(int frame)
        {
            return Paint(45, 30, g =>
            {
                // Frames 1 and 2 move the legs 2 px back or forward. Frame 3 (rear = 4) raises the
                // body, head and front leg 4 px and shifts the head 4 px right.
                int step = frame == 1 ? -2 : frame == 2 ? 2 : 0;
                int rear = frame == 3 ? 4 : 0;
                Oval(g, 3, 22, 36, 7, 2503983);
                Oval(g, 1, 11 - rear, 34, 14, 3157044);
                Rect(g, 6 + step, 18, 5, 8, 2630956);
                Rect(g, 28 - step + rear, 17 - rear, 5, 9, 2630956);
                Rect(g, 27 + rear, 4 - rear, 4, 9, 3288374);
                Rect(g, 34 + rear, 5 - rear, 4, 9, 3288374);
                Oval(g, 22 + rear, 10 - rear, 18, 12, 4273985);
                Oval(g, 30 + rear, 17 - rear, 11, 6, 2499115);
                Rect(g, 32 + rear, 14 - rear, 5, 2, 16214610);
                Rect(g, 38 + rear, 20 - rear, 2, 3, 15389349);
            });
        }

        static Bitmap Flame(bool frame)
        {
            // The flag moves the outer flame's tip from (11, 5) to (15, 3), the inner tip from
            // (15, 9) to (13, 9), and the spark from (5, 7) to (19, 3), giving two flicker frames.
            return Paint(24, 32, g =>
            {
                Oval(g, 2, 23, 20, 8, 5849144);
                Rect(g, 4, 22, 16, 4, 9195841);
                Poly(g, 12146476, new Point(4, 23), new Point(5, 13), new Point(8, 15),
                    new Point(frame ? 15 : 11, frame ? 3 : 5), new Point(20, 16), new Point(19, 23));
                Poly(g, 16094263, new Point(7, 23), new Point(9, 13), new Point(12, 16),
                    new Point(frame ? 13 : 15, 9), new Point(17, 21), new Point(16, 24));
                Oval(g, 10, 16, 6, 8, 16767096);
                Rect(g, frame ? 19 : 5, frame ? 3 : 7, 2, 2, 16762214);
            });
        }

        static Bitmap FishIcon(bool cooked)
        {
            // cooked swaps the body, tail and belly colours and adds three dark marks at x = 8, 10
            // and 12.
            return Paint(24, 24, g =>
            {
                Oval(g, 2, 7, 15, 12, cooked ? 12748366 : 8036770);
                Poly(g, cooked ? 9787451 : 5274757, new Point(14, 11), new Point(22, 5), new Point(22, 20), new Point(14, 15));
                Rect(g, 5, 10, 2, 2, 3747368);
                Rect(g, 8, 15, 7, 2, cooked ? 15185272 : 12441021);
                if (cooked)
                {
                    for (int x = 8; x <= 12; x += 2) Rect(g, x, 10, 1, 4, 8998199);
                }
            });
        }

        static Bitmap BrickWorks(int width, int brick, int roof, int window, bool factory, bool sawtooth)
        {
            return Paint(width, factory ? 93 : 73, g =>
            {
                // Factories are 93 tall and other buildings 73. eaves = height / 2 - 4, so 42 or
                // 32. The left wall runs from x 6 to the centre and the right wall from the centre
                // to width - 8.
                int height = factory ? 93 : 73;
                int left = 6;
                int right = width - 11;
                int centre = width / 2;
                int eaves = height / 2 - 4;
                Oval(g, 2, height - 13, width - 3, 12, 3687992);
                Poly(g, 5851197, new Point(centre, eaves), new Point(right + 3, eaves + 3), new Point(right + 3, height - 20), new Point(centre, height - 5));
                Poly(g, brick, new Point(left, eaves), new Point(centre, eaves + 12), new Point(centre, height - 5), new Point(left, height - 20));
                // The roof quad is drawn after both walls so it covers their top edges.
                Poly(g, roof, new Point(left - 3, eaves + 2), new Point(left + 22, eaves - 18), new Point(right + 10, eaves - 11), new Point(centre, eaves + 15));
                if (factory)
                {
                    if (sawtooth)
                    {
                        // Sawtooth ridges start at left + 16 and repeat every 25 px while x <
                        // right - 16, each with a window strip on its steep face.
                        for (int x = left + 16; x < right - 16; x += 25)
                        {
                            Poly(g, 9606794, new Point(x, eaves - 11), new Point(x + 15, eaves - 26), new Point(x + 22, eaves - 10));
                            Rect(g, x + 15, eaves - 22, 3, 9, window);
                        }
                    }
                    // Every factory gets the chimney stack and cap at the right, sized from eaves
                    // so it reaches the roof.
                    Rect(g, right - 9, 7, 9, eaves - 8, 7819584);
                    Rect(g, right - 12, 5, 14, 5, 9987664);
                    Rect(g, right - 7, 14, 4, eaves - 17, 10513235);
                }
                // Left-wall windows drop 1 px per 3 px along and right-wall windows rise 1 px per
                // 5 px, following the two wall slopes.
                for (int x = left + 6; x < centre - 3; x += 11)
                {
                    int y = eaves + 8 + (x - left) / 3;
                    Rect(g, x, y, 8, 13, 4999486);
                    Rect(g, x + 1, y + 2, 6, 7, window);
                    Rect(g, x + 3, y + 2, 1, 7, 6518125);
                }
                for (int x = centre + 7; x < right; x += 13)
                {
                    int y = eaves + 13 - (x - centre) / 5;
                    Rect(g, x, y, 8, 11, 4999486);
                    Rect(g, x + 1, y + 1, 6, 6, window);
                }
                // The door is centred on the corner where the two walls meet, with a step under
                // it. Factories add a sign band above it whose colour depends on sawtooth.
                Rect(g, centre - 4, height - 22, 9, 17, 4076586);
                Rect(g, centre - 7, height - 6, 16, 4, 10457464);
                if (factory) Rect(g, centre - 17, height - 32, 25, 5, sawtooth ? 14533520 : 10598053);
            });
        }

        static Bitmap MakeEarthStone()
        {
            return Paint(31, 32, g =>
            {
                // A dark hexagon outline first, then the top, left and right faces in three
                // shades, then two small marks on top.
                Poly(g, 4409154, new Point(1, 12), new Point(15, 6), new Point(29, 12), new Point(29, 24), new Point(15, 31), new Point(1, 24));
                Poly(g, 11049079, new Point(2, 12), new Point(15, 6), new Point(28, 12), new Point(15, 19));
                Poly(g, 7894891, new Point(2, 14), new Point(14, 20), new Point(14, 29), new Point(2, 23));
                Poly(g, 5331540, new Point(16, 20), new Point(28, 14), new Point(28, 23), new Point(16, 29));
                Rect(g, 9, 11, 3, 2, 12364423);
                Rect(g, 18, 13, 4, 2, 8749420);
            });
        }

        static Bitmap MakeCrop(bool ripe)
        {
            return Paint(24, 25, g =>
            {
                Oval(g, 3, 19, 18, 5, 5587246);
                Rect(g, 11, 7, 2, 15, 6916429);
                Poly(g, 8493141, new Point(12, 18), new Point(4, 15), new Point(3, 11), new Point(11, 13));
                Poly(g, 10529121, new Point(12, 14), new Point(15, 8), new Point(21, 8), new Point(20, 13));
                // The ripe version adds two fruit ovals on top of the same stem and leaves.
                if (ripe)
                {
                    Oval(g, 7, 6, 6, 6, 12415080);
                    Oval(g, 14, 12, 6, 6, 13142619);
                }
            });
        }

        static Bitmap MakeOreCart()
        {
            return Paint(40, 30, g =>
            {
                Oval(g, 3, 13, 34, 12, 3422515);
                Oval(g, 5, 21, 10, 8, 2435879);
                Oval(g, 26, 20, 10, 8, 2435879);
                Poly(g, 7957072, new Point(2, 7), new Point(23, 2), new Point(38, 9), new Point(20, 16));
                // The lower body is drawn over the wheels and the top face, leaving only the
                // load's edge visible; two small rectangles then mark the load.
                Poly(g, 5396298, new Point(2, 8), new Point(20, 17), new Point(38, 10), new Point(34, 21), new Point(19, 27), new Point(6, 19));
                Rect(g, 12, 9, 7, 4, 11370591);
                Rect(g, 20, 8, 5, 5, 9592648);
            });
        }

        static Bitmap OreSprite(int bright, int shade)
        {
            return Paint(28, 24, g =>
            {
                // The shaded outline is filled first, then the bright face and three bright flecks
                // over it.
                Poly(g, shade, new Point(2, 17), new Point(6, 5), new Point(16, 2), new Point(26, 12), new Point(24, 22), new Point(6, 22));
                Poly(g, bright, new Point(5, 14), new Point(8, 5), new Point(16, 3), new Point(20, 7), new Point(14, 14));
                Rect(g, 16, 11, 4, 3, bright);
                Rect(g, 9, 17, 5, 2, bright);
                Rect(g, 21, 15, 3, 4, bright);
            });
        }

        static Bitmap MakeMetroEntrance()
        {
            return Paint(46, 34, g =>
            {
                Poly(g, 3488562, new Point(1, 22), new Point(27, 9), new Point(45, 18), new Point(45, 23), new Point(19, 34), new Point(1, 27));
                Poly(g, 6713450, new Point(1, 22), new Point(27, 9), new Point(45, 18), new Point(19, 30));
                Poly(g, 2502186, new Point(7, 22), new Point(28, 12), new Point(38, 18), new Point(18, 27));
                // Five steps in alternating shades, each shifted 4 px right and 2 px up from the
                // last, inside the dark opening.
                for (int step = 0; step < 5; step++)
                    Poly(g, step % 2 == 0 ? 9537139 : 7632744, new Point(12 + step * 4, 23 - step * 2), new Point(14 + step * 4, 22 - step * 2),
                        new Point(23 + step * 4, 26 - step * 2), new Point(21 + step * 4, 27 - step * 2));
                Rect(g, 30, 3, 2, 14, 4799274);
                Rect(g, 40, 3, 2, 14, 4799274);
                // A dark sign panel on two posts with a light strip along its top; the
                // twelve-point light outline drawn next sits inside the panel.
                Rect(g, 28, 0, 16, 10, 2381384);
                Rect(g, 29, 1, 14, 1, 9090211);
                Poly(g, 16310697, new Point(32, 7), new Point(32, 3), new Point(34, 3), new Point(36, 5), new Point(38, 3), new Point(40, 3),
                    new Point(40, 7), new Point(38, 7), new Point(38, 5), new Point(36, 7), new Point(34, 5), new Point(34, 7));
            });
        }

        /// <summary>
        /// Creates the bitmap, clears it to transparent, turns smoothing off so shape edges stay
        /// hard pixels with no anti-aliasing, then runs the drawing callback. The Graphics is
        /// disposed here, but the bitmap goes back to the caller, who owns it.
        /// </summary>
        static Bitmap Paint(int width, int height, Action<Graphics> paint)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.None;
                g.Clear(Color.Transparent);
                paint(g);
            }
            return bitmap;
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque colour; bits above the low 24 are ignored. An
        /// input of 0x102030 gives red 16, green 32 and blue 48.
        /// </summary>
        internal static Color ColorOf(int color)
        {
            return Color.FromArgb(255, (color >> 16) & 255, (color >> 8) & 255, color & 255);
        }

        /// <summary>
        /// Each call creates and disposes its own brush, so shapes can be drawn in any colour order
        /// with no shared state.
        /// </summary>
        static void Rect(Graphics graphics, int x, int y, int width, int height, int color)
        {
            using (SolidBrush brush = new SolidBrush(ColorOf(color)))
                graphics.FillRectangle(brush, x, y, width, height);
        }

        /// <summary>
        /// Fills the ellipse inscribed in the given box, so x and y are the box's corner, not the
        /// centre.
        /// </summary>
        static void Oval(Graphics graphics, int x, int y, int width, int height, int color)
        {
            using (SolidBrush brush = new SolidBrush(ColorOf(color)))
                graphics.FillEllipse(brush, x, y, width, height);
        }

        /// <summary>
        /// FillPolygon closes the outline from the last point back to the first, so callers list
        /// each corner once.
        /// </summary>
        static void Poly(Graphics graphics, int color, params Point[] points)
        {
            using (SolidBrush brush = new SolidBrush(ColorOf(color)))
                graphics.FillPolygon(brush, points);
        }

        /// <summary>
        /// Frees each stored bitmap once. The kit icons handed out by ItemIcon are these same field
        /// objects, so they are freed with the fields. tramAngles and inventory use ?. because
        /// their slots can be empty; the other loops expect every slot filled, as the constructor
        /// leaves them.
        /// </summary>
        public void Dispose()
        {
            foreach (Bitmap bitmap in new[] { Tree, Chief, Wall, Fire, FireStep, Embers, Sign, RuinedTower, RestoredTower })
                bitmap.Dispose();
            foreach (Bitmap bitmap in new[] { Storage, GateClosed, GateOpen, Shelter, JournalCache })
                bitmap.Dispose();
            MineRock.Dispose();
            EarthStone.Dispose();
            YoungCrop.Dispose();
            RipeCrop.Dispose();
            OreCart.Dispose();
            RaftSprite.Dispose();
            foreach (Bitmap bitmap in tramAngles) bitmap?.Dispose();
            foreach (Bitmap bitmap in Swimmer) bitmap.Dispose();
            foreach (Bitmap bitmap in waders) bitmap.Dispose();
            foreach (Bitmap bitmap in Coaches) bitmap.Dispose();
            foreach (Bitmap bitmap in houses) bitmap.Dispose();
            foreach (Bitmap bitmap in scout) bitmap.Dispose();
            foreach (Bitmap bitmap in beasts) bitmap.Dispose();
            foreach (Bitmap bitmap in residents) bitmap.Dispose();
            foreach (Bitmap bitmap in inventory) bitmap?.Dispose();
            foreach (Bitmap bitmap in new[] { Board, FallenTimber, FishingFlag, ThreadClue, WetlandReeds, Sisal, RestoredStop, MetroEntrance })
                bitmap.Dispose();
        }
    }
}
