/*
 * House interiors. Every room is a 12 by 8 cell floor entered through a door in the middle of the
 * bottom wall; a RoomPlan gives each house role its room name, floor colour, service spot (where
 * the resident or counter stands) and furniture. Walkable keeps the avatar on the floor and off
 * every piece but rugs; in the rest stop a bed or stove only stands, and blocks, once repaired.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    /// <summary>
    /// One piece of furniture; Bounds are in room cells.
    /// </summary>
    internal sealed class Furniture
    {
        internal readonly RectangleF Bounds;
        internal readonly FurnitureKind Kind;

        internal Furniture(float x, float y, float width, float height, FurnitureKind kind)
        {
            Bounds = new RectangleF(x, y, width, height);
            Kind = kind;
        }
    }

    internal sealed class RoomPlan
    {
        /// <summary>
        /// Just inside the door; entering places the avatar here and interacting near it leaves.
        /// </summary>
        internal static readonly PointF Entrance = new PointF(6f, 7.3f);

        internal readonly string Name;
        internal readonly int FloorColor;
        internal readonly PointF Service;
        /// <summary>
        /// Rugs first, then the other pieces by the bottom edge of their bounds, top to bottom, the
        /// order the interior is painted in.
        /// </summary>
        internal readonly Furniture[] Furniture;

        RoomPlan(string name, int floorColor, float serviceX, float serviceY, params Furniture[] furniture)
        {
            Name = name; FloorColor = floorColor; Service = new PointF(serviceX, serviceY); Furniture = furniture;
        }

        static Furniture Piece(FurnitureKind kind, float x, float y, float width, float height) => new Furniture(x, y, width, height, kind);

        static readonly RoomPlan Hall = new RoomPlan("堂屋", 0x8c6b4b, 6f, 2.2f,
            Piece(FurnitureKind.Rug, 4.3f, 3.3f, 3.4f, 2.2f), Piece(FurnitureKind.Table, 8.3f, 1f, 2.4f, 1.6f),
            Piece(FurnitureKind.Bed, 0.9f, 0.9f, 2.1f, 3.1f));
        static readonly RoomPlan Workshop = new RoomPlan("木作间", 0x94724f, 6f, 3f,
            Piece(FurnitureKind.Table, 4.4f, 1f, 3.2f, 1.4f), Piece(FurnitureKind.Shelf, 0.7f, 0.8f, 1.4f, 3f),
            Piece(FurnitureKind.Crates, 9.4f, 4.2f, 1.9f, 1.8f));
        static readonly RoomPlan Store = new RoomPlan("货架间", 0x96774f, 6f, 2.7f,
            Piece(FurnitureKind.Shelf, 0.7f, 0.8f, 3.4f, 1.2f), Piece(FurnitureKind.Shelf, 7.9f, 0.8f, 3.4f, 1.2f),
            Piece(FurnitureKind.Table, 4.4f, 3.3f, 3.2f, 1f), Piece(FurnitureKind.Crates, 9.6f, 4.6f, 1.7f, 1.7f));
        static readonly RoomPlan Clinic = new RoomPlan("诊室", 0x9c8c70, 6f, 2.8f,
            Piece(FurnitureKind.Shelf, 4.2f, 0.8f, 3.6f, 1.2f), Piece(FurnitureKind.Bed, 0.9f, 1.2f, 2f, 3.2f),
            Piece(FurnitureKind.Bed, 9.1f, 1.2f, 2f, 3.2f));
        static readonly RoomPlan MapRoom = new RoomPlan("地图间", 0x8f7353, 5.2f, 3f,
            Piece(FurnitureKind.Books, 0.7f, 0.8f, 2.8f, 1.2f), Piece(FurnitureKind.Table, 8f, 1.2f, 2.8f, 1.6f),
            Piece(FurnitureKind.Bench, 8.2f, 3.3f, 2.4f, 0.7f));
        static readonly RoomPlan Lobby = new RoomPlan("客堂", 0x8a6446, 6f, 2.9f,
            Piece(FurnitureKind.Table, 4.4f, 1f, 3.2f, 1.1f), Piece(FurnitureKind.Stove, 0.8f, 0.8f, 2f, 1.5f),
            Piece(FurnitureKind.Bench, 8.2f, 2.5f, 2.4f, 0.6f), Piece(FurnitureKind.Table, 8.2f, 3.4f, 2.4f, 1.4f),
            Piece(FurnitureKind.Bench, 8.2f, 5f, 2.4f, 0.6f));
        static readonly RoomPlan Galley = new RoomPlan("灶房", 0x7e6b58, 6f, 3f,
            Piece(FurnitureKind.Stove, 4.6f, 0.8f, 2.8f, 1.6f), Piece(FurnitureKind.Table, 1f, 3.2f, 3f, 1.4f),
            Piece(FurnitureKind.Table, 8f, 3.2f, 3f, 1.4f), Piece(FurnitureKind.Bench, 1f, 4.9f, 3f, 0.6f),
            Piece(FurnitureKind.Bench, 8f, 4.9f, 3f, 0.6f));
        static readonly RoomPlan Records = new RoomPlan("档案室", 0x8b7556, 6f, 2.3f,
            Piece(FurnitureKind.Books, 0.7f, 0.8f, 3.2f, 1.2f), Piece(FurnitureKind.Books, 8.1f, 0.8f, 3.2f, 1.2f),
            Piece(FurnitureKind.Table, 4.4f, 2.8f, 3.2f, 1f));
        static readonly RoomPlan Ruins = new RoomPlan("残破屋内", 0x6e5e4c, 6f, 3.2f,
            Piece(FurnitureKind.Shelf, 0.7f, 0.8f, 2.6f, 1.2f), Piece(FurnitureKind.Crates, 8.4f, 1.2f, 2.2f, 1.9f),
            Piece(FurnitureKind.Chest, 1.2f, 4.4f, 1.8f, 1.2f));
        static readonly RoomPlan Waystation = new RoomPlan("驿站大堂", 0x7c6248, 6f, 2.4f,
            Piece(FurnitureKind.Stove, 8.6f, 0.8f, 2.4f, 1.5f), Piece(FurnitureKind.Bed, 0.8f, 1f, 2.1f, 3.2f),
            Piece(FurnitureKind.Table, 4.4f, 3f, 3.2f, 1.3f));
        static readonly RoomPlan WeavingShed = new RoomPlan("织机车间", 0x857866, 6f, 2.6f,
            Piece(FurnitureKind.Loom, 0.9f, 1f, 2.8f, 2.2f), Piece(FurnitureKind.Loom, 8.3f, 1f, 2.8f, 2.2f),
            Piece(FurnitureKind.Loom, 0.9f, 4f, 2.8f, 2.2f), Piece(FurnitureKind.Loom, 8.3f, 4f, 2.8f, 2.2f));
        static readonly RoomPlan CanningLine = new RoomPlan("装罐车间", 0x7d8783, 6f, 3f,
            Piece(FurnitureKind.Crates, 4.6f, 0.9f, 2.8f, 1.3f), Piece(FurnitureKind.Conveyor, 1.2f, 0.8f, 1.6f, 5f),
            Piece(FurnitureKind.Conveyor, 9.2f, 0.8f, 1.6f, 5f));
        static readonly RoomPlan Warehouse = new RoomPlan("货仓", 0x7a7064, 6f, 3.2f,
            Piece(FurnitureKind.Shelf, 0.7f, 0.8f, 4f, 1.2f), Piece(FurnitureKind.Crates, 8.6f, 0.9f, 2.6f, 2.2f),
            Piece(FurnitureKind.Crates, 0.8f, 3.6f, 2.2f, 2f), Piece(FurnitureKind.Crates, 9.2f, 4.4f, 2f, 1.8f));
        static readonly RoomPlan Quarters = new RoomPlan("起居间", 0x8d6e50, 6f, 2.6f,
            Piece(FurnitureKind.Rug, 4.3f, 3.4f, 3.4f, 2.2f), Piece(FurnitureKind.Table, 8.4f, 1f, 2.3f, 1.5f),
            Piece(FurnitureKind.Bed, 0.9f, 0.9f, 2.1f, 3.1f));

        /// <summary>
        /// The room of a house role; a role without its own room gets the hall of a chief's house.
        /// </summary>
        internal static RoomPlan For(HouseRole role)
        {
            switch (role)
            {
                case HouseRole.Carpenter: return Workshop;
                case HouseRole.Supply: return Store;
                case HouseRole.Medic: return Clinic;
                case HouseRole.Guide: return MapRoom;
                case HouseRole.Inn: return Lobby;
                case HouseRole.Kitchen: return Galley;
                case HouseRole.Archive: return Records;
                case HouseRole.Ruin: return Ruins;
                case HouseRole.RestStop: return Waystation;
                case HouseRole.Textile: return WeavingShed;
                case HouseRole.Cannery: return CanningLine;
                case HouseRole.Depot: return Warehouse;
                case HouseRole.RowHouse: return Quarters;
                default: return Hall;
            }
        }

        /// <summary>
        /// Whether a rest-stop piece stands yet: the bed once repair bit 1 (铺设床铺) is set, the
        /// stove once bit 2 (砌好炉灶) is; every other piece always.
        /// </summary>
        internal static bool RestFurnitureAvailable(FurnitureKind kind, int restRepairs)
        {
            if (kind == FurnitureKind.Bed) return (restRepairs & 2) != 0;
            if (kind == FurnitureKind.Stove) return (restRepairs & 4) != 0;
            return true;
        }

        /// <summary>
        /// True on the floor (the same box as the rented lodge's floor) and at least 0.2 cells from every standing piece except rugs. Other
        /// rooms pass 7, so every piece stands there.
        /// </summary>
        internal bool Walkable(PointF p, int restRepairs)
        {
            if (p.X < 0.35f || p.X > 11.65f || p.Y < 0.45f || p.Y > 7.8f) return false;
            foreach (Furniture item in Furniture)
                if (item.Kind != FurnitureKind.Rug && RestFurnitureAvailable(item.Kind, restRepairs) &&
                    RectangleF.Inflate(item.Bounds, 0.2f, 0.2f).Contains(p)) return false;
            return true;
        }
    }
}
