/*
 * Enums for the coach's movement phases and its six stops.
 */
namespace SelreVio.Standalone
{
    enum CoachPhase { Moving, Waiting, Inspecting, Return }

    enum CoachStop { RedClay, EastBank, NorthFork, Wetland, Sisal, Jinhe }
}
