// Stand-in for the outside login library's SOAP description (see README, "Stand-ins").
namespace VirtualInfrastructure.Soap
{
    public interface ISoapServiceInfo
    {
    }

    /// <summary>
    /// The stand-in server speaks plain HTTP, so there is no SOAP description to hold; the client
    /// hands in null for the default one.
    /// </summary>
    public class SoapServiceInfo : ISoapServiceInfo
    {
        public SoapServiceInfo(object serviceDescription)
        {
        }
    }
}
