/*
 * The address other parties reach this server under.
 */
namespace MibeNex.Identity;

public interface IServerDiscovery
{
    Task<string> GetServerUri();
}
