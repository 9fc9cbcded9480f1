/*
 * Declares a response type that carries no members.
 */
using System.Text.Json.Serialization;

namespace Alvezo.Modules.Feature.Audit.Server;

public class ExportAuditServiceResponse
{
}
