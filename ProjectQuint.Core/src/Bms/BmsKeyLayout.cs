using System;
using System.Collections.Generic;

namespace ProjectQuint.Core.Bms;

/// <summary>
/// Maps a chart's key mode to its player-one key channels in lane order (scratch excluded).
/// </summary>
public static class BmsKeyLayout
{
    /// <summary>
    /// The seven player-one key channels in lane order; 16 is the scratch and 17 the free zone, so
    /// keys six and seven sit on 18 and 19. Bit i of UsedKeyChannelMask stands for entry i.
    /// </summary>
    internal static readonly string[] KeyChannels = { "11", "12", "13", "14", "15", "18", "19" };

    /// <summary>
    /// A chart that uses exactly as many key channels as its key count keeps those channels, so
    /// e.g. a six-key chart on 11-13, 15, 18 and 19 fills six lanes. Otherwise the first
    /// KeyCount channels of the standard layout are used. Key counts are clamped to 4..7.
    /// </summary>
    public static string[] ResolveKeyChannels(BmsMetadata metadata)
    {
        if (metadata is null)
        {
            throw new ArgumentNullException(nameof(metadata));
        }

        int keyCount = Math.Max(4, Math.Min(KeyChannels.Length, metadata.KeyCount));
        var used = new List<string>(KeyChannels.Length);
        for (int index = 0; index < KeyChannels.Length; index++)
        {
            if ((metadata.UsedKeyChannelMask & (1 << index)) != 0)
            {
                used.Add(KeyChannels[index]);
            }
        }

        if (used.Count == keyCount)
        {
            return used.ToArray();
        }

        var result = new string[keyCount];
        Array.Copy(KeyChannels, result, keyCount);
        return result;
    }
}
