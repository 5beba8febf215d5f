using System;

namespace LabScavs
{
    /// <summary>
    /// Reply to every shop route: the updated account and its sync file, as in AccountResponse,
    /// plus the shop. AccountClient treats a reply without account or shop as unread.
    /// </summary>
    [Serializable]
    public sealed class AccountShopResponse
    {
        public AccountSnapshot account;
        public AccountShopSnapshot shop;
        public string syncFile;
        public bool tampered;
    }
}
