/*
 * Pages of the options screen; BeginOptions always opens on Gameplay.
 */
namespace ProjectQuint.Features.Flow
{
    public enum OptionsCategory
    {
        Gameplay,
        Input,
        Latency,
        Audio,
        Display,
        Data
    }
}
