/*
 * Lane rearrangement options, and the visual layers a playable chart can draw.
 */
namespace ProjectQuint.Core.Charts
{
    public enum LaneModifier { Off, Mirror, Random }

    public enum PlayableVisualLayer { Base, Poor, Overlay }
}
