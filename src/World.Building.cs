/*
 * World's buildings: what the player builds and changes in the world. Buildings (with the
 * campfires, storage chests and gates among them), earthworks (trenches, fills and stone blocks,
 * with the river water that runs into connected trenches) and the ore veins of the mine, with
 * their save sections. The map (World.cs) reads EarthGround for its terrain, CampBlocks for
 * walking and WriteBuildings/ReadBuildings inside the terrain-changes section; every change here
 * bumps its TerrainRevision.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    internal sealed partial class World
    {
        /// <summary>
        /// The ore veins: cell, ore, strikes needed to break the vein, and the ore its breaking
        /// strike gives. Copper lies in the copper gallery (ExpansionSites.GalleryAt 1) and iron in
        /// the iron gallery (2), along the gallery edges so no vein closes a way through; the
        /// deepest vein of each gallery gives two.
        /// </summary>
        internal static readonly ValueTuple<Point, Item, int, int>[] Veins = {
            (new Point(309, -266), Item.CopperOre, 5, 1), (new Point(312, -266), Item.CopperOre, 6, 2),
            (new Point(308, -263), Item.CopperOre, 5, 1), (new Point(314, -264), Item.CopperOre, 5, 1),
            (new Point(317, -250), Item.IronOre, 6, 1), (new Point(318, -247), Item.IronOre, 7, 2),
            (new Point(321, -247), Item.IronOre, 6, 1), (new Point(322, -250), Item.IronOre, 6, 1)
        };
        /// <summary>
        /// The most earth cells one save records; an edited cell can always be edited again.
        /// </summary>
        private const int MaxEarthCells = 4096;
        private static readonly Size[] Steps = { new Size(1, 0), new Size(-1, 0), new Size(0, 1), new Size(0, -1) };

        private readonly Dictionary<Point, Construction> buildings = new Dictionary<Point, Construction>();
        private readonly Dictionary<Point, Campfire> fires = new Dictionary<Point, Campfire>();
        private readonly Dictionary<Point, Backpack> chests = new Dictionary<Point, Backpack>();
        private readonly HashSet<Point> openGates = new HashSet<Point>();
        private readonly Dictionary<Point, EarthTile> earth = new Dictionary<Point, EarthTile>();
        private readonly HashSet<Point> flooded = new HashSet<Point>();
        private int floodedRevision = -1;
        private readonly byte[] veinDamage = new byte[Veins.Length];
        private readonly int[] veinDay = new int[Veins.Length];

        /// <summary>
        /// Places a building on a cell the caller has already checked. A campfire is lit with its
        /// initial fuel, a storage box gets an empty chest, and a gate starts closed.
        /// </summary>
        internal void Build(Point cell, Construction kind)
        {
            buildings[cell] = kind;
            if (kind == Construction.Campfire) fires[cell] = new Campfire(cell, Campfire.InitialFuel);
            if (kind == Construction.Storage) chests[cell] = new Backpack(false);
            TerrainRevision++;
        }

        /// <summary>
        /// True when any building, camp fixture included, stands on the cell.
        /// </summary>
        internal bool TryBuilding(Point cell, out Construction kind)
        {
            return buildings.TryGetValue(cell, out kind);
        }

        /// <summary>
        /// True when a rain shelter stands on the cell or on one of its eight neighbours, since its
        /// roof overhangs them.
        /// </summary>
        internal bool UnderCampShelter(Point cell)
        {
            Construction kind;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (buildings.TryGetValue(new Point(cell.X + dx, cell.Y + dy), out kind) && kind == Construction.Shelter) return true;
            return false;
        }

        /// <summary>
        /// Solid camp cells for the map's walking tests: a building other than an open gate, an
        /// earth block, or a standing ore vein.
        /// </summary>
        private bool CampBlocks(Point cell)
        {
            Construction kind;
            return buildings.TryGetValue(cell, out kind) && !(kind == Construction.Gate && openGates.Contains(cell)) || EarthBlock(cell) || TryVein(cell, out _);
        }

        /// <summary>
        /// The fire of a campfire cell, lit or burnt out.
        /// </summary>
        internal bool TryFire(Point cell, out Campfire fire)
        {
            return fires.TryGetValue(cell, out fire);
        }

        /// <summary>
        /// The nearest fire, lit or out, whose centre lies within Campfire.InteractionRange, or null.
        /// </summary>
        internal Campfire NearbyFire(PointF position)
        {
            Campfire best = null;
            float bestDistance = Campfire.InteractionRange * Campfire.InteractionRange;
            foreach (Campfire fire in fires.Values)
            {
                float distance = SurvivalGame.DistanceSquared(position, fire.Center);
                if (distance <= bestDistance) { bestDistance = distance; best = fire; }
            }
            return best;
        }

        /// <summary>
        /// Adds one refill of fuel, relighting a fire that was out, capped at Campfire.MaxFuel.
        /// </summary>
        internal void RefillFire(Campfire fire)
        {
            fire.Fuel = Math.Min(Campfire.MaxFuel, Math.Max(0f, fire.Fuel) + Campfire.Refill);
        }

        /// <summary>
        /// Burns every lit fire by amount times its weather factor. A fire that runs out is set to 0
        /// and reported once through expired; it stays as embers until it is fed again.
        /// </summary>
        internal void DecreaseFuel(float amount, Func<Campfire, float> weatherFactor, Action<Campfire> expired)
        {
            foreach (Campfire fire in fires.Values)
            {
                if (!(fire.Fuel > 0f)) continue;
                fire.Fuel -= amount * weatherFactor(fire);
                if (fire.Fuel <= 0f) { fire.Fuel = 0f; expired(fire); }
            }
        }

        /// <summary>
        /// The fires that still have fuel.
        /// </summary>
        internal IEnumerable<Campfire> LitFires
        {
            get { foreach (Campfire fire in fires.Values) if (fire.Fuel > 0f) yield return fire; }
        }

        /// <summary>
        /// Every fire ever built, lit or out.
        /// </summary>
        internal IEnumerable<Campfire> KnownFires { get { return fires.Values; } }

        /// <summary>
        /// The lit fire whose light circle contains the point, the nearest centre winning where
        /// circles overlap; null outside every circle. Out fires have radius 0 and never protect.
        /// </summary>
        internal Campfire ProtectionAt(PointF point)
        {
            Campfire best = null;
            float bestDistance = float.MaxValue;
            foreach (Campfire fire in fires.Values)
            {
                float radius = fire.Radius, distance = SurvivalGame.DistanceSquared(point, fire.Center);
                if (distance < radius * radius && distance < bestDistance) { bestDistance = distance; best = fire; }
            }
            return best;
        }

        /// <summary>
        /// True only for a gate cell that is open.
        /// </summary>
        internal bool GateOpen(Point cell)
        {
            return openGates.Contains(cell);
        }

        /// <summary>
        /// Opens a closed gate or closes an open one; any other cell is left alone.
        /// </summary>
        internal void ToggleGate(Point cell)
        {
            Construction kind;
            if (!buildings.TryGetValue(cell, out kind) || kind != Construction.Gate) return;
            if (!openGates.Remove(cell)) openGates.Add(cell);
            TerrainRevision++;
        }

        /// <summary>
        /// The chest of a storage cell.
        /// </summary>
        internal bool TryChest(Point cell, out Backpack chest)
        {
            return chests.TryGetValue(cell, out chest);
        }

        /// <summary>
        /// The storage box or gate whose centre is nearest to the position within 1.65 units, or
        /// null. Other buildings are not camp objects.
        /// </summary>
        internal Point? NearestCampObject(PointF position)
        {
            Point? best = null;
            float bestDistance = 1.65f * 1.65f;
            foreach (KeyValuePair<Point, Construction> building in buildings)
            {
                if (building.Value != Construction.Storage && building.Value != Construction.Gate) continue;
                float distance = SurvivalGame.DistanceSquared(position, Middle(building.Key));
                if (distance <= bestDistance) { bestDistance = distance; best = building.Key; }
            }
            return best;
        }

        /// <summary>
        /// Count, then per building its cell, its kind, a campfire's fuel and a gate's open flag.
        /// WriteTerrainChanges writes this; ReadBuildings follows the same order.
        /// </summary>
        private void WriteBuildings(BinaryWriter writer)
        {
            writer.Write(buildings.Count);
            foreach (KeyValuePair<Point, Construction> building in buildings)
            {
                writer.Write(building.Key.X); writer.Write(building.Key.Y); writer.Write((byte)building.Value);
                if (building.Value == Construction.Campfire) writer.Write(fires[building.Key].Fuel);
                if (building.Value == Construction.Gate) writer.Write(openGates.Contains(building.Key));
            }
        }

        /// <summary>
        /// Recreates the buildings with their fires and empty chests; a repeated cell is rejected.
        /// ReadTerrainChanges bumps the revision after the whole section.
        /// </summary>
        private void ReadBuildings(BinaryReader reader)
        {
            int count = SaveStore.ReadInt(reader, 0, 65535);
            for (int i = 0; i < count; i++)
            {
                var cell = new Point(SaveStore.ReadInt(reader, Origin, Origin + Cells - 1), SaveStore.ReadInt(reader, Origin, Origin + Cells - 1));
                var kind = (Construction)SaveStore.ReadIntByte(reader, (int)Construction.Table);
                if (buildings.ContainsKey(cell)) throw new InvalidDataException();
                buildings.Add(cell, kind);
                if (kind == Construction.Campfire) fires.Add(cell, new Campfire(cell, SaveStore.ReadReal(reader, 0f, Campfire.MaxFuel)));
                if (kind == Construction.Storage) chests.Add(cell, new Backpack(false));
                if (kind == Construction.Gate && reader.ReadBoolean()) openGates.Add(cell);
            }
        }

        /// <summary>
        /// Count, then per chest its cell and its contents.
        /// </summary>
        internal void WriteCampStorage(BinaryWriter writer)
        {
            writer.Write(chests.Count);
            foreach (KeyValuePair<Point, Backpack> chest in chests)
            {
                writer.Write(chest.Key.X); writer.Write(chest.Key.Y); chest.Value.Write(writer);
            }
        }

        /// <summary>
        /// Fills the chests that ReadBuildings created; each cell must be a storage box not read
        /// yet, and a chest refuses the axe and the medicine parcel.
        /// </summary>
        internal void ReadCampStorage(BinaryReader reader)
        {
            int count = SaveStore.ReadInt(reader, 0, chests.Count);
            var read = new HashSet<Point>();
            Backpack chest;
            for (int i = 0; i < count; i++)
            {
                var cell = new Point(SaveStore.ReadInt(reader, Origin, Origin + Cells - 1), SaveStore.ReadInt(reader, Origin, Origin + Cells - 1));
                if (!chests.TryGetValue(cell, out chest) || !read.Add(cell)) throw new InvalidDataException();
                chest.Read(reader, false);
            }
        }

        /// <summary>
        /// The earth edits of the cell; Base when it was never edited.
        /// </summary>
        internal EarthTile EarthAt(Point cell)
        {
            EarthTile tile;
            return earth.TryGetValue(cell, out tile) ? tile : EarthTile.Base;
        }

        /// <summary>
        /// True when a stone block stands on the cell.
        /// </summary>
        internal bool EarthBlock(Point cell)
        {
            return (EarthAt(cell) & EarthTile.Block) != 0;
        }

        /// <summary>
        /// True when the cell already has a record or the save still has room for another.
        /// </summary>
        internal bool CanRecordEarth(Point cell)
        {
            return earth.ContainsKey(cell) || earth.Count < MaxEarthCells;
        }

        /// <summary>
        /// Stores the tile the caller worked out; Base removes the record. The water is worked out
        /// again on the next terrain query.
        /// </summary>
        internal void EditEarth(Point cell, EarthTile tile)
        {
            if (tile == EarthTile.Base) earth.Remove(cell); else earth[cell] = tile;
            TerrainRevision++;
        }

        /// <summary>
        /// The terrain with the earth edits applied; false where the cell has no ground. Filled
        /// water or ford becomes grass, a trench connected to river water is water, any other
        /// trench keeps its ground as a dry ditch, and a block leaves the terrain as it is.
        /// </summary>
        internal bool EarthGround(Point cell, out Terrain terrain)
        {
            if (!BaseGround(cell, out terrain)) return false;
            EarthTile tile;
            if (!earth.TryGetValue(cell, out tile)) return true;
            if ((tile & EarthTile.Fill) != 0) { if (terrain == Terrain.Water || terrain == Terrain.Ford) terrain = Terrain.Grass; }
            else if (tile == EarthTile.Trench && Flooded.Contains(cell)) terrain = Terrain.Water;
            return true;
        }

        /// <summary>
        /// The trenches holding water, worked out again whenever the revision has changed (an
        /// edit, or a change of the water beside them). Water enters a bare trench from an edge
        /// neighbour of unfilled natural water and runs on through edge-connected bare trenches; a
        /// fill or a block stops it.
        /// </summary>
        private HashSet<Point> Flooded
        {
            get
            {
                if (floodedRevision == TerrainRevision) return flooded;
                floodedRevision = TerrainRevision;
                flooded.Clear();
                var queue = new Queue<Point>();
                Terrain terrain;
                foreach (KeyValuePair<Point, EarthTile> edit in earth)
                {
                    if (edit.Value != EarthTile.Trench) continue;
                    foreach (Size step in Steps)
                    {
                        Point next = edit.Key + step;
                        if (!BaseGround(next, out terrain) || terrain != Terrain.Water || (EarthAt(next) & EarthTile.Fill) != 0) continue;
                        flooded.Add(edit.Key); queue.Enqueue(edit.Key); break;
                    }
                }
                while (queue.Count > 0)
                {
                    Point cell = queue.Dequeue();
                    foreach (Size step in Steps)
                    {
                        Point next = cell + step;
                        if (EarthAt(next) == EarthTile.Trench && flooded.Add(next)) queue.Enqueue(next);
                    }
                }
                return flooded;
            }
        }

        /// <summary>
        /// Count, then per edited cell its position and its tile byte.
        /// </summary>
        internal void WriteEarth(BinaryWriter writer)
        {
            writer.Write(earth.Count);
            foreach (KeyValuePair<Point, EarthTile> edit in earth)
            {
                writer.Write(edit.Key.X); writer.Write(edit.Key.Y); writer.Write((byte)edit.Value);
            }
        }

        /// <summary>
        /// Rejects an empty tile, a trench that is also filled, and a repeated cell.
        /// </summary>
        internal void ReadEarth(BinaryReader reader)
        {
            int count = SaveStore.ReadInt(reader, 0, MaxEarthCells);
            for (int i = 0; i < count; i++)
            {
                var cell = new Point(SaveStore.ReadInt(reader, Origin, Origin + Cells - 1), SaveStore.ReadInt(reader, Origin, Origin + Cells - 1));
                var tile = (EarthTile)SaveStore.ReadIntByte(reader, 7);
                if (tile == EarthTile.Base || (tile & (EarthTile.Trench | EarthTile.Fill)) == (EarthTile.Trench | EarthTile.Fill) || earth.ContainsKey(cell)) throw new InvalidDataException();
                earth.Add(cell, tile);
            }
            TerrainRevision++;
        }

        /// <summary>
        /// True when the cell holds a vein that still stands, with its index in Veins.
        /// </summary>
        internal bool TryVein(Point cell, out int index)
        {
            for (index = 0; index < Veins.Length; index++)
                if (Veins[index].Item1 == cell) return veinDamage[index] < Veins[index].Item3;
            index = -1;
            return false;
        }

        /// <summary>
        /// Strikes so far, from 0 up to the vein's Item3, which means broken.
        /// </summary>
        internal int VeinDamage(int index)
        {
            return veinDamage[index];
        }

        /// <summary>
        /// One more strike on the given day; the breaking strike turns the cell into floor.
        /// </summary>
        internal void StrikeVein(int index, int day)
        {
            veinDamage[index]++;
            veinDay[index] = day;
            if (veinDamage[index] == Veins[index].Item3) TerrainRevision++;
        }

        /// <summary>
        /// Restores every struck vein on a day after its last strike. A broken vein waits while
        /// the player stands in its cell grown by 0.27, so it never walls the player in.
        /// </summary>
        internal void SyncVeins(int day, PointF player)
        {
            for (int i = 0; i < Veins.Length; i++)
            {
                if (veinDamage[i] == 0 || day <= veinDay[i]) continue;
                Point cell = Veins[i].Item1;
                bool broken = veinDamage[i] >= Veins[i].Item3;
                if (broken && player.X > cell.X - .27f && player.X < cell.X + 1.27f && player.Y > cell.Y - .27f && player.Y < cell.Y + 1.27f) continue;
                veinDamage[i] = 0;
                if (broken) TerrainRevision++;
            }
        }

        /// <summary>
        /// Per vein in table order: its strikes as a byte, then the day of its last strike.
        /// </summary>
        internal void WriteVeins(BinaryWriter writer)
        {
            for (int i = 0; i < Veins.Length; i++) { writer.Write(veinDamage[i]); writer.Write(veinDay[i]); }
        }

        /// <summary>
        /// Reads the layout WriteVeins writes; it has served every version from 13 on.
        /// </summary>
        internal void ReadVeins(BinaryReader reader, int version)
        {
            for (int i = 0; i < Veins.Length; i++)
            {
                veinDamage[i] = (byte)SaveStore.ReadIntByte(reader, Veins[i].Item3);
                veinDay[i] = SaveStore.ReadInt(reader, 0, 1000000);
            }
            TerrainRevision++;
        }
    }
}
