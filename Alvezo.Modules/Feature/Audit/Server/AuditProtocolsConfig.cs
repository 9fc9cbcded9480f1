/*
 * Options bound from the AuditProtocols section, with each protocol switch enabled by default.
 */
namespace Alvezo.Modules.Feature.Audit.Server;

public class AuditProtocolsConfig
{
    public const string RootKey = "AuditProtocols";
    public bool HttpJsonProtocolEnabled { get; set; } = true;
    public bool HttpGrpcProtocolEnabled { get; set; } = true;
}
