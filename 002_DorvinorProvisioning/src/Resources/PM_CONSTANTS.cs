/*
 * Shared compile-time constants: a page size of 1000 and two string keys.
 */
namespace Dorvinor.Provisioning.Resources
{
    public static class PM_CONSTANTS
    {
        // Paging constants
        public const int PAGE_SIZE = 1000;

        public const string APPLICATION_OBJECT_NAME = "userFromSearch";
        public const string MATCH_TYPE_INDEX = "iMatchTypeIndex";
    }
}
