/*
 * Holds one outgoing email; the constructor sets recipient, subject and body, with Body defaulting
 * to empty.
 */
namespace MibeNex.Identity.Services;

public class EmailMessageModel
{
    public string ToAddress { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public string AttachmentPath { get; set; }

    public EmailMessageModel(string toAddress, string subject, string body = "")
    {
        ToAddress = toAddress;
        Subject = subject;
        Body = body;
    }
}
