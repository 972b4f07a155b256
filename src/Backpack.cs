/*
 * Keeps a fixed sixteen-slot item container where each item kind has its own stack limit and some
 * kinds may be held only once. CanAdd checks for free room before TryAdd places items, and
 * spending drains stacks starting from the last slot. Every change writes a whole new Stack into a
 * slot, so Exchange can undo a failed trade from a shallow snapshot. Write and Read store each
 * slot as an item byte followed by a count.
 */
using System;

namespace SelreVio.Standalone
{
	internal sealed class Backpack
	{
		internal const int SlotCount = 16;
		private readonly Stack[] slots = new Stack[SlotCount];

		/// <summary>
		/// A player pack starts with one axe in slot 0, and other packs start with every slot at
		/// its default.
		/// </summary>
		internal Backpack(bool player = true) { if (player) slots[0] = new Stack(Item.Axe, 1); }
		internal Stack this[int index] { get { return slots[index]; } }

		internal int Occupied
		{
			get { int n = 0; foreach (Stack s in slots) if (s.Item != Item.Empty) n++; return n; }
		}

		internal static int Limit(Item item)
		{
			switch (item)
			{
				case Item.Herb:
				case Item.Tea:
				case Item.Lantern:
				case Item.RainCape:
				case Item.TrailBoots:
				case Item.Ration:
				case Item.GrilledFish:
					return 5;
				case Item.Wood:
				case Item.Stone:
				case Item.Vine:
					return 20;
				case Item.Berry:
				case Item.SisalFiber:
					return 12;
				case Item.Rope:
					return 10;
				case Item.Fish:
				case Item.Canvas:
					return 8;
				case Item.Soup:
					return 2;
				default:
					return 1;
			}
		}

		internal int Quantity(Item item)
		{
			int total = 0;
			foreach (Stack slot in slots) if (slot.Item == item) total += slot.Count;
			return total;
		}

		internal bool CanAdd(Item item, int count)
		{
			if (item == Item.Empty || count <= 0) return false;
			int held = Quantity(item);
			// Refuses an addition that would push the held total past int.MaxValue, and takes a
			// unique item only as a single unit when none is held yet.
			if (count > int.MaxValue - held || (Unique(item) && (held > 0 || count != 1))) return false;
			int limit = Limit(item), remaining = count;
			// Counts room slot by slot: an empty slot offers a full stack and a matching stack
			// offers its unused space. For example, adding 25 wood with one 15-wood stack and one
			// empty slot gives 25 - 5 - 20 = 0, so the result is true.
			foreach (Stack slot in slots)
			{
				if (slot.Item == Item.Empty) remaining -= limit;
				else if (slot.Item == item) remaining -= Math.Max(0, limit - slot.Count);
				if (remaining <= 0) return true;
			}
			return false;
		}

		internal bool TryAdd(Item item, int count)
		{
			if (!CanAdd(item, count)) return false;
			// Tops up existing stacks first, in slot order, and then opens empty slots; CanAdd has
			// already counted this same room, so the whole count gets placed.
			for (int i = 0; i < slots.Length && count > 0; i++)
			{
				Stack slot = slots[i];
				if (slot.Item != item) continue;
				int amount = Math.Min(count, Math.Max(0, Limit(item) - slot.Count));
				slots[i] = new Stack(item, slot.Count + amount);
				count -= amount;
			}
			for (int i = 0; i < slots.Length && count > 0; i++)
			{
				if (slots[i].Item != Item.Empty) continue;
				int amount = Math.Min(count, Limit(item));
				slots[i] = new Stack(item, amount);
				count -= amount;
			}
			return true;
		}

		internal bool TrySpendPair(Item first, int amount, Item second, int extra)
		{
			if (first == second) return TrySpend(first, amount + extra);
			// Both quantities are checked before either is spent, and the same-item case above
			// adds the two amounts so one stock is not counted twice.
			if (Quantity(first) < amount || Quantity(second) < extra) return false;
			return TrySpend(first, amount) && TrySpend(second, extra);
		}

		internal bool TrySpend(Item item, int count)
		{
			// The axe can never be spent, and stacks are drained from the last slot back toward
			// slot 0.
			if (item == Item.Empty || item == Item.Axe || count <= 0 || Quantity(item) < count) return false;
			for (int i = slots.Length - 1; i >= 0 && count > 0; i--)
			{
				Stack slot = slots[i];
				if (slot.Item != item) continue;
				int amount = Math.Min(count, slot.Count);
				slots[i] = new Stack(item, slot.Count - amount);
				count -= amount;
			}
			return true;
		}

		private static bool Unique(Item item)
		{
			return item == Item.Axe || item == Item.Pick || item == Item.Revolver || item == Item.MedicineParcel || IsGear(item);
		}

		internal static bool IsGear(Item item)
		{
			return item == Item.Lantern || item == Item.RainCape || item == Item.TrailBoots;
		}

		internal static bool IsFood(Item item)
		{
			return item == Item.Herb || item == Item.Tea || item == Item.Ration || item == Item.Soup || item == Item.GrilledFish;
		}

		internal bool ConsumeFood(int slot)
		{
			if (slot < 0 || slot >= slots.Length || !IsFood(slots[slot].Item)) return false;
			slots[slot] = new Stack(slots[slot].Item, slots[slot].Count - 1);
			return true;
		}

		internal bool Exchange(Item cost, int amount, Item output, int count, Item extra = Item.Empty, int extraAmount = 0)
		{
			// Every change assigns a new Stack into a slot, so this shallow copy is enough to
			// restore the pack when any spend or the final add fails.
			Stack[] before = (Stack[])slots.Clone();
			if (TrySpend(cost, amount) && (extra == Item.Empty || TrySpend(extra, extraAmount)) && TryAdd(output, count))
				return true;
			Array.Copy(before, slots, slots.Length);
			return false;
		}

		internal bool Transfer(int slot, Backpack target)
		{
			if (slot < 0 || slot >= slots.Length)
				return false;
			Stack stack = slots[slot];
			// Axe and medicine parcel stacks never leave the pack, and a stack moves only if the
			// target takes all of it.
			if (stack.Item == Item.Empty || stack.Item == Item.Axe || stack.Item == Item.MedicineParcel ||
				!target.TryAdd(stack.Item, stack.Count))
				return false;
			slots[slot] = new Stack();
			return true;
		}

		internal bool MakeRope() { return Exchange(Item.Vine, 4, Item.Rope, 1); }

		internal bool Move(int source, int destination)
		{
			if (source == destination || source < 0 || destination < 0 || source >= slots.Length || destination >= slots.Length)
				return false;
			Stack moving = slots[source], target = slots[destination];
			if (moving.Item == Item.Empty)
				return false;
			// Matching stacks merge up to the limit: 15 wood onto 18 moves 2, leaving 13 and 20. A
			// full target refuses the move, and different items swap places.
			if (moving.Item == target.Item)
			{
				int amount = Math.Min(moving.Count, Math.Max(0, Limit(target.Item) - target.Count));
				if (amount == 0) return false;
				slots[source] = new Stack(moving.Item, moving.Count - amount);
				slots[destination] = new Stack(target.Item, target.Count + amount);
				return true;
			}
			slots[source] = target;
			slots[destination] = moving;
			return true;
		}

		internal void ImportLegacyWood(int amount)
		{
			// Normal storage takes at most 15 slots of 20 wood each, and any excess is piled onto
			// slot 1 past its limit. For example, 350 wood puts 300 into stacks and 50 more onto
			// slot 1.
			int stored = Math.Min(amount, (SlotCount - 1) * Limit(Item.Wood));
			if (stored > 0) TryAdd(Item.Wood, stored);
			if (amount > stored) slots[1] = new Stack(Item.Wood, slots[1].Count + amount - stored);
		}

		internal void Write(System.IO.BinaryWriter writer)
		{
			foreach (Stack slot in slots) { writer.Write((byte)slot.Item); writer.Write(slot.Count); }
		}

		internal void Read(System.IO.BinaryReader reader, bool player = true)
		{
			// The total is kept as a long so that wood spread over several slots cannot overflow
			// an int unnoticed.
			long held = 0;
			int axes = 0;
			var seen = new bool[30];
			int oversized = 0;
			for (int i = 0; i < slots.Length; i++)
			{
				Item item = (Item)reader.ReadByte();
				// Item values above 29 are rejected, which keeps the index into seen within its 30
				// entries.
				if ((int)item > 29) throw new System.IO.InvalidDataException();
				// Only wood may exceed its stack limit, matching the pile ImportLegacyWood can
				// leave, and at most one such oversized stack is accepted.
				int maximum = item == Item.Wood ? int.MaxValue : item == Item.Empty ? 0 : Limit(item);
				int count = SaveStore.ReadInt(reader, item == Item.Empty ? 0 : 1, maximum);
				if (item == Item.Axe) axes++;
				if (Unique(item))
				{
					if (seen[(int)item] || (!player && item == Item.MedicineParcel)) throw new System.IO.InvalidDataException();
					seen[(int)item] = true;
				}
				if (item == Item.Wood) { held += count; if (count > Limit(item)) oversized++; }
				slots[i] = new Stack(item, count);
			}
			// A player pack must hold exactly one axe, and any other pack must hold none.
			if (axes != (player ? 1 : 0) || held > int.MaxValue || oversized > 1) throw new System.IO.InvalidDataException();
		}
	}
}
