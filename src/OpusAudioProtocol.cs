using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;

namespace CynoVik.Client {
    /// <summary>
    /// Opus wire format, the twin of PcmAudioPacket with the magic "SCOP". A client packet is
    /// netId(1) + magic(4) + sequence(2, little-endian) + one 20 ms Opus frame. A server envelope
    /// inserts the 20-digit sender id after the net byte: magic at offset 21, sequence at 25.
    /// </summary>
    internal static class OpusAudioPacket {
        /// <summary>
        /// The encode buffer has this size, and the packet checks on both sides reject any payload
        /// larger than it.
        /// </summary>
        public const int MaxPayloadBytes = 1275;
        public const int ClientHeaderLength = PcmAudioPacket.ClientHeaderLength;
        public const int ServerEnvelopeHeaderLength = PcmAudioPacket.ServerEnvelopeHeaderLength;

        private static readonly byte[] Magic = { (byte)'S', (byte)'C', (byte)'O', (byte)'P' };

        public static string HandshakeJson() {
            return "{\"type\":\"audio.codec\",\"codec\":\"opus\",\"sampleRate\":48000,\"channels\":1,\"frameMs\":20,\"backend\":\"naudio-wasapi\",\"clientVersion\":\"1.1.13\"}";
        }

        /// <summary>
        /// netId must be 1 to 255 and payloadLength 1 to MaxPayloadBytes. Only the first
        /// payloadLength bytes are copied, so a larger reused buffer can be passed in.
        /// </summary>
        public static byte[] BuildClientPacket(int netId, ushort sequence, byte[] opusPayload, int payloadLength) {
            if (netId <= 0 || netId > 255) throw new ArgumentOutOfRangeException("netId");
            if (opusPayload == null) throw new ArgumentNullException("opusPayload");
            if (payloadLength <= 0 || payloadLength > MaxPayloadBytes || payloadLength > opusPayload.Length) throw new ArgumentOutOfRangeException("payloadLength");
            byte[] packet = new byte[ClientHeaderLength + payloadLength];
            packet[0] = (byte)netId;
            Buffer.BlockCopy(Magic, 0, packet, 1, Magic.Length);
            // The sequence goes low byte first at offset 5. Example: 0x1234 is written as 0x34,
            // 0x12.
            packet[5] = (byte)(sequence & 0xFF);
            packet[6] = (byte)((sequence >> 8) & 0xFF);
            Buffer.BlockCopy(opusPayload, 0, packet, ClientHeaderLength, payloadLength);
            return packet;
        }

        public static bool IsClientPacket(byte[] packet) {
            // At least one payload byte is required, so a bare header is not a packet. The length
            // check also keeps HasMagic inside the array.
            return packet != null && packet.Length > ClientHeaderLength && packet.Length <= ClientHeaderLength + MaxPayloadBytes && HasMagic(packet, 1);
        }

        public static bool IsServerEnvelope(byte[] packet) {
            return packet != null && packet.Length > ServerEnvelopeHeaderLength && packet.Length <= ServerEnvelopeHeaderLength + MaxPayloadBytes && HasMagic(packet, 21);
        }

        public static ushort ServerSequence(byte[] packet) {
            // A packet that is not an envelope also gives 0, which looks like a real sequence, so
            // callers check IsServerEnvelope first.
            if (!IsServerEnvelope(packet)) return 0;
            return (ushort)(packet[ServerEnvelopeHeaderLength - 2] | (packet[ServerEnvelopeHeaderLength - 1] << 8));
        }

        /// <summary>
        /// There is no bounds check here. Callers make sure offset + 4 lies within the packet.
        /// </summary>
        private static bool HasMagic(byte[] packet, int offset) {
            for (int i = 0; i < Magic.Length; i++) {
                if (packet[offset + i] != Magic[i]) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Encodes capture buffers (48 kHz mono s16le) to one Opus packet per 20 ms frame. The
    /// frames, sequence numbers and peak come from PcmAudioEncoder; each PCM frame is then
    /// Opus-encoded under the same net id and sequence.
    /// </summary>
    internal sealed class OpusAudioEncoder {
        private readonly PcmAudioEncoder frames = new PcmAudioEncoder();
        private readonly IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(PcmAudioPacket.SampleRate, PcmAudioPacket.Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        /// <summary>
        /// The sample and output buffers are reused on every call, so one instance serves one
        /// caller at a time.
        /// </summary>
        private readonly short[] samples = new short[PcmAudioPacket.FrameSamples];
        private readonly byte[] encoded = new byte[OpusAudioPacket.MaxPayloadBytes];

        public int LastPeakSample { get { return frames.LastPeakSample; } }

        public List<byte[]> EncodePackets(int netId, byte[] pcmBytes) {
            List<byte[]> packets = frames.EncodePackets(netId, pcmBytes);
            for (int i = 0; i < packets.Count; i++) {
                byte[] pcmPacket = packets[i];
                Buffer.BlockCopy(pcmPacket, PcmAudioPacket.ClientHeaderLength, samples, 0, PcmAudioPacket.FrameBytes);
                int length = encoder.Encode(samples, PcmAudioPacket.FrameSamples, encoded, encoded.Length);
                // The PCM packet's sequence is reused, so both formats number frames the same way
                // and Reset restarts both.
                ushort sequence = (ushort)(pcmPacket[5] | (pcmPacket[6] << 8));
                packets[i] = OpusAudioPacket.BuildClientPacket(netId, sequence, encoded, length);
            }
            return packets;
        }

        public void Reset() {
            frames.Reset();
            encoder.ResetState();
        }
    }

    /// <summary>
    /// Decodes one sender's Opus stream to 48 kHz mono s16le frames; a lost frame is concealed
    /// from the decoder's state.
    /// </summary>
    internal sealed class OpusAudioDecoder : IVoiceDecoder {
        private readonly IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(PcmAudioPacket.SampleRate, PcmAudioPacket.Channels);
        private readonly short[] samples = new short[PcmAudioPacket.FrameSamples];

        public byte[] ReadServerEnvelope(byte[] packet) {
            if (!OpusAudioPacket.IsServerEnvelope(packet)) return new byte[0];
            try {
                int count = decoder.Decode(new ReadOnlySpan<byte>(packet, OpusAudioPacket.ServerEnvelopeHeaderLength, packet.Length - OpusAudioPacket.ServerEnvelopeHeaderLength), samples, PcmAudioPacket.FrameSamples, false);
                return ToBytes(count);
            }
            catch (Exception ex) {
                CrashLog.Info("Opus decode failed: " + ex.Message);
                return new byte[0];
            }
        }

        /// <summary>
        /// An empty span makes the decoder conceal a lost frame from its state. On failure a silent
        /// full frame is returned, so the gap still gets a frame.
        /// </summary>
        public byte[] ReadLostFrame() {
            try {
                return ToBytes(decoder.Decode(ReadOnlySpan<byte>.Empty, samples, PcmAudioPacket.FrameSamples, false));
            }
            catch (Exception ex) {
                CrashLog.Info("Opus concealment failed: " + ex.Message);
                return new byte[PcmAudioPacket.FrameBytes];
            }
        }

        private byte[] ToBytes(int count) {
            byte[] pcm = new byte[PcmAudioPacket.FrameBytes];
            // count is clamped to 0..FrameSamples, so a negative result gives silence and the
            // array is always FrameBytes long.
            Buffer.BlockCopy(samples, 0, pcm, 0, Math.Max(0, Math.Min(count, samples.Length)) * sizeof(short));
            return pcm;
        }
    }
}
