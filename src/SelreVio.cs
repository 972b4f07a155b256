/*
 * Declares the game's shared named values as internal enumerations that are visible only inside
 * this assembly and hold no logic of their own. Each member takes its integer value from its
 * position, starting at zero. Inserting or reordering members therefore changes the numbers behind
 * any value that was stored or cast as an integer.
 */
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace SelreVio.Standalone
{
    /// <summary>
    /// Holds 74 members numbered 0 to 73, from AreaEntered at 0 to MetroArrived at 73; adding new
    /// kinds at the end leaves every existing number unchanged.
    /// </summary>
    internal enum GameEventType
    {
        AreaEntered,
        DialogueOpened,
        DialogueLine,
        DialogueClosed,
        QuestAccepted,
        QuestWaiting,
        QuestCompleted,
        QuestFailed,
        Sunrise,
        Sunset,
        HarvestSwing,
        TreeChopped,
        HarvestMissed,
        ConstructionSelected,
        ConstructionPlaced,
        ConstructionRejected,
        BeastSpawned,
        BeastAttack,
        BeastDeparted,
        PlayerHit,
        PlayerDown,
        FireFed,
        FireOut,
        FeedRejected,
        BeastRepelled,
        DawnReached,
        RewardReceived,
        VillageDiscovered,
        HouseService,
        CheckpointSaved,
        CheckpointFailed,
        CheckpointLoaded,
        CampEstablished,
        InventoryRejected,
        HerbUsed,
        TowerDiscovered,
        TowerRepaired,
        RopeCrafted,
        ResourceGathered,
        WeatherChanged,
        BeastAlerted,
        NoiseMade,
        EnteredHouse,
        LeftHouse,
        DeliveryAccepted,
        DeliveryFinished,
        RelicClue,
        TradeMade,
        ChestOpened,
        GateChanged,
        StorageChanged,
        Equipped,
        MealCooked,
        TrackRead,
        BranchCrack,
        BoardOpened,
        RestOpened,
        RoadJournal,
        RoadAction,
        FishingCast,
        FishingBite,
        FishingCaught,
        CoachOpened,
        CoachAction,
        InspectionOpened,
        WorkbenchCrafted,
        ShopOpened,
        RevolverFired,
        MetroOpened,
        ActivityOpened,
        TramOpened,
        FieldDecision,
        CityDecision,
        MetroArrived
    }

    /// <summary>
    /// Available is 0, so an unassigned GuideSearch field starts as Available.
    /// </summary>
    internal enum GuideSearch
    {
        Available,
        Searching,
        Escorting,
        Complete
    }

    /// <summary>
    /// There is no none member here, so a default HouseRole is Chief.
    /// </summary>
    internal enum HouseRole
    {
        Chief,
        Carpenter,
        Supply,
        Medic,
        Guide,
        Inn,
        Kitchen,
        Archive,
        Ruin,
        RestStop,
        Textile,
        Cannery,
        Depot,
        RowHouse
    }

    /// <summary>
    /// Empty is 0, so an unset Item field, or a freshly allocated Item array, reads as Empty in
    /// every slot; Tea is the last member at 29.
    /// </summary>
    internal enum Item
    {
        Empty,
        Axe,
        Wood,
        Herb,
        Stone,
        Vine,
        Rope,
        MedicineParcel,
        Ration,
        Pick,
        Lantern,
        RainCape,
        TrailBoots,
        Berry,
        Soup,
        Fish,
        GrilledFish,
        Canvas,
        SisalFiber,
        CampfireKit,
        WallKit,
        StorageKit,
        GateKit,
        ShelterKit,
        FloatBelt,
        DryBag,
        CopperOre,
        IronOre,
        Revolver,
        Tea
    }

    /// <summary>
    /// The shared names do not share numbers with TrackedJob: JourneyKind.Chapter is 2 while
    /// TrackedJob.Chapter is 1, so convert between the two by name, not by casting.
    /// </summary>
    internal enum JourneyKind
    {
        None,
        Passenger,
        Chapter,
        Survey,
        Dinner,
        Cargo,
        Crossing
    }

    /// <summary>
    /// These names overlap Item but the values do not: Meal.Soup is 0 while Item.Soup is 14, so an
    /// integer cast between Meal and Item does not keep the name.
    /// </summary>
    internal enum Meal
    {
        Soup,
        Ration,
        GrilledFish
    }

    /// <summary>
    /// None is 0 and is therefore the default venue.
    /// </summary>
    internal enum MetroVenue
    {
        None,
        Casino,
        MusicHall,
        OldLine
    }

    internal enum PinKind
    {
        Route,
        Resource,
        Danger
    }

    /// <summary>
    /// The default value is FindVillage at 0; Completed and Failed sit at 6 and 7, after every
    /// stage.
    /// </summary>
    internal enum Quest
    {
        FindVillage,
        WaitForDawn,
        Gather,
        SurviveNight,
        ReturnToChief,
        ExploreRiver,
        Completed,
        Failed
    }

    internal enum RoadJob
    {
        Available,
        Active,
        Ready,
        Complete
    }

    internal enum SoundCue
    {
        EarthStep,
        BridgeStep,
        SwimStroke,
        RoomStep,
        Swing,
        Pop,
        Wolf,
        Wood,
        Chime,
        WadeStep
    }

    /// <summary>
    /// Grass is 0, so an unset Terrain value reads as Grass.
    /// </summary>
    internal enum Terrain
    {
        Grass,
        Trail,
        Water,
        Bridge,
        Footpath,
        Ford,
        Paving,
        Marsh,
        Upland
    }

    internal enum TowerTask
    {
        Unknown,
        Collecting,
        Restored
    }

    /// <summary>
    /// None is 0, and the default is None; Relics is the last member at 17.
    /// </summary>
    internal enum TrackedJob
    {
        None,
        Chapter,
        Survey,
        Dinner,
        Shutdown,
        Mine,
        Den,
        Bridge,
        Cargo,
        Rest,
        Delivery,
        Tower,
        Rescue,
        Camp,
        Job0,
        Job1,
        Job2,
        Relics
    }

    internal enum TradePlaceKind
    {
        Shop,
        Barter,
        Supplies,
        Freight,
        Rail,
        Work,
        Metro
    }

    /// <summary>
    /// Clear is 0 and is the default; Rain is 1 and Downpour is 2.
    /// </summary>
    internal enum Weather
    {
        Clear,
        Rain,
        Downpour
    }
}
