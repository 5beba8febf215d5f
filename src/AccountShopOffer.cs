using System;

namespace LabScavs
{
    /// <summary>
    /// One item on the account shop's shelf; value is its price in account gold.
    /// </summary>
    [Serializable]
    public sealed class AccountShopOffer
    {
        public string offerId;
        public EquipmentInstance item;
        public int value;
    }
}
