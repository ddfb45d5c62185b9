/*
 * Names the origins that external data can have; Unavailable is the zero default.
 */
namespace ProjectQuint.Library
{
    public enum ExternalDataOrigin
    {
        Unavailable,
        Network,
        Cache,
        BundledSnapshot
    }
}
