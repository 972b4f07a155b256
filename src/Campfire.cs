/*
 * Holds a campfire's grid cell and its remaining fuel, and derives from them a world center and a
 * light radius.
 */
namespace SelreVio.Standalone
{
	internal sealed class Campfire
	{
		internal const float InitialFuel = 78f, MaxFuel = 108f, Refill = 52f;
		internal const int WoodPerRefill = 2;
		internal const float InteractionRange = 2.9f;
		internal readonly System.Drawing.Point Cell;
		internal float Fuel;
		internal System.Drawing.PointF Center { get { return World.Middle(Cell); } }
		/// <summary>
		/// The radius rises linearly from just over 2.2 toward 4.2 at MaxFuel; zero, negative or
		/// NaN fuel gives 0.
		/// </summary>
		internal float Radius { get { return !(Fuel > 0f) ? 0f : 2.2f + 2f * Fuel / MaxFuel; } }

		internal Campfire(System.Drawing.Point cell, float fuel)
		{
			Cell = cell;
			Fuel = fuel;
		}
	}
}
