/*
 * Three modes, numbered 0 to 2: EXT_SEARCH plus NEXT and PREV variants.
 */
namespace Dorvinor.Provisioning
{
    public enum SEARCH_MODE { EXT_SEARCH, EXT_SEARCH_NEXT, EXT_SEARCH_PREV };
}
