namespace ConfigInformation
{
    /// <summary>
    /// An identity provider of the tenant: an Azure directory (primary_domain) or a Google
    /// domain (name).
    /// </summary>
    public class identityProvider
    {
        public string name;
        public string primary_domain;
    }
}
