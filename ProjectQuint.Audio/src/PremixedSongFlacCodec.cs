using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// What a FLAC file's STREAMINFO block says about the stream.
    /// </summary>
    internal readonly struct PremixedSongFlacInfo
    {
        public PremixedSongFlacInfo(int sampleRate, int channels, int bitsPerSample, long frameCount)
        {
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitsPerSample;
            FrameCount = frameCount;
        }

        public int SampleRate { get; }
        public int Channels { get; }
        public int BitsPerSample { get; }
        public long FrameCount { get; }
    }

    /// <summary>
    /// Writes the premix as a 16-bit FLAC stream (fixed-predictor subframes with Rice-coded
    /// residuals, constant subframes for silence) and reads a stream's STREAMINFO back.
    /// </summary>
    internal static class PremixedSongFlacCodec
    {
        internal const int BlockSize = 4096;
        private const int BitsPerSample = 16;
        private const int MaximumFixedOrder = 4;
        private const int MaximumPartitionOrder = 6;
        private const int MaximumRiceParameter = 14;

        /// <summary>
        /// Samples are interleaved floats. STREAMINFO is written as a placeholder first and
        /// rewritten after the audio when the stream can seek.
        /// </summary>
        public static void Write(Stream output, float[] interleaved, int channels, int sampleRate,
            CancellationToken cancellationToken = default)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (interleaved == null) throw new ArgumentNullException("interleaved");
            // Channels must fit the 3-bit field and the rate the 20-bit field of STREAMINFO.
            if (channels <= 0 || channels > 8) throw new ArgumentOutOfRangeException("channels");
            if (sampleRate <= 0 || sampleRate > 655350) throw new ArgumentOutOfRangeException("sampleRate");
            if (interleaved.Length % channels != 0)
                throw new ArgumentException("The sample count must be whole frames.", "interleaved");

            // Frames are samples per channel. For example, 96000 stereo floats make 48000 frames,
            // coded as 11 blocks of 4096 and a last block of 2944.
            long frameCount = interleaved.Length / channels;
            // 42 bytes: the "fLaC" marker, a 4-byte block header and the 34-byte STREAMINFO.
            byte[] header = new byte[42];
            WriteAscii(header, 0, "fLaC");
            // One metadata block, STREAMINFO, flagged as the last one; its 34 bytes are filled in
            // after the audio, once the MD5 and the frame sizes are known.
            header[4] = 0x80;
            header[7] = 34;
            // The header is rewritten at this position, so the stream need not start at zero.
            long headerPosition = output.CanSeek ? output.Position : -1L;
            output.Write(header, 0, header.Length);

            int minimumFrameBytes = int.MaxValue;
            int maximumFrameBytes = 0;
            using (IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
            {
                int[][] channelSamples = new int[channels][];
                for (int channel = 0; channel < channels; channel++)
                    channelSamples[channel] = new int[BlockSize];
                // Interleaved little-endian 16-bit PCM, which is what the STREAMINFO MD5 covers.
                byte[] pcmBytes = new byte[BlockSize * channels * 2];
                // Three bytes per sample leaves room above a verbatim frame (two bytes per sample
                // plus headers). The writer still grows if a frame needs more.
                FlacBitWriter writer = new FlacBitWriter(BlockSize * channels * 3 + 64);
                long frameNumber = 0;
                for (long firstFrame = 0; firstFrame < frameCount; firstFrame += BlockSize)
                {
                    // Checked every 64 blocks, which is 262144 frames or about 5.5 s at 48 kHz.
                    if ((frameNumber & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
                    int blockFrames = (int)Math.Min(BlockSize, frameCount - firstFrame);
                    int pcmIndex = 0;
                    for (int frame = 0; frame < blockFrames; frame++)
                    {
                        long source = (firstFrame + frame) * channels;
                        for (int channel = 0; channel < channels; channel++)
                        {
                            int value = ToPcm16(interleaved[source + channel]);
                            channelSamples[channel][frame] = value;
                            pcmBytes[pcmIndex++] = (byte)value;
                            pcmBytes[pcmIndex++] = (byte)(value >> 8);
                        }
                    }
                    md5.AppendData(pcmBytes, 0, pcmIndex);

                    writer.Reset();
                    WriteFrameHeader(writer, frameNumber, blockFrames, channels);
                    for (int channel = 0; channel < channels; channel++)
                        WriteSubframe(writer, channelSamples[channel], blockFrames);
                    // The CRC-16 covers whole bytes, so the frame is padded to a byte boundary
                    // first. The 16 CRC bits then end it on a byte boundary.
                    writer.AlignToByte();
                    int crc16 = Crc16(writer.Buffer, writer.ByteCount);
                    writer.WriteBits((uint)crc16, 16);
                    output.Write(writer.Buffer, 0, writer.ByteCount);
                    minimumFrameBytes = Math.Min(minimumFrameBytes, writer.ByteCount);
                    maximumFrameBytes = Math.Max(maximumFrameBytes, writer.ByteCount);
                    frameNumber++;
                }

                byte[] digest = md5.GetHashAndReset();
                // Zero stands for an unknown frame size in STREAMINFO.
                if (frameNumber == 0) minimumFrameBytes = 0;
                FillStreamInfo(header, frameCount, channels, sampleRate, minimumFrameBytes, maximumFrameBytes,
                    digest);
            }

            // A stream that cannot seek keeps the placeholder sizes; every file stream can.
            if (headerPosition >= 0)
            {
                long end = output.Position;
                output.Position = headerPosition;
                output.Write(header, 0, header.Length);
                output.Position = end;
            }
            output.Flush();
        }

        /// <summary>
        /// Reads the STREAMINFO block only. Returns false with a reason for anything that is not a
        /// FLAC stream with a known sample count.
        /// </summary>
        public static bool TryReadInfo(string path, out PremixedSongFlacInfo info, out string error)
        {
            info = default(PremixedSongFlacInfo);
            error = string.Empty;
            byte[] header = new byte[42];
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read = 0;
                    // Read may return fewer bytes than asked, so it repeats until the header is
                    // full or the file ends.
                    while (read < header.Length)
                    {
                        int count = stream.Read(header, read, header.Length - read);
                        if (count <= 0) break;
                        read += count;
                    }
                    if (read < header.Length)
                    {
                        error = "file is truncated";
                        return false;
                    }
                }
            }
            catch (IOException exception)
            {
                error = exception.Message;
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                error = exception.Message;
                return false;
            }

            if (header[0] != (byte)'f' || header[1] != (byte)'L' || header[2] != (byte)'a' || header[3] != (byte)'C')
            {
                error = "not a FLAC stream";
                return false;
            }
            // The mask ignores the last-block flag. The first block must be type 0 with length 34.
            if ((header[4] & 0x7F) != 0 || header[5] != 0 || header[6] != 0 || header[7] != 34)
            {
                error = "STREAMINFO block is missing";
                return false;
            }
            // This reverses FillStreamInfo's packing, starting 10 bytes into STREAMINFO.
            int sampleRate = (header[18] << 12) | (header[19] << 4) | (header[20] >> 4);
            int channels = ((header[20] >> 1) & 0x07) + 1;
            int bitsPerSample = (((header[20] & 0x01) << 4) | (header[21] >> 4)) + 1;
            long frameCount = ((long)(header[21] & 0x0F) << 32) | ((long)header[22] << 24) |
                ((long)header[23] << 16) | ((long)header[24] << 8) | header[25];
            // Zero total samples means an unknown count in FLAC, so such a stream is reported as
            // empty.
            if (sampleRate <= 0 || frameCount <= 0)
            {
                error = "stream information is empty";
                return false;
            }
            info = new PremixedSongFlacInfo(sampleRate, channels, bitsPerSample, frameCount);
            return true;
        }

        private static int ToPcm16(float sample)
        {
            // NaN becomes silence; everything else is clamped to the 16-bit range.
            if (float.IsNaN(sample)) return 0;
            // 1.0f gives 32767 and -1.0f gives -32767. Larger magnitudes, infinities included, are
            // clamped.
            double scaled = Math.Round(sample * 32767.0d);
            if (scaled > 32767.0d) return 32767;
            if (scaled < -32768.0d) return -32768;
            return (int)scaled;
        }

        private static void FillStreamInfo(byte[] header, long frameCount, int channels, int sampleRate,
            int minimumFrameBytes, int maximumFrameBytes, byte[] md5)
        {
            int offset = 8;
            // Minimum and maximum block size are both written as 4096.
            header[offset++] = BlockSize >> 8;
            header[offset++] = BlockSize & 0xFF;
            header[offset++] = BlockSize >> 8;
            header[offset++] = BlockSize & 0xFF;
            // Frame sizes are 24-bit fields.
            header[offset++] = (byte)(minimumFrameBytes >> 16);
            header[offset++] = (byte)(minimumFrameBytes >> 8);
            header[offset++] = (byte)minimumFrameBytes;
            header[offset++] = (byte)(maximumFrameBytes >> 16);
            header[offset++] = (byte)(maximumFrameBytes >> 8);
            header[offset++] = (byte)maximumFrameBytes;
            // 20 bits of sample rate, 3 bits of channels - 1, 5 bits of bits per sample - 1 and 36
            // bits of total samples per channel.
            ulong packed = ((ulong)sampleRate << 44) | ((ulong)(channels - 1) << 41) |
                ((ulong)(BitsPerSample - 1) << 36) | ((ulong)frameCount & 0xFFFFFFFFFUL);
            // Example: 48000 Hz stereo packs 0xBB80 << 44, 1 << 41 and 15 << 36, written high byte
            // first.
            for (int shift = 56; shift >= 0; shift -= 8)
                header[offset++] = (byte)(packed >> shift);
            // The MD5 fills the last 16 bytes, offsets 26 to 41.
            Buffer.BlockCopy(md5, 0, header, offset, 16);
        }

        private static void WriteFrameHeader(FlacBitWriter writer, long frameNumber, int blockFrames, int channels)
        {
            // Sync code and fixed-blocksize strategy.
            writer.WriteBits(0xFFF8, 16);
            // 4096 has its own block size code; a shorter last block stores size - 1 in 16 bits.
            int blockCode = blockFrames == BlockSize ? 12 : 7;
            writer.WriteBits((uint)blockCode, 4);
            // Sample rate code 0: taken from STREAMINFO.
            writer.WriteBits(0, 4);
            // Independent channels.
            writer.WriteBits((uint)(channels - 1), 4);
            // Sample size code 4: 16 bits; then the reserved zero bit.
            writer.WriteBits(4, 3);
            writer.WriteBits(0, 1);
            // The frame number follows, in FLAC's UTF-8-style coding.
            WriteUtf8Number(writer, (ulong)frameNumber);
            if (blockCode == 7)
                writer.WriteBits((uint)(blockFrames - 1), 16);
            // The CRC-8 covers every header byte written so far. These are all whole bytes: 32
            // bits, the number bytes and the optional 16-bit size.
            writer.WriteBits((uint)Crc8(writer.Buffer, writer.ByteCount), 8);
        }

        private static void WriteUtf8Number(FlacBitWriter writer, ulong value)
        {
            if (value < 0x80)
            {
                writer.WriteBits((uint)value, 8);
                return;
            }
            // n bytes hold 5n + 1 bits. Frame 200 needs two bytes: 0xC3, then 0x88.
            int byteCount = 2;
            while (byteCount < 7 && value >= 1UL << (5 * byteCount + 1)) byteCount++;
            int continuation = byteCount - 1;
            // The lead byte is byteCount one bits followed by a zero, e.g. 0xC0 for two bytes and
            // 0xFE for seven.
            uint lead = (uint)((0xFF00 >> byteCount) & 0xFF);
            writer.WriteBits(lead | (uint)(value >> (6 * continuation)), 8);
            for (int index = continuation - 1; index >= 0; index--)
                writer.WriteBits(0x80 | (uint)((value >> (6 * index)) & 0x3F), 8);
        }

        private static void WriteSubframe(FlacBitWriter writer, int[] samples, int count)
        {
            bool constant = true;
            for (int index = 1; index < count && constant; index++)
                constant = samples[index] == samples[0];
            if (constant)
            {
                // Constant subframe: type byte 0 and one 16-bit sample, so a silent block costs
                // three bytes per channel.
                writer.WriteBits(0, 8);
                writer.WriteSigned(samples[0], BitsPerSample);
                return;
            }

            int order = ChooseFixedOrder(samples, count);
            int[] residual = new int[count];
            for (int index = order; index < count; index++)
                residual[index] = FixedResidual(samples, index, order);

            int partitionOrder;
            int[] parameters = ChooseRiceParameters(residual, order, count, out partitionOrder,
                out long riceBits);
            long verbatimBits = (long)count * BitsPerSample;
            // The 6 bits are the coding method and the partition order. Verbatim is used whenever
            // the fixed form would not be smaller.
            if (riceBits + (long)order * BitsPerSample + 6 >= verbatimBits)
            {
                // Type byte 0x02 marks a verbatim subframe.
                writer.WriteBits(0x02, 8);
                for (int index = 0; index < count; index++)
                    writer.WriteSigned(samples[index], BitsPerSample);
                return;
            }

            // Fixed subframe type 001xxx sits after the zero padding bit, so order 2 gives 0x14.
            writer.WriteBits((uint)((0x08 | order) << 1), 8);
            // Warm-up samples are stored raw, and the residual starts at index order.
            for (int index = 0; index < order; index++)
                writer.WriteSigned(samples[index], BitsPerSample);
            // Residual coding method 0 (4-bit Rice parameters) and the partition order.
            writer.WriteBits(0, 2);
            writer.WriteBits((uint)partitionOrder, 4);
            // Partition 0 holds partitionSize - order residuals, matching ChooseRiceParameters.
            int partitionSize = count >> partitionOrder;
            int position = order;
            for (int partition = 0; partition < parameters.Length; partition++)
            {
                int end = (partition + 1) * partitionSize;
                int parameter = parameters[partition];
                writer.WriteBits((uint)parameter, 4);
                for (; position < end; position++)
                    writer.WriteRice(residual[position], parameter);
            }
        }

        private static int ChooseFixedOrder(int[] samples, int count)
        {
            // Every order is scored from index 4 on, so all orders see the same samples. With four
            // or fewer samples every sum is zero and order 0 is kept.
            int maximumOrder = Math.Min(MaximumFixedOrder, count - 1);
            int bestOrder = 0;
            long bestSum = long.MaxValue;
            for (int order = 0; order <= maximumOrder; order++)
            {
                long sum = 0;
                for (int index = MaximumFixedOrder; index < count; index++)
                    sum += Math.Abs((long)FixedResidual(samples, index, order));
                if (sum < bestSum)
                {
                    bestSum = sum;
                    bestOrder = order;
                }
            }
            return bestOrder;
        }

        private static int FixedResidual(int[] s, int i, int order)
        {
            switch (order)
            {
                case 0: return s[i];
                case 1: return s[i] - s[i - 1];
                case 2: return s[i] - 2 * s[i - 1] + s[i - 2];
                case 3: return s[i] - 3 * s[i - 1] + 3 * s[i - 2] - s[i - 3];
                default: return s[i] - 4 * s[i - 1] + 6 * s[i - 2] - 4 * s[i - 3] + s[i - 4];
            }
        }

        private static int[] ChooseRiceParameters(int[] residual, int order, int count,
            out int bestPartitionOrder, out long bestBits)
        {
            bestPartitionOrder = 0;
            bestBits = long.MaxValue;
            int[] best = null;
            for (int partitionOrder = 0; partitionOrder <= MaximumPartitionOrder; partitionOrder++)
            {
                int partitions = 1 << partitionOrder;
                // Partitions must split the block evenly, and each must hold more samples than the
                // warm-up. For example, a block of 1000 stops at order 3 (8 partitions of 125).
                if (count % partitions != 0 || (count >> partitionOrder) <= order) break;
                int partitionSize = count >> partitionOrder;
                int[] parameters = new int[partitions];
                long bits = 0;
                for (int partition = 0; partition < partitions; partition++)
                {
                    int start = partition == 0 ? order : partition * partitionSize;
                    int end = (partition + 1) * partitionSize;
                    long sum = 0;
                    for (int index = start; index < end; index++)
                        sum += Fold(residual[index]);
                    int n = end - start;
                    int parameter = 0;
                    // This picks the smallest k with n·2^(k+1) ≥ sum, so 4096 residuals averaging
                    // 100 give k = 6.
                    while (parameter < MaximumRiceParameter && ((long)n << (parameter + 1)) < sum)
                        parameter++;
                    parameters[partition] = parameter;
                    // Estimate per partition: 4 parameter bits, a stop bit plus k low bits per
                    // residual, and about sum >> k unary bits.
                    bits += 4 + (long)n * (parameter + 1) + (sum >> parameter);
                }
                if (bits < bestBits)
                {
                    bestBits = bits;
                    bestPartitionOrder = partitionOrder;
                    best = parameters;
                }
            }
            return best;
        }

        private static uint Fold(int value)
        {
            // Zigzag folding: 0, -1, 1, -2 become 0, 1, 2, 3.
            return (uint)((value << 1) ^ (value >> 31));
        }

        private static int Crc8(byte[] data, int count)
        {
            int crc = 0;
            for (int index = 0; index < count; index++)
            {
                crc ^= data[index];
                // FLAC's CRC-8: polynomial 0x07, starting from zero.
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
            }
            return crc;
        }

        private static int Crc16(byte[] data, int count)
        {
            int crc = 0;
            for (int index = 0; index < count; index++)
            {
                crc ^= data[index] << 8;
                // FLAC's CRC-16: polynomial 0x8005, starting from zero.
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        private static void WriteAscii(byte[] target, int offset, string value)
        {
            for (int index = 0; index < value.Length; index++)
                target[offset + index] = (byte)value[index];
        }

        /// <summary>
        /// Big-endian bit packer for one frame; the buffer grows when a frame needs more room.
        /// </summary>
        private sealed class FlacBitWriter
        {
            private ulong _accumulator;
            private int _pendingBits;

            public FlacBitWriter(int capacity)
            {
                Buffer = new byte[capacity];
            }

            public byte[] Buffer { get; private set; }
            public int ByteCount { get; private set; }

            public void Reset()
            {
                _accumulator = 0;
                _pendingBits = 0;
                ByteCount = 0;
            }

            public void WriteBits(uint value, int bits)
            {
                if (bits == 0) return;
                // In C#, 1u << 32 shifts by 0, so a full 32-bit value needs its own mask. Pending
                // bits stay below 8, so at most 39 bits sit in the accumulator.
                _accumulator = (_accumulator << bits) | (value & (bits == 32 ? 0xFFFFFFFFu : (1u << bits) - 1u));
                _pendingBits += bits;
                while (_pendingBits >= 8)
                {
                    _pendingBits -= 8;
                    Append((byte)(_accumulator >> _pendingBits));
                }
            }

            public void WriteSigned(int value, int bits)
            {
                WriteBits((uint)value, bits);
            }

            public void WriteRice(int value, int parameter)
            {
                uint folded = Fold(value);
                uint quotient = folded >> parameter;
                // The unary quotient goes out in 24-bit runs so no single write exceeds 32 bits.
                // Example: folded 100 with k = 3 gives 12 zeros, a one, then 4 in three bits.
                while (quotient >= 24)
                {
                    WriteBits(0, 24);
                    quotient -= 24;
                }
                WriteBits(1, (int)quotient + 1);
                // WriteBits keeps only the low parameter bits of folded.
                if (parameter > 0)
                    WriteBits(folded, parameter);
            }

            public void AlignToByte()
            {
                if (_pendingBits > 0)
                    WriteBits(0, 8 - _pendingBits);
            }

            private void Append(byte value)
            {
                if (ByteCount == Buffer.Length)
                {
                    // The buffer doubles when a frame outgrows it, and the larger buffer is kept
                    // for later frames.
                    byte[] larger = new byte[Buffer.Length * 2];
                    System.Buffer.BlockCopy(Buffer, 0, larger, 0, ByteCount);
                    Buffer = larger;
                }
                Buffer[ByteCount++] = value;
            }
        }
    }
}
