namespace SollaRo.CommonServicesReference.CommonClasses
{
    /// <summary>
    /// A client found by GetClientsWithSearch.
    /// </summary>
    public class Client
    {
    }
}
