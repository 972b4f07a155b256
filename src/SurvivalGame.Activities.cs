/*
 * Runs the ferry landings and the three driven vehicles: the freight train, the mine cart and the
 * ferry. MoveDrivenVehicle turns input into speed and a distance along a route of VehicleLength,
 * and UpdateDrivenPosition turns that distance back into a world position and heading and feeds
 * the map loader. UseVehicle ends a trip only at the far end, pays or unloads, and puts the avatar
 * back on foot near the destination. DrivenVehicle, VehicleDistance, VehicleSpeed,
 * vehicleDirection and ferryDrift are the shared state, and saves write and read them in one fixed
 * order.
 */
using System;
using System.Drawing;
using System.IO;

namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        /// <summary>
        /// Action 0 repairs this bank's dock, 1 casts off empty and 2 casts off with a passenger.
        /// DockWorks is a bit mask: the east bank is bit 2, the other bank bit 1, and 3 means both
        /// are repaired.
        /// </summary>
        private void WorkFerry(int action, bool east)
        {
            int dockBit = east ? 2 : 1;
            if (action == 0)
            {
                if ((DockWorks & dockBit) != 0) { SetMessage("这侧码头已经修好。"); return; }
                if (!Pack.TrySpendPair(Item.Wood, 4, Item.Rope, 1)) { SetMessage("修码头需要 4 木材和 1 绳索。"); return; }
                // The dock bit is set only after the wood and rope are spent.
                DockWorks |= dockBit;
                StoryNote("这侧木渡口已修好。");
            }
            else if (action == 1 || action == 2)
            {
                if ((DockWorks & dockBit) == 0) { SetMessage("先修好当前码头。"); return; }
                // Passenger runs need both banks, so DockWorks must be exactly 3.
                if (action == 2 && DockWorks != 3) { SetMessage("两岸都验收后，才能接载客委托。"); return; }
                FerryPassenger = action == 2;
                StartVehicle(FrontierVehicle.Ferry, east ? 1 : 0);
                SetMessage(FerryPassenger ? "旅客已登船，稳稳靠到对岸。" : "木渡船已离岸。");
            }
        }

        // ---------------- frontier vehicles ----------------

        private void UpdateDrivenPosition()
        {
            if (DrivenVehicle == FrontierVehicle.Freight)
            {
                bool reverse;
                // With reverse set, the path is driven from its far end, so the sample point is
                // Length minus the distance and the sampled heading is flipped.
                RailPath path = RailNetwork.Path(4, FreightActual, out reverse);
                PointF heading;
                Player = path.Sample(reverse ? path.Length - VehicleDistance : VehicleDistance, out heading);
                VehicleHeading = reverse ? new PointF(-heading.X, -heading.Y) : heading;
            }
            else
            {
                // The cart and ferry run in a straight line from a fixed site. Direction 0 moves
                // +X from FerryWest and 1 moves −X from FerryEast. For example, distance
                // 2, direction 1 and centre (10,5) give (8.5, 5.5 + drift).
                Point center = FrontierLocations.Get(DrivenVehicle == FrontierVehicle.MineCart ? FrontierSite.MineCart : vehicleDirection == 0 ? FrontierSite.FerryWest : FrontierSite.FerryEast).Item2;
                float side = vehicleDirection == 0 ? 1 : -1;
                Player = new PointF(center.X + 0.5f + side * VehicleDistance, center.Y + 0.5f + ferryDrift);
                VehicleHeading = new PointF(side, 0);
            }
            Map.Refresh(Player, VehicleHeading);
            Map.LoadNextArea();
        }

        private void MoveDrivenVehicle(float delta, PointF travel)
        {
            // Rotates the input 45°: along is forward throttle and cross is sideways steering. For
            // example, travel (0,−1) gives along 0.707 and cross 0.707.
            float along = -(travel.X + travel.Y) * 0.70710677f, cross = (travel.X - travel.Y) * 0.70710677f;
            float maximum = DrivenVehicle == FrontierVehicle.Freight ? 12f : DrivenVehicle == FrontierVehicle.MineCart ? 5f : 3.3f, acceleration;
            if (DrivenVehicle == FrontierVehicle.Ferry)
            {
                float current = Sky == Weather.Downpour ? 0.73f : 0.25f;
                // Current pushes the ferry only mid-river, more than 0.6 from the start and 0.4
                // from the end. Drift is clamped to ±1.4 either way.
                if (VehicleDistance > 0.6f && VehicleDistance < VehicleLength - 0.4f) ferryDrift = Math.Max(-1.4f, Math.Min(1.4f, ferryDrift + (current + cross * 1.75f) * delta));
                else ferryDrift = Math.Max(-1.4f, Math.Min(1.4f, ferryDrift + cross * 1.75f * delta));
            }
            // Forward input accelerates at 4.3×along and backward input brakes at 7.5×along. Idle
            // input coasts down at 0.6 per unit of time, and the clamp below keeps speed between 0
            // and the top speed, so a vehicle never reverses.
            acceleration = along > 0.02f ? 4.3f * along : along < -0.02f ? 7.5f * along : -0.6f;
            VehicleSpeed = Math.Max(0, Math.Min(maximum, VehicleSpeed + delta * acceleration));
            float nextDistance = VehicleDistance + VehicleSpeed * delta;
            if (nextDistance >= VehicleLength)
            {
                // Arriving faster than 3.5 marks a hard stop, which later cuts the freight
                // wage from 820 to 545.
                if (DrivenVehicle == FrontierVehicle.Freight && VehicleSpeed > 3.5f) FreightHardStop = true;
                VehicleDistance = VehicleLength;
                VehicleSpeed = 0;
            }
            else VehicleDistance = nextDistance;
            UpdateDrivenPosition();
        }

        private void UseVehicle()
        {
            // While stopped at the very start, use flips the switch instead of unloading. The
            // station shown is read after the flip and the position is recomputed.
            if (DrivenVehicle == FrontierVehicle.Freight && VehicleDistance <= 0.05f && VehicleSpeed < 0.12f)
            {
                vehicleDirection = 1 - vehicleDirection;
                UpdateDrivenPosition();
                SetMessage("道岔扳向 " + RailDistrict.StationNames[FreightActual] + "。");
                return;
            }
            // Unloading needs the vehicle within 0.04 of the route end.
            if (VehicleDistance < VehicleLength - 0.04f) { SetMessage("请先驾驶到终点再卸货或下船。"); return; }
            if (DrivenVehicle == FrontierVehicle.Ferry && Math.Abs(ferryDrift) > 0.75f) { SetMessage("靠偏了，用 A/D 将船头对准渡口。"); return; }
            // Complete the vehicle trip before moving the avatar off its
            // right-of-way.
            Point site;
            if (DrivenVehicle == FrontierVehicle.Freight)
            {
                int actual = FreightActual;
                // FreightWrongWay keeps this trip's result until the next delivery.
                FreightWrongWay = actual != FreightGoal;
                if (!FreightWrongWay)
                {
                    FreightRuns++;
                    int wages = FreightHardStop ? 545 : 820;
                    Credit(wages);
                    StoryNote("卸货完成 · 工资 " + MoneyText(wages) + (FreightHardStop ? "，急停扣除了部分工资。" : "。"));
                }
                else SetMessage(Pack.TryAdd(Item.Wood, 2) ? "到错货站。货物退回背包，下次在起点扳道岔。" : "到错货站。背包已满，货物无法退回。");
                site = EntranceCell(actual);
                // Steps one cell off the station entrance, down for station 0 and right for the
                // others.
                if (actual == 0) site = new Point(site.X, site.Y + 1); else site = new Point(site.X + 1, site.Y);
            }
            else if (DrivenVehicle == FrontierVehicle.MineCart)
            {
                LiftedOre += vehicleOre;
                vehicleOre = 0;
                site = FrontierLocations.Get(FrontierSite.Smelter).Item2;
                StoryNote("矿车已卸矿，走升降台到地面冶炼台。");
            }
            else
            {
                // The ferry lands on the opposite bank from the one it started at.
                site = FrontierLocations.Get(vehicleDirection == 0 ? FrontierSite.FerryEast : FrontierSite.FerryWest).Item2;
                FerryTrips++;
                if (FerryPassenger) Credit(390);
                SetMessage(FerryPassenger ? "乘客已下船 · 车资 3.90 元。" : "木渡船已靠岸。");
                FerryPassenger = false;
            }
            // Vehicle state is cleared before the avatar is placed, so later checks see it on
            // foot.
            DrivenVehicle = FrontierVehicle.None;
            VehicleSpeed = VehicleDistance = 0;
            Player = World.Middle(site);
            Map.Refresh(Player, PointF.Empty);
            while (Map.LoadPending) Map.LoadNextArea();
            // If the landing cell is now blocked, the avatar is nudged off it.
            if (!CanStand(Player, 0.22f, true)) MoveOffNewObstacle();
        }

        private void WriteDrivenVehicle(BinaryWriter w)
        {
            w.Write((byte)DrivenVehicle);
            // Vehicle fields follow only when driving, in the exact order ReadDrivenVehicle
            // expects.
            if (!OnFrontierVehicle) return;
            w.Write((byte)vehicleDirection); w.Write((byte)vehicleOre); w.Write(VehicleDistance); w.Write(VehicleSpeed); w.Write(ferryDrift);
            w.Write(FreightHardStop); w.Write(FerryPassenger);
        }

        private void ReadDrivenVehicle(BinaryReader r)
        {
            DrivenVehicle = (FrontierVehicle)SaveStore.ReadIntByte(r, 3);
            if (!OnFrontierVehicle) return;
            // A vehicle trip cannot coexist with any other travel or indoor mode, so such a save
            // is rejected.
            if (Indoors || CoachSeated || InRailStation || OnTram || MetroInterior || RaftActive) throw new InvalidDataException();
            vehicleDirection = SaveStore.ReadIntByte(r, 1); vehicleOre = SaveStore.ReadIntByte(r, 2);
            // A saved mine cart must carry exactly 2 ore in direction 0, and the other vehicles
            // must carry none.
            if ((DrivenVehicle == FrontierVehicle.MineCart && (vehicleOre != 2 || vehicleDirection != 0)) || (DrivenVehicle != FrontierVehicle.MineCart && vehicleOre != 0)) throw new InvalidDataException();
            VehicleDistance = SaveStore.ReadReal(r, 0, VehicleLength); VehicleSpeed = SaveStore.ReadReal(r, 0, 12f); ferryDrift = SaveStore.ReadReal(r, -2f, 2f);
            FreightHardStop = r.ReadBoolean(); FerryPassenger = r.ReadBoolean();
            // Position and heading are rebuilt from the loaded distance, not stored.
            UpdateDrivenPosition();
        }
    }
}
