/*
 * The JSON body of a failed request: the message, the request it failed on, the exception chain,
 * the numeric error code and its name.
 */
namespace Alvezo.MibeNex.Sdk.Models;

public class ErrorResponse
{
    public string ErrorMessage { get; set; } = string.Empty;
    public string ErrorContext { get; set; } = string.Empty;
    public string ErrorStack { get; set; } = string.Empty;
    public int ErrorCode { get; set; }
    public string AdditionalInfo { get; set; } = string.Empty;
}
