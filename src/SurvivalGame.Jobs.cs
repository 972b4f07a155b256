/*
 * Works out where each tracked job leads next. JobTarget reads the job's own state fields and
 * returns the cell that the route follows and the task panel marks, or null when the job has
 * nowhere to go: finished, or not yet offered. FollowJob, RefreshJob and MoveToPortal call it,
 * RefreshJob on every route update, so it only reads state. While a job's own coach ride is
 * under way, RideTarget follows the ride the same way the task panel does.
 */
using System.Drawing;

namespace SelreVio.Standalone
{
    internal sealed partial class SurvivalGame
    {
        /// <summary>
        /// The story jobs use their step targets (ChapterRouteTarget, ShutdownTarget, MineTarget);
        /// the coach jobs their stops and the canteen; the den hunt the ranger, the next mark, the
        /// den and the ranger again for the report; the board jobs the fallen log, the escort
        /// points and their board to be paid; the guide search the next clue, the guide and then
        /// the rally point at the rest stop.
        /// </summary>
        Point? JobTarget(TrackedJob job)
        {
            switch (job)
            {
                case TrackedJob.Chapter:
                    if (Journey == JourneyKind.Chapter) return RideTarget();
                    return ChapterFinished ? (Point?)null : ChapterRouteTarget;
                case TrackedJob.Survey:
                    if (Journey == JourneyKind.Survey) return RideTarget();
                    return SurveyFinished ? (Point?)null : CoachRoutes.Stop(CoachStop.EastBank);
                case TrackedJob.Dinner:
                    if (Journey == JourneyKind.Dinner) return RideTarget();
                    if (DinnerFinished) return null;
                    return DinnerStep == 1 ? CoachRoutes.Stop(CoachStop.Jinhe) : VillageMap.Houses[CanteenRoom].Cell;
                case TrackedJob.Shutdown:
                    // The archive counter opens the city story only after chapter 1.
                    return ChapterFinished && CityStep < 8 ? ShutdownTarget : (Point?)null;
                case TrackedJob.Mine:
                    return MineWork < 4 ? MineTarget : (Point?)null;
                case TrackedJob.Den:
                    if (DenProgress >= 5) return null;
                    if (!DenStarted || DenProgress == 4) return ExpansionSites.Sighting;
                    return DenProgress < 3 ? ExpansionSites.Tracks[DenProgress] : ExpansionSites.Den;
                case TrackedJob.Bridge:
                    return VillageBridge < 2 ? ExpansionSites.BridgeBoard : (Point?)null;
                case TrackedJob.Cargo:
                    return CargoTarget;
                case TrackedJob.Rest:
                    return RestLevel < 2 ? RiverDistrict.Rest : (Point?)null;
                case TrackedJob.Delivery:
                    return Delivery == DeliveryTask.Carrying ? VillageMap.Houses[11].Cell : (Point?)null;
                case TrackedJob.Tower:
                    return Lookout == TowerTask.Collecting ? VillageMap.Tower : (Point?)null;
                case TrackedJob.Rescue:
                    if (Rescue == GuideSearch.Escorting) return RestRally;
                    if (Rescue != GuideSearch.Searching) return null;
                    if (CanLocateGuide) return RiverDistrict.LostGuide;
                    // After the witness (bit 4) the cloth completes the second pair; otherwise the
                    // first trail clue still missing.
                    if ((GuideClues & 4) != 0) return RiverDistrict.Cloth;
                    return RiverDistrict.GuideTrail[(GuideClues & 1) == 0 ? 0 : 1];
                case TrackedJob.Camp:
                    // Gathering, building the fire and waiting out the night have no fixed place.
                    if (Task == Quest.FindVillage || Task == Quest.ReturnToChief) return VillageMap.Chief;
                    return Task == Quest.ExploreRiver ? VillageMap.EastCamp : (Point?)null;
                case TrackedJob.Job0:
                case TrackedJob.Job1:
                case TrackedJob.Job2:
                {
                    int i = job - TrackedJob.Job0;
                    if (RoadJobs[i] == RoadJob.Ready) return RiverDistrict.Boards[i];
                    if (RoadJobs[i] != RoadJob.Active) return null;
                    // Job 1 is paid in materials at its own board.
                    if (i == 0) return RiverDistrict.FallenLog;
                    if (i == 2) return EscortStarted ? RiverDistrict.EscortEnd : RiverDistrict.EscortStart;
                    return RiverDistrict.Boards[i];
                }
                case TrackedJob.Relics:
                    if (!RelicChart) return null;
                    for (int i = 0; i < VillageMap.RelicCaches.Length; i++)
                        if ((RelicNotes & 1 << i) == 0) return VillageMap.RelicCaches[i];
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The parked coach while returning to it, the inspection flag while inspecting, the
        /// destination stop once every inspection is done, otherwise the route point 4.5 units
        /// past the next inspection.
        /// </summary>
        Point RideTarget()
        {
            if (CoachPhase == CoachPhase.Return) return World.Cell(CoachPosition);
            if (CoachPhase == CoachPhase.Inspecting) return World.Cell(InspectionPosition);
            if (InspectionIndex >= CoachRoute.Inspections.Length) return CoachRoutes.Stop(CoachRoute.To);
            return World.Cell(CoachRoute.Sample(CoachRoute.InspectionDistance(InspectionIndex) + 4.5f, out _));
        }
    }
}
