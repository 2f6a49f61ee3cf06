/*
 * Holds the header-name prefix and the auto-tests header name built from it.
 */
namespace telmeRex.ServicePlatform.Header.Models;

public class HeadersConstants
{
    public const string NL = "xxx-nl-";
    public const string AutoTests = $"{NL}auto-tests";
}
