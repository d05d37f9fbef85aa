namespace ConfigInformation
{
    /// <summary>
    /// A user group of the tenant; onPremDomain and onPremSID name the on-premises Active
    /// Directory group it is synced from.
    /// </summary>
    public class groupInfo
    {
        public string Id;
        public string name;
        public string onPremDomain;
        public string onPremSID;
    }
}
