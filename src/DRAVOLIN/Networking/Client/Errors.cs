/*
 * Defines the error code strings used as exception messages when connection setup or registration
 * fails.
 */
namespace DRAVOLIN.Networking.Client
{
    internal static class Errors
    {
        public const string NNC0001 = "#NNC0001";
        public const string NNC0002 = "#NNC0002";
        public const string NNC0003 = "#NNC0003";
        public const string NNC0004 = "#NNC0004";
    }
}
