/*
 * The settings of a resource discovery service, as a marker of their contract.
 */
namespace Alvezo.MibeNex.Sdk.Interfaces;

public interface IServiceDiscoverySettings
{
}
