/*
 * Saves and loads the metro ride, and rejects saved states that conflict with other travel modes.
 */
using System.IO;

namespace SelreVio.Standalone
{
    partial class SurvivalGame
    {
        void WriteMetro(BinaryWriter w)
        {
            // Stored with +1 so that -1 (not riding) writes as 0 and fits in a byte.
            w.Write((byte)(MetroFrom + 1));
            if (!OnMetro) return;
            w.Write((byte)MetroTo); w.Write(MetroProgress); WriteCabinPosition(w);
        }
        void ReadMetro(BinaryReader r,int version)
        {
            MetroFrom=SaveStore.ReadIntByte(r,SouthDistrict.Stops.Length)-1;
            if (!OnMetro) return;
            // The ride details are read only while riding; a stop equal to the origin, or any
            // other active location, makes the save invalid.
            MetroTo=SaveStore.ReadIntByte(r,SouthDistrict.Stops.Length-1);
            if (MetroTo==MetroFrom||Indoors||OnTram||CoachSeated||RaftActive||InRailStation) throw new InvalidDataException();
            MetroProgress=SaveStore.ReadReal(r,0,MetroDuration(MetroFrom,MetroTo));
            // Cabin position is present only in save versions 23 and later.
            if (version>=23) ReadCabinPosition(r,version);
        }
     }
 }
