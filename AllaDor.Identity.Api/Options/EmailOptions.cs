/*
 * The e-mail settings (section EmailSettings): the sender address and the SMTP server.
 */
namespace MibeNex.Identity.Models.Options;

public class EmailOptions
{
    public static readonly string RootKey = "EmailSettings";

    public string DefaultFromEmail { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
}
