/*
 * Error codes stored as strings equal to the HTTP status numbers they name, so they compare
 * directly with string-typed result codes.
 */
namespace telmeRex.ServicePlatform
{
    public static class PlatformConstants
    {
        public static class ErrorCodes
        {
            public const string Forbidden = "403";
            public const string Unauthorized = "401";
            public const string InternalServerError = "500";
        }
    }
}
