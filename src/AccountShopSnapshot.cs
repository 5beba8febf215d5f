using System;

namespace LabScavs
{
    /// <summary>
    /// The account shop as the service last reported it: its level (1 to maximumLevel) and the
    /// offers still on the shelf.
    /// </summary>
    [Serializable]
    public sealed class AccountShopSnapshot
    {
        public int level, maximumLevel;
        public AccountShopOffer[] offers;
    }
}
