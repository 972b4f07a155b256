/*
 * Tracks a metro ride as a pair of stops plus progress, where MetroFrom of -1 means not riding.
 * InteractMetro sends a press to the cabin while riding, to the station while inside one, or
 * otherwise opens the station of a nearby stop. BoardMetro checks the platform, direction and
 * doors before it starts a ride.
 */
using System;

namespace SelreVio.Standalone
{
    sealed partial class SurvivalGame
    {
        internal bool OnMetro=>MetroFrom>=0;
        internal int MetroTo{get;private set;}=-1;
        internal float MetroProgress{get;private set;}
        internal bool MetroWaiting=>OnMetro&&MetroProgress>=MetroDuration(MetroFrom,MetroTo);
        /// <summary>
        /// Six seconds per stop travelled, so a ride from stop 1 to stop 4 takes 18.
        /// </summary>
        internal static float MetroDuration(int from,int to){return Math.Abs(from-to)*6f;}
        internal int MetroStopNearby()
        {
            for(int i=0;i<SouthDistrict.Stops.Length;i++)if(Near(SouthDistrict.Stops[i],1.35f))return i;
            return -1;
        }
        bool InteractMetro()
        {
            if(OnMetro)
            {
                InteractCabin();
                return true;
            }
            if(InMetroStation)
            {
                UseMetroStation();return true;
            }
            if(OnTram||CoachSeated||InRailStation||RaftActive||Underground||Indoors||Swimming)return false;
            int stop=MetroStopNearby();if(stop<0)return false;
            EnterMetroStation(stop,false,0);return true;
        }
        internal void BoardMetro(int stop)
        {
            // Boarding needs open origin and destination stops, a destination on the side the
            // platform faces, the walker at that boarding point with the doors open, and a living
            // player.
            if(stop<0||stop>=SouthDistrict.Stops.Length||!InMetroStation||!InMetroPlatform||!MetroStopOpen(MetroStation)||!MetroStopOpen(stop)||Math.Sign(stop-MetroStation)!=MetroBoardDirection||MetroBoardDirection==0||!MetroLayout.Close(MetroWalker,MetroLayout.BoardPoint(MetroBoardDirection))||!MetroDoorsOpen(MetroBoardDirection)||Health<=0)return;
            // Starting the ride leaves the station, clears the paid-area, pass and platform flags,
            // and resets the cabin.
            MetroFrom=MetroStation;MetroTo=stop;MetroProgress=0;MetroStation=-1;MetroPaidArea=MetroPass=InMetroPlatform=false;ResetCabin();
            SetMessage("地铁南线 · 开往 "+SouthDistrict.Names[stop]);
        }
    }
}
