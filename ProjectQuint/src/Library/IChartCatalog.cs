/*
 * Exposes a chart catalog's provider identity, data origin and entry count, and looks up entries
 * by chart hash.
 */
namespace ProjectQuint.Library
{
    public interface IChartCatalog
    {
        string ProviderId { get; }
        string DisplayName { get; }
        ExternalDataOrigin Origin { get; }
        int Count { get; }
        bool TryGet(string? chartHash, out ChartCatalogEntry? entry);
    }
}
