/*
 * A resource kept in memory by a discovery service, as a marker of its contract.
 */
namespace Alvezo.MibeNex.Sdk;

public interface IResourceBase
{
}
