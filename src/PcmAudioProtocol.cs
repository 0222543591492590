/*
 * Defines a fixed PCM voice format and its packet layouts: 48 kHz mono, 16-bit little-endian, 20
 * ms frames of 960 samples or 1920 bytes. The encoder buffers captured bytes across calls and
 * emits one client packet per full frame. Server packets are read only when their length is exact
 * and the four magic bytes sit at offset 21. HandshakeJson announces the same values, so it must
 * change together with the constants.
 */
using System;
using System.Collections.Generic;

namespace CynoVik.Client {
    internal static class PcmAudioPacket {
        public const int SampleRate = 48000;
        public const int Channels = 1;
        public const int FrameMs = 20;
        public const int FrameSamples = 960;
        public const int FrameBytes = FrameSamples * sizeof(short);
        /// <summary>
        /// A client packet holds the net id byte, four magic bytes and a little-endian sequence,
        /// then the frame; 1927 bytes in all.
        /// </summary>
        public const int ClientHeaderLength = 1 + 4 + 2;
        /// <summary>
        /// A server envelope has 21 leading bytes, magic at 21, sequence at 25..26 and PCM from 27;
        /// 1947 bytes in all.
        /// </summary>
        public const int ServerEnvelopeHeaderLength = 21 + 4 + 2;

        private const byte Magic0 = (byte)'S';
        private const byte Magic1 = (byte)'C';
        private const byte Magic2 = (byte)'P';
        private const byte Magic3 = (byte)'C';

        public static string HandshakeJson() {
            return "{\"type\":\"audio.codec\",\"codec\":\"pcm\",\"format\":\"s16le\",\"sampleRate\":48000,\"channels\":1,\"frameMs\":20,\"backend\":\"naudio-wasapi\",\"clientVersion\":\"0.5.59\"}";
        }

        public static byte[] BuildClientPacket(int netId, ushort sequence, byte[] pcmPayload, int pcmLength) {
            if (netId <= 0 || netId > 255) throw new ArgumentOutOfRangeException("netId");
            if (pcmPayload == null) throw new ArgumentNullException("pcmPayload");
            // Only exact whole frames are accepted.
            if (pcmLength != FrameBytes || pcmLength > pcmPayload.Length) throw new ArgumentOutOfRangeException("pcmLength");
            byte[] packet = new byte[ClientHeaderLength + pcmLength];
            packet[0] = (byte)netId;
            WriteMagic(packet, 1);
            packet[5] = (byte)(sequence & 0xFF);
            packet[6] = (byte)((sequence >> 8) & 0xFF);
            Buffer.BlockCopy(pcmPayload, 0, packet, ClientHeaderLength, pcmLength);
            return packet;
        }

        public static bool IsClientPacket(byte[] packet) {
            return packet != null && packet.Length == ClientHeaderLength + FrameBytes && HasMagic(packet, 1);
        }

        public static bool IsServerEnvelope(byte[] packet) {
            return packet != null && packet.Length == ServerEnvelopeHeaderLength + FrameBytes && HasMagic(packet, 21);
        }

        public static ushort ServerSequence(byte[] packet) {
            if (!IsServerEnvelope(packet)) return 0;
            // Example: 0x34 at byte 25 and 0x12 at byte 26 give sequence 0x1234. A packet that
            // fails the envelope check gives 0.
            return (ushort)(packet[ServerEnvelopeHeaderLength - 2] | (packet[ServerEnvelopeHeaderLength - 1] << 8));
        }

        public static byte[] ReadServerPcm(byte[] packet) {
            if (!IsServerEnvelope(packet)) return new byte[0];
            byte[] pcm = new byte[FrameBytes];
            Buffer.BlockCopy(packet, ServerEnvelopeHeaderLength, pcm, 0, pcm.Length);
            return pcm;
        }

        private static void WriteMagic(byte[] packet, int offset) {
            packet[offset + 0] = Magic0;
            packet[offset + 1] = Magic1;
            packet[offset + 2] = Magic2;
            packet[offset + 3] = Magic3;
        }

        private static bool HasMagic(byte[] packet, int offset) {
            return packet.Length >= offset + 4 &&
                packet[offset + 0] == Magic0 &&
                packet[offset + 1] == Magic1 &&
                packet[offset + 2] == Magic2 &&
                packet[offset + 3] == Magic3;
        }
    }

    internal sealed class PcmAudioEncoder {
        /// <summary>
        /// The partial frame carried between calls; pendingSamples counts the samples already in
        /// it.
        /// </summary>
        private readonly byte[] pending = new byte[PcmAudioPacket.FrameBytes];
        private int pendingSamples;
        private int currentNetId = -1;
        private ushort sequence;
        /// <summary>
        /// The largest sample magnitude since the last Reset.
        /// </summary>
        private int peakSample;

        public int LastPeakSample { get { return peakSample; } }

        public List<byte[]> EncodePackets(int netId, byte[] pcmBytes) {
            List<byte[]> packets = new List<byte[]>();
            if (pcmBytes == null || pcmBytes.Length < 2 || netId <= 0 || netId > 255) return packets;
            if (currentNetId != netId) {
                // A new net id drops any half-built frame and the peak, while the sequence keeps
                // counting.
                Reset();
                currentNetId = netId;
            }

            // A trailing odd byte is dropped and not carried to the next call.
            int processedBytes = pcmBytes.Length - (pcmBytes.Length % 2);
            int blockPeak = 0;
            for (int offset = 0; offset < processedBytes; offset += 2) {
                int pendingOffset = pendingSamples * 2;
                byte lo = pcmBytes[offset];
                byte hi = pcmBytes[offset + 1];
                pending[pendingOffset] = lo;
                pending[pendingOffset + 1] = hi;

                short sample = (short)(lo | (hi << 8));
                // Math.Abs throws on short.MinValue, so that value is mapped to short.MaxValue.
                int magnitude = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
                if (magnitude > blockPeak) blockPeak = magnitude;

                pendingSamples += 1;
                if (pendingSamples == PcmAudioPacket.FrameSamples) {
                    // BuildClientPacket copies pending into a new array, so the buffer can be
                    // refilled right away; the ushort sequence wraps from 65535 to 0. Example:
                    // 3000 bytes into an empty buffer yield one packet and leave 540 samples
                    // pending.
                    packets.Add(PcmAudioPacket.BuildClientPacket(netId, sequence++, pending, pending.Length));
                    pendingSamples = 0;
                }
            }

            if (blockPeak > peakSample) peakSample = blockPeak;
            return packets;
        }

        public void Reset() {
            pendingSamples = 0;
            peakSample = 0;
        }
    }

    internal sealed class PcmAudioDecoder : IVoiceDecoder {
        private static readonly byte[] Silence = new byte[PcmAudioPacket.FrameBytes];

        public byte[] ReadServerEnvelope(byte[] packet) {
            return PcmAudioPacket.ReadServerPcm(packet);
        }

        public byte[] ReadLostFrame() {
            // Returns a fresh array each time, so a caller that writes into it cannot alter the
            // shared silence buffer.
            byte[] frame = new byte[Silence.Length];
            Buffer.BlockCopy(Silence, 0, frame, 0, frame.Length);
            return frame;
        }
    }
}
