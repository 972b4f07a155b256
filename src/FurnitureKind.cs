/*
 * Furniture kinds as one enum; Table is 0, the default value.
 */
namespace SelreVio.Standalone
{
    enum FurnitureKind { Table, Bench, Shelf, Crates, Bed, Stove, Books, Chest, Rug, Loom, Conveyor }
}
