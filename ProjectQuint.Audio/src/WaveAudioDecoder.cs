/*
 * Reads RIFF/WAVE files in two ways: a strict structural check that classifies a file as audio, a
 * silent zero-length placeholder or invalid, and a lenient decoder that turns Microsoft ADPCM data
 * into interleaved float samples. IsMicrosoftAdpcm and InspectContainer read from disk through a
 * stream, while TryDecodeFile loads the whole file and hands the bytes to TryDecode. TryDecode
 * walks the chunks, parses the fmt chunk through TryReadFormat, then DecodeMicrosoftAdpcm runs
 * each block through AppendInitialFrames and AppendDecodedSample, which share per-channel
 * predictor state. Each entry point turns exceptions into a false or Invalid result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// Inspects WAV containers and decodes Microsoft ADPCM
    /// (WaveFormatEx format 0x0002) WAV streams.
    /// </summary>
    public static class WaveAudioDecoder
    {
        /// <summary>
        /// Compared against the first field of the fmt chunk; TryDecode rejects any other tag.
        /// </summary>
        private const ushort MicrosoftAdpcmFormat = 0x0002;
        /// <summary>
        /// Chunk identifiers in the form ReadUInt32 returns them, four ASCII bytes read as a
        /// little-endian integer, so headers can be compared without building strings.
        /// </summary>
        private const uint RiffId = 0x46464952;
        private const uint WaveId = 0x45564157;
        private const uint FormatId = 0x20746d66;
        private const uint DataId = 0x61746164;
        /// <summary>
        /// Step-size multipliers in 1/256 units, indexed by the raw 4-bit code 0..15; e.g. code 0
        /// turns delta into delta*230/256 and code 8 into delta*768/256, three times larger.
        /// </summary>
        private static readonly int[] AdaptationTable =
        {
            230, 230, 230, 230, 307, 409, 512, 614,
            768, 614, 512, 409, 307, 230, 230, 230
        };

        /// <summary>
        /// Quick probe that decodes nothing: checks the RIFF and WAVE ids, then walks chunks from
        /// offset 12 and answers from the first fmt chunk of at least 2 bytes. Any I/O error, a
        /// missing fmt chunk or a chunk walk that cannot continue gives false.
        /// </summary>
        public static bool IsMicrosoftAdpcm(string filePath)
        {
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (stream.Length < 12 || reader.ReadUInt32() != RiffId)
                    {
                        return false;
                    }

                    // Skips the 4-byte RIFF size, which this probe does not check.
                    stream.Position = 8;
                    if (reader.ReadUInt32() != WaveId)
                    {
                        return false;
                    }

                    // A chunk header is read only when all 8 of its bytes are present.
                    while (stream.Position + 8 <= stream.Length)
                    {
                        uint chunkType = reader.ReadUInt32();
                        uint chunkSize = reader.ReadUInt32();
                        long payloadStart = stream.Position;
                        if (chunkType == FormatId && chunkSize >= 2)
                        {
                            return reader.ReadUInt16() == MicrosoftAdpcmFormat;
                        }

                        // Chunks are padded to even length, so an odd size skips one extra byte: a
                        // 5-byte chunk whose payload starts at 20 moves on to 26. A zero-size
                        // chunk makes nextChunk equal payloadStart and ends the probe with false,
                        // as does a chunk reaching past the end of the file.
                        long nextChunk = payloadStart + chunkSize + (chunkSize & 1u);
                        if (nextChunk <= payloadStart || nextChunk > stream.Length)
                        {
                            return false;
                        }

                        stream.Position = nextChunk;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Strict structural validation without decoding: the RIFF size must fit in the file, every
        /// chunk and its pad byte must lie inside the physical file, and each fmt chunk must hold
        /// nonzero basic fields; any format tag is accepted. Returns AudioData when a data chunk
        /// has bytes, SilentPlaceholder when fmt and data chunks exist but every data chunk is
        /// empty, and Invalid with a reason otherwise.
        /// </summary>
        internal static WaveContainerInspection InspectContainer(string filePath)
        {
            try
            {
                // FileShare.Read lets other readers keep the file open while it is inspected.
                using (FileStream stream = File.Open(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (stream.Length < 12)
                    {
                        return InvalidContainer("The WAV file is truncated.");
                    }

                    if (reader.ReadUInt32() != RiffId)
                    {
                        return InvalidContainer("The file is not a RIFF stream.");
                    }

                    uint riffSize = reader.ReadUInt32();
                    if (riffSize < 4)
                    {
                        return InvalidContainer("The RIFF size is invalid.");
                    }

                    // riffSize excludes the 8 bytes of RIFF id and size, so riffSize 36 puts the
                    // end of the RIFF payload at byte 44.
                    long riffEnd = 8L + riffSize;
                    if (riffEnd > stream.Length)
                    {
                        return InvalidContainer("The RIFF payload is truncated.");
                    }

                    if (reader.ReadUInt32() != WaveId)
                    {
                        return InvalidContainer("The RIFF stream is not WAVE audio.");
                    }

                    bool foundFormat = false;
                    bool foundData = false;
                    bool hasDataPayload = false;
                    // Chunks are walked only up to the declared RIFF end; bytes after it are
                    // ignored.
                    while (stream.Position < riffEnd)
                    {
                        // Fewer than 8 bytes left before riffEnd means a partial chunk header,
                        // which is rejected rather than skipped.
                        if (riffEnd - stream.Position < 8)
                        {
                            return InvalidContainer("The WAV chunk header is truncated.");
                        }

                        uint chunkType = reader.ReadUInt32();
                        uint chunkSize = reader.ReadUInt32();
                        long payloadStart = stream.Position;
                        checked
                        {
                            // Checked against the physical length, not riffEnd, so a chunk may run
                            // past the declared RIFF size as long as its bytes exist; the walk
                            // then ends at the loop test.
                            long payloadEnd = payloadStart + chunkSize;
                            if (payloadEnd > stream.Length)
                            {
                                return InvalidContainer(
                                    "A WAV chunk extends beyond the physical file.");
                            }

                            if (chunkType == FormatId)
                            {
                                // 16 bytes is the basic fmt layout read below; any extension bytes
                                // are skipped by the seek to chunkEnd.
                                if (chunkSize < 16)
                                {
                                    return InvalidContainer("The WAV fmt chunk is truncated.");
                                }

                                ushort formatTag = reader.ReadUInt16();
                                ushort channels = reader.ReadUInt16();
                                uint sampleRate = reader.ReadUInt32();
                                uint averageBytesPerSecond = reader.ReadUInt32();
                                ushort blockAlign = reader.ReadUInt16();
                                ushort bitsPerSample = reader.ReadUInt16();
                                if (formatTag == 0 || channels == 0 ||
                                    sampleRate == 0 || averageBytesPerSecond == 0 ||
                                    blockAlign == 0 || bitsPerSample == 0)
                                {
                                    return InvalidContainer(
                                        "The WAV fmt chunk contains invalid audio parameters.");
                                }

                                // A later fmt chunk is validated again, and any one failing makes
                                // the whole file invalid.
                                foundFormat = true;
                            }
                            else if (chunkType == DataId)
                            {
                                foundData = true;
                                // Several data chunks are allowed; the file counts as audio if any
                                // one of them is non-empty.
                                hasDataPayload |= chunkSize != 0;
                            }

                            // Adds the pad byte for odd sizes, which must exist in the file: a
                            // 3-byte chunk in a file that ends right after its payload is
                            // rejected.
                            long chunkEnd = payloadEnd + (chunkSize & 1u);
                            if (chunkEnd > stream.Length)
                            {
                                return InvalidContainer("The WAV chunk padding is truncated.");
                            }

                            // Seeking to chunkEnd also skips whatever part of the fmt chunk was
                            // not read above.
                            stream.Position = chunkEnd;
                        }
                    }

                    if (!foundFormat)
                    {
                        return InvalidContainer("The WAV fmt chunk is missing.");
                    }

                    if (!foundData)
                    {
                        return InvalidContainer("The WAV data chunk is missing.");
                    }

                    // On success the detail is empty; a zero-length data chunk still forms a
                    // well-formed file and is reported as SilentPlaceholder rather than Invalid.
                    return hasDataPayload
                        ? new WaveContainerInspection(
                            WaveContainerStatus.AudioData, string.Empty)
                        : new WaveContainerInspection(
                            WaveContainerStatus.SilentPlaceholder,
                            "The WAV contains a valid zero-length data chunk.");
                }
            }
            catch (Exception exception)
            {
                // Open and read failures end up here, with the exception message as the detail.
                return InvalidContainer(exception.Message);
            }
        }

        /// <summary>
        /// Reads the whole file into memory before decoding, so a failure to open or read it is
        /// reported through error, with audio null, instead of being thrown.
        /// </summary>
        public static bool TryDecodeFile(
            string filePath,
            out DecodedWaveAudio audio,
            out string error)
        {
            try
            {
                return TryDecode(File.ReadAllBytes(filePath), out audio, out error);
            }
            catch (Exception exception)
            {
                audio = null;
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Lenient decoder: the declared RIFF size is ignored, each chunk is clipped to the bytes
        /// actually present, and the chunk walk stops at the first zero-size or overrunning chunk,
        /// so a truncated file still decodes the data it holds. Only Microsoft ADPCM with one or
        /// two channels is accepted. On failure audio is null and error holds the reason; on
        /// success error is empty.
        /// </summary>
        public static bool TryDecode(
            byte[] bytes,
            out DecodedWaveAudio audio,
            out string error)
        {
            audio = null;
            error = string.Empty;
            try
            {
                // A null array is reported the same way as a truncated one.
                if (bytes == null || bytes.Length < 12)
                {
                    return Fail("The WAV file is truncated.", out error);
                }

                // The stream only serves the chunk walk; the decoder later indexes the same array
                // directly at the offsets found here.
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (reader.ReadUInt32() != RiffId)
                    {
                        return Fail("The file is not a valid RIFF/WAVE stream.", out error);
                    }

                    reader.ReadUInt32(); // Declared RIFF size; a truncated file may fall short of it.
                    if (reader.ReadUInt32() != WaveId)
                    {
                        return Fail("The file is not a valid RIFF/WAVE stream.", out error);
                    }

                    WaveFormat format = null;
                    int dataOffset = -1;
                    int dataLength = 0;
                    while (stream.Position + 8 <= stream.Length)
                    {
                        uint chunkType = reader.ReadUInt32();
                        uint chunkSize = reader.ReadUInt32();
                        long payloadStart = stream.Position;
                        // Clips the declared size to what remains: a data chunk declaring 4096
                        // bytes with only 1000 left yields dataLength 1000.
                        long availableSize = Math.Min(
                            chunkSize,
                            stream.Length - payloadStart);

                        if (chunkType == FormatId)
                        {
                            // TryReadFormat's error is passed straight out; when the fmt chunk
                            // repeats, a later one replaces an earlier one.
                            if (!TryReadFormat(reader, availableSize, out format, out error))
                            {
                                return false;
                            }
                        }
                        else if (chunkType == DataId)
                        {
                            // Only offset and length are kept, so with several data chunks the
                            // last one is decoded; the checked casts turn out-of-range values into
                            // an exception caught below.
                            dataOffset = checked((int)payloadStart);
                            dataLength = checked((int)availableSize);
                        }

                        // Same even-length padding as the probe, but here a zero-size chunk or one
                        // running past the file ends the walk with what has been found so far
                        // instead of failing.
                        long nextChunk = payloadStart + chunkSize + (chunkSize & 1u);
                        if (nextChunk <= payloadStart || nextChunk > stream.Length)
                        {
                            break;
                        }

                        stream.Position = nextChunk;
                    }

                    if (format == null)
                    {
                        return Fail("The WAV fmt chunk is missing.", out error);
                    }

                    // An empty data chunk fails here even though InspectContainer accepts a
                    // zero-length data chunk as a silent placeholder.
                    if (dataOffset < 0 || dataLength == 0)
                    {
                        return Fail("The WAV data chunk is missing or empty.", out error);
                    }

                    if (format.FormatTag != MicrosoftAdpcmFormat)
                    {
                        return Fail(
                            string.Format(
                                "WAV format 0x{0:X4} is not Microsoft ADPCM.",
                                format.FormatTag),
                            out error);
                    }

                    if (format.Channels < 1 || format.Channels > 2)
                    {
                        return Fail(
                            string.Format(
                                "Microsoft ADPCM with {0} channels is not supported.",
                                format.Channels),
                            out error);
                    }

                    // Each block starts with a 7-byte header per channel, so a block must be
                    // larger than that; SamplesPerBlock below 2 is rejected because the header
                    // alone already supplies two frames.
                    if (format.BlockAlign <= format.Channels * 7 ||
                        format.SamplesPerBlock < 2)
                    {
                        return Fail("The Microsoft ADPCM block layout is invalid.", out error);
                    }

                    List<float> samples = DecodeMicrosoftAdpcm(
                        bytes,
                        dataOffset,
                        dataLength,
                        format);
                    // Happens when the data is too short to hold even one block header.
                    if (samples.Count == 0)
                    {
                        return Fail(
                            "The Microsoft ADPCM stream contains no decodable samples.",
                            out error);
                    }

                    // samples is interleaved, so its length is frames times channels.
                    audio = new DecodedWaveAudio(
                        samples.ToArray(), format.Channels, format.SampleRate);
                    return true;
                }
            }
            catch (Exception exception)
            {
                audio = null;
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses the Microsoft ADPCM fmt layout: 16 standard bytes, the extension size, samples
        /// per block and a coefficient-pair count, then that many pairs of signed 16-bit
        /// coefficients. chunkSize is the clipped size from TryDecode, so the 22-byte fixed part
        /// must actually be present. The reader is left just after the table, and the caller then
        /// seeks to the next chunk.
        /// </summary>
        private static bool TryReadFormat(
            BinaryReader reader,
            long chunkSize,
            out WaveFormat format,
            out string error)
        {
            format = null;
            error = string.Empty;
            if (chunkSize < 22)
            {
                return Fail("The Microsoft ADPCM fmt chunk is truncated.", out error);
            }

            long start = reader.BaseStream.Position;
            ushort tag = reader.ReadUInt16();
            ushort channels = reader.ReadUInt16();
            // The rate is stored unsigned; a value above int.MaxValue throws OverflowException,
            // which TryDecode reports as the error.
            int sampleRate = checked((int)reader.ReadUInt32());
            reader.ReadUInt32(); // Average bytes per second.
            ushort blockAlign = reader.ReadUInt16();
            reader.ReadUInt16(); // Container bits per sample.
            reader.ReadUInt16(); // Extended structure size.
            ushort samplesPerBlock = reader.ReadUInt16();
            ushort coefficientCount = reader.ReadUInt16();
            // Each pair takes 4 bytes, so 7 pairs need 22 + 28 = 50 bytes within the chunk; at
            // least one pair is required because each block's predictor indexes these arrays.
            if (coefficientCount == 0 || start + 22 + coefficientCount * 4L
                > start + chunkSize)
            {
                return Fail(
                    "The Microsoft ADPCM coefficient table is invalid.",
                    out error);
            }

            // Parallel arrays: for predictor i, first[i] weights the newest sample and second[i]
            // the one before it.
            short[] first = new short[coefficientCount];
            short[] second = new short[coefficientCount];
            for (int index = 0; index < coefficientCount; index++)
            {
                first[index] = reader.ReadInt16();
                second[index] = reader.ReadInt16();
            }

            format = new WaveFormat(
                tag,
                channels,
                sampleRate,
                blockAlign,
                samplesPerBlock,
                first,
                second);
            return true;
        }

        /// <summary>
        /// Decodes block by block into interleaved float samples. Each block header is laid out
        /// field by field across channels (all predictor bytes, then all deltas, then all newest
        /// samples, then all older samples), followed by 4-bit codes. A trailing partial block is
        /// decoded as far as its bytes go, and one too short for its header ends decoding.
        /// </summary>
        private static List<float> DecodeMicrosoftAdpcm(
            byte[] bytes,
            int dataOffset,
            int dataLength,
            WaveFormat format)
        {
            // Only a capacity hint: one block more than fit in the data, times samples per block
            // and channels.
            List<float> samples = new List<float>(Math.Max(
                (dataLength / format.BlockAlign + 1) * format.SamplesPerBlock
                * format.Channels,
                0));
            int dataEnd = dataOffset + dataLength;

            for (int block = dataOffset; block < dataEnd; block += format.BlockAlign)
            {
                // The last block may be cut short: BlockAlign 256 with 100 bytes left gives
                // availableBytes 100.
                int availableBytes = Math.Min(format.BlockAlign, dataEnd - block);
                int neededHeader = format.Channels * 7;
                if (availableBytes < neededHeader)
                {
                    break;
                }

                // Decoder state starts fresh at each block; nothing carries over between blocks.
                ChannelState[] states = new ChannelState[format.Channels];
                int cursor = block;
                int decodedSamples;
                // decodedSamples serves as the channel index in these header loops and is reset to
                // a frame count afterwards.
                for (decodedSamples = 0; decodedSamples < format.Channels; decodedSamples++)
                {
                    states[decodedSamples].Predictor = bytes[cursor++];
                }

                for (decodedSamples = 0; decodedSamples < format.Channels; decodedSamples++)
                {
                    states[decodedSamples].Delta = ReadInt16(bytes, cursor);
                    cursor += 2;
                }

                for (decodedSamples = 0; decodedSamples < format.Channels; decodedSamples++)
                {
                    states[decodedSamples].Sample1 = ReadInt16(bytes, cursor);
                    cursor += 2;
                }

                for (decodedSamples = 0; decodedSamples < format.Channels; decodedSamples++)
                {
                    states[decodedSamples].Sample2 = ReadInt16(bytes, cursor);
                    cursor += 2;
                    // The predictor byte indexes the coefficient arrays, so it must be below their
                    // length; the exception reaches TryDecode's catch and becomes the error text.
                    if (states[decodedSamples].Predictor >= format.Coefficient1.Length)
                    {
                        throw new InvalidDataException(
                            "A Microsoft ADPCM block uses an unknown predictor.");
                    }

                    // Floors the header delta at 16, the same floor the adaptation step applies.
                    states[decodedSamples].Delta = Math.Max(
                        states[decodedSamples].Delta, 16);
                }

                // The header's two samples become the block's first two output frames, older one
                // first.
                AppendInitialFrames(samples, states);
                // Counts frames per channel, starting at 2 for the header frames, and is compared
                // against SamplesPerBlock.
                decodedSamples = 2;
                int blockEnd = block + availableBytes;
                // Mono packs two samples per byte, high nibble first: BlockAlign 256 leaves 249
                // code bytes, and 2 + 498 = 500 samples with SamplesPerBlock 500. When
                // SamplesPerBlock is odd, the low nibble of the last byte used is dropped; code
                // bytes beyond the limit are never read.
                if (format.Channels == 1)
                {
                    while (cursor < blockEnd && decodedSamples < format.SamplesPerBlock)
                    {
                        byte code = bytes[cursor++];
                        AppendDecodedSample(samples, ref states[0], code >> 4, format);
                        decodedSamples++;
                        if (decodedSamples >= format.SamplesPerBlock)
                        {
                            break;
                        }

                        AppendDecodedSample(samples, ref states[0], code & 0xf, format);
                        decodedSamples++;
                    }
                }
                else
                {
                    // Stereo takes one byte per frame, high nibble for channel 0 and low nibble
                    // for channel 1, which keeps the output interleaved; BlockAlign 512 leaves 498
                    // code bytes, giving 2 + 498 = 500 frames.
                    while (cursor < blockEnd && decodedSamples < format.SamplesPerBlock)
                    {
                        byte code = bytes[cursor++];
                        AppendDecodedSample(samples, ref states[0], code >> 4, format);
                        AppendDecodedSample(samples, ref states[1], code & 0xf, format);
                        decodedSamples++;
                    }
                }
            }

            return samples;
        }

        /// <summary>
        /// Emits Sample2 for every channel, then Sample1, because Sample2 is the older header
        /// sample; going channel by channel keeps the output interleaved. The foreach copies are
        /// only read, so nothing is lost by copying.
        /// </summary>
        private static void AppendInitialFrames(
            List<float> samples,
            ChannelState[] states)
        {
            foreach (ChannelState state in states)
            {
                samples.Add(ToFloat(state.Sample2));
            }

            foreach (ChannelState state in states)
            {
                samples.Add(ToFloat(state.Sample1));
            }
        }

        /// <summary>
        /// One predictor step: predict from the last two samples with the block's coefficient pair,
        /// add the signed code times the step, clamp to 16 bits, then adapt the step. With
        /// coefficients (256, 0), Sample1 1000, Delta 100 and code 0xF, the code becomes -1, the
        /// prediction is 1000, the value is 900 and the new Delta is 230 * 100 / 256 = 89. state is
        /// passed by ref so the update lands in the caller's array element.
        /// </summary>
        private static void AppendDecodedSample(
            List<float> samples,
            ref ChannelState state,
            int nibble,
            WaveFormat format)
        {
            // Two's-complement 4-bit value: codes 8..15 map to -8..-1.
            int signedNibble = nibble >= 8 ? nibble - 16 : nibble;
            int value = (state.Sample1 * format.Coefficient1[state.Predictor]
                + state.Sample2 * format.Coefficient2[state.Predictor]) / 256;
            value += signedNibble * state.Delta;
            // Clamping keeps both the stored history and the output within the 16-bit range.
            value = Math.Max(short.MinValue, Math.Min(short.MaxValue, value));

            state.Sample2 = state.Sample1;
            state.Sample1 = value;
            // The table is indexed with the unsigned code, not the signed one.
            state.Delta = Math.Max(16, AdaptationTable[nibble] * state.Delta / 256);
            samples.Add(ToFloat(value));
        }

        /// <summary>
        /// Little-endian 16-bit read; the unchecked cast restores the sign, so bytes 0xFF 0xFF give
        /// -1.
        /// </summary>
        private static short ReadInt16(byte[] bytes, int offset)
        {
            return unchecked((short)(bytes[offset] | (bytes[offset + 1] << 8)));
        }

        /// <summary>
        /// Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
        /// </summary>
        private static float ToFloat(int sample)
        {
            return sample / 32768f;
        }

        /// <summary>
        /// Lets a failure path set error and return false in one statement.
        /// </summary>
        private static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }

        private static WaveContainerInspection InvalidContainer(string detail)
        {
            return new WaveContainerInspection(WaveContainerStatus.Invalid, detail);
        }

        /// <summary>
        /// Parsed fmt fields needed for decoding; only TryReadFormat creates it, after checking the
        /// coefficient table fits the chunk.
        /// </summary>
        private sealed class WaveFormat
        {
            public WaveFormat(
                ushort formatTag,
                int channels,
                int sampleRate,
                int blockAlign,
                int samplesPerBlock,
                short[] coefficient1,
                short[] coefficient2)
            {
                FormatTag = formatTag;
                Channels = channels;
                SampleRate = sampleRate;
                BlockAlign = blockAlign;
                SamplesPerBlock = samplesPerBlock;
                Coefficient1 = coefficient1;
                Coefficient2 = coefficient2;
            }

            public ushort FormatTag { get; }
            public int Channels { get; }
            public int SampleRate { get; }
            public int BlockAlign { get; }
            public int SamplesPerBlock { get; }
            public short[] Coefficient1 { get; }
            public short[] Coefficient2 { get; }
        }

        /// <summary>
        /// Mutable per-channel decoder state: Sample1 is the newest decoded value, Sample2 the one
        /// before it, and Predictor selects the coefficient pair. Being a struct, it keeps updates
        /// only through ref parameters or direct array-element access.
        /// </summary>
        private struct ChannelState
        {
            public int Predictor;
            public int Delta;
            public int Sample1;
            public int Sample2;
        }
    }
}
