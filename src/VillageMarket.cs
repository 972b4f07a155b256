/*
 * Defines each village shop's barter offers and shows them as a list that can grow by one.
 * ExchangeOffer is an immutable trade: pay Cost of Wanted and receive Amount of Goods, with Amount
 * defaulting to 1. A VillageMarket binds a house from VillageMap.Houses to a fixed offer array. It
 * may also hold a reward offer tied to a road-job index. Callers bound indices with Count before
 * calling OfferAt.
 */
namespace SelreVio.Standalone
{
    readonly struct ExchangeOffer
    {
        internal readonly Item Wanted;
        internal readonly int Cost;
        internal readonly Item Goods;
        internal readonly int Amount;
        internal ExchangeOffer(Item wanted, int cost, Item goods, int amount = 1)
        {
            Wanted = wanted; Cost = cost; Goods = goods; Amount = amount;
        }
    }

    // 村铺以物易物；完成对应修路任务后多出一项报酬交换。
    sealed class VillageMarket
    {
        internal readonly HouseSite House;
        internal readonly ExchangeOffer[] Offers;
        /// <summary>
        /// Null for markets built without a job. In that case rewardJob stays 0 and is never read,
        /// because Count checks HasValue before it indexes RoadJobs.
        /// </summary>
        readonly ExchangeOffer? rewardOffer;
        readonly int rewardJob;

        VillageMarket(int house, params ExchangeOffer[] offers)
        {
            House = VillageMap.Houses[house];
            Offers = offers;
        }

        VillageMarket(int house, int job, ExchangeOffer unlocked, params ExchangeOffer[] offers) : this(house, offers)
        {
            rewardOffer = unlocked;
            rewardJob = job;
        }

        /// <summary>
        /// The reward offer counts only while RoadJobs[rewardJob] is Complete. For example, the
        /// first market returns 3 before job 0 is done and 4 after.
        /// </summary>
        internal int Count(SurvivalGame game)
        {
            return Offers.Length + (rewardOffer.HasValue && game.RoadJobs[rewardJob] == RoadJob.Complete ? 1 : 0);
        }

        /// <summary>
        /// Index Offers.Length selects the reward offer, so it always comes last. That index is
        /// valid only when Count included it, since reading Value on an empty nullable throws.
        /// </summary>
        internal ExchangeOffer OfferAt(int index)
        {
            return index == Offers.Length ? rewardOffer.Value : Offers[index];
        }

        /// <summary>
        /// Markets at houses 3, 9 and 11 unlock a reward with road jobs 0, 1 and 2; the other three
        /// have none. Houses are read by index from VillageMap.Houses while this array is built.
        /// </summary>
        internal static readonly VillageMarket[] All =
        {
            new VillageMarket(3, 0, new ExchangeOffer(Item.Berry, 3, Item.Herb, 2),
                new ExchangeOffer(Item.Wood, 3, Item.Herb, 1), new ExchangeOffer(Item.Vine, 3, Item.Herb, 1), new ExchangeOffer(Item.Wood, 6, Item.RainCape, 1)),
            new VillageMarket(9, 1, new ExchangeOffer(Item.Vine, 4, Item.Canvas, 1),
                new ExchangeOffer(Item.Wood, 4, Item.Rope, 1), new ExchangeOffer(Item.Wood, 7, Item.Pick, 1), new ExchangeOffer(Item.Wood, 7, Item.TrailBoots, 1)),
            new VillageMarket(11, 2, new ExchangeOffer(Item.Fish, 1, Item.Ration, 3),
                new ExchangeOffer(Item.Wood, 2, Item.Ration, 1), new ExchangeOffer(Item.Stone, 2, Item.Ration, 2), new ExchangeOffer(Item.Wood, 6, Item.Lantern, 1)),
            new VillageMarket(17, new ExchangeOffer(Item.SisalFiber, 4, Item.Canvas, 2), new ExchangeOffer(Item.Canvas, 1, Item.Rope, 2)),
            new VillageMarket(18, new ExchangeOffer(Item.Fish, 2, Item.Ration, 4), new ExchangeOffer(Item.Fish, 1, Item.Wood, 3)),
            new VillageMarket(22, new ExchangeOffer(Item.Fish, 1, Item.Ration, 2), new ExchangeOffer(Item.Canvas, 1, Item.Herb, 2)),
        };

        /// <summary>
        /// The North Fork workshop's market (house 9, All[1]). A property rather than a field, so
        /// it reads All after All is built.
        /// </summary>
        internal static VillageMarket Northtown => All[1];
    }
}
