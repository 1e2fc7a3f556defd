/*
 * Result shape for license API calls: a success flag, a message and a code.
 */
namespace PrivoTra;

public interface ILicenseApiResult
{
    bool Success { get; set; }
    string Message { get; set; }
    string Code { get; set; }
}
