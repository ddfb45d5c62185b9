/*
 * Carries fetched external data together with its origin, a status text and the raw JSON.
 */
namespace ProjectQuint.Library
{
    internal sealed class ExternalDataResult<TData> where TData : class
    {
        public TData Data { get; set; }
        public ExternalDataOrigin Origin { get; set; }
        public string Status { get; set; } = string.Empty;
        public string RawJson { get; set; } = string.Empty;
    }
}
