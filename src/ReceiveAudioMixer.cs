/*
 * Mixes voice from several server streams into one 20 ms stereo frame at a time and hands each
 * frame to a WaveOutPlayer. EnqueuePacket files each packet under its stream key, and a small pool
 * of decode threads takes ready streams in turn. Those threads check sequence numbers, decode or
 * conceal frames with that stream's own decoder, and queue stereo frames per stream. One mix
 * thread keeps time with a Stopwatch, pulls a frame from every stream that has buffered enough,
 * applies priority ducking, multi-talker gain, a peak limiter and optional looping static, and
 * plays the result. Stream, queue and setting state sit under one lock, while frame buffers come
 * from size-checked pools. Start must run before any packet is accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace CynoVik.Client {
    // What the mixer calls on a stream's decoder: OpusAudioDecoder for the WPF client's Opus
    // stream, PcmAudioDecoder for the WinForms client's PCM stream.
    internal interface IVoiceDecoder {
        /// <summary>
        /// Callers treat an empty result as no audio and skip it. A non-empty result is read as
        /// little-endian 16-bit mono samples, of which at most 960 are used per frame.
        /// </summary>
        byte[] ReadServerEnvelope(byte[] packet);
        /// <summary>
        /// Called once per missing sequence number (at most four) before the packet that revealed
        /// the gap is decoded, so the concealment frames land ahead of that packet in the stream
        /// queue.
        /// </summary>
        byte[] ReadLostFrame();
    }

    /// <summary>
    /// Public setters may be called from any thread: each takes the lock, stores its value and
    /// wakes the mix thread so the next frame sees it.
    /// </summary>
    internal sealed class ReceiveAudioMixer : IDisposable {
        /// <summary>
        /// Samples per channel in one frame; the mix thread plays one frame per 20 ms tick.
        /// </summary>
        private const int FrameSamples = 960;
        /// <summary>
        /// 960 samples x 2 channels x 2 bytes of 16-bit little-endian PCM = 3840 bytes, the only
        /// length the stereo pool accepts back.
        /// </summary>
        private const int StereoFrameBytes = 3840;
        /// <summary>
        /// A stream holding 24 decoded frames drops its oldest frame before adding another.
        /// </summary>
        private const int MaxFramesPerStream = 24;
        /// <summary>
        /// Creating a 25th stream first evicts the stream with the oldest LastSeenUtc.
        /// </summary>
        private const int MaxStreams = 24;
        /// <summary>
        /// Cap on undecoded packets summed over all streams; at the cap one queued packet is
        /// dropped for each new one, so the total stays at or below 1600.
        /// </summary>
        private const int MaxPendingPackets = 1600;
        /// <summary>
        /// A decode worker takes at most 32 packets from one stream before putting it back at the
        /// tail of the ready queue, so one busy stream cannot hold a worker while others wait.
        /// </summary>
        private const int MaxPacketsPerStreamBurst = 32;
        /// <summary>
        /// Each stream buffers two frames before play starts, may grow to eight after underruns,
        /// and shrinks by one after 250 consecutive played frames.
        /// </summary>
        private const int MinInitialBufferFrames = 2;
        private const int MaxAdaptiveBufferFrames = 8;
        private const int StableShrinkFrames = 250;
        /// <summary>
        /// A stream counts as still talking for 240 ms after its last packet; an empty queue inside
        /// that window is an underrun rather than the end of speech.
        /// </summary>
        private const int RecentTalkerMs = 240;
        /// <summary>
        /// At most four lost frames are concealed per gap, however large the gap is.
        /// </summary>
        private const int MaxConcealmentFrames = 4;
        /// <summary>
        /// Streams that have neither received a packet nor played a frame for 2.5 s are removed
        /// together with their decoder.
        /// </summary>
        private const int IdleStreamMs = 2500;
        private const int SequenceResetWindow = 64;
        /// <summary>
        /// A mixed peak above 30000 is scaled down to 30000; quieter multi-talker mixes may be
        /// scaled up toward 22500.
        /// </summary>
        private const int LimiterTargetSample = 30000;
        private const int MakeupTargetSample = 22500;
        private const int MaxPooledStereoBuffers = 512;
        private const int MaxPooledSampleBuffers = 32;
        /// <summary>
        /// Applied to every voice sample on top of the per-stream volume; static uses its own much
        /// lower factor.
        /// </summary>
        private const float VoiceOutputBoost = 1.55f;
        private const float StaticOutputBoost = 0.22f;
        /// <summary>
        /// ProcessorCount minus one, clamped to 2..4: eight cores give 4, while two cores give 1,
        /// which is raised to 2.
        /// </summary>
        private static readonly int DecodeWorkerCount = Math.Max(2, Math.Min(4, Math.Max(1, Environment.ProcessorCount - 1)));

        /// <summary>
        /// One undecoded packet, carrying the volume and output mode captured on arrival; these are
        /// applied when the packet is decoded, not when it is played.
        /// </summary>
        private sealed class IncomingPacket {
            public string StreamKey;
            public byte[] Packet;
            public int NetId;
            public int VolumePercent;
            public ChannelOutputMode OutputMode;
        }

        /// <summary>
        /// A decoded frame already converted to stereo with gain applied; StereoPcm is a pooled
        /// buffer that goes back to the pool once the frame is mixed or discarded.
        /// </summary>
        private sealed class DecodedFrame {
            public int NetId;
            public int VolumePercent;
            public ChannelOutputMode OutputMode;
            public byte[] StereoPcm;
        }

        /// <summary>
        /// Per-stream state, read and written under sync, except Decoder, which is used outside the
        /// lock by the one worker that currently holds the stream.
        /// </summary>
        private sealed class StreamQueue {
            public readonly string StreamKey;
            public readonly Queue<IncomingPacket> PendingPackets = new Queue<IncomingPacket>();
            public readonly Queue<DecodedFrame> Frames = new Queue<DecodedFrame>();
            public readonly IVoiceDecoder Decoder;
            /// <summary>
            /// Refreshed on arrival, decode and play; drives idle expiry and oldest-stream
            /// eviction.
            /// </summary>
            public DateTime LastSeenUtc = DateTime.UtcNow;
            /// <summary>
            /// End of the talker window; until then an empty queue counts as an underrun.
            /// </summary>
            public DateTime ActiveUntilUtc = DateTime.MinValue;
            /// <summary>
            /// Sequence number expected next; it has meaning only once a decoded packet has set
            /// HasSequence.
            /// </summary>
            public ushort NextSequence;
            public int StalePackets;
            /// <summary>
            /// Frames that must be buffered before play starts, or restarts after an underrun.
            /// </summary>
            public int TargetBufferFrames;
            public int StableFrames;
            public int UnderrunFrames;
            public bool HasSequence;
            /// <summary>
            /// While set, frames are taken even when fewer than TargetBufferFrames are queued; an
            /// underrun clears it.
            /// </summary>
            public bool Started;
            /// <summary>
            /// True while the stream is in decodeReadyStreams or held by a worker. This keeps each
            /// stream in that queue at most once, so its packets are decoded by one thread at a
            /// time, in arrival order, with its own decoder.
            /// </summary>
            public bool DecodeScheduled;

            public StreamQueue(string streamKey, int targetBufferFrames, IVoiceDecoder decoder) {
                StreamKey = streamKey;
                Decoder = decoder;
                TargetBufferFrames = targetBufferFrames;
            }
        }

        /// <summary>
        /// Per-frame level figures gathered only for the loudness log.
        /// </summary>
        private struct MixLevelStats {
            public int FrameCount;
            public int PreMixGainPercent;
            public int PrePeak;
            public int MakeupPercent;
            public int LimiterPercent;
            public int DuckedFrames;
            public int AttenuationPercent;
        }

        private readonly WaveOutPlayer player;
        /// <summary>
        /// Selects PCM or Opus envelope checks, sequence reading and decoders for every stream.
        /// </summary>
        private readonly bool pcm;
        private readonly Dictionary<string, StreamQueue> streams = new Dictionary<string, StreamQueue>();
        /// <summary>
        /// Streams with pending packets waiting for a decode worker. Entries whose key now maps to
        /// a different object are skipped and unflagged when taken.
        /// </summary>
        private readonly Queue<StreamQueue> decodeReadyStreams = new Queue<StreamQueue>();
        private readonly Stack<byte[]> stereoBufferPool = new Stack<byte[]>();
        private readonly Stack<int[]> sampleBufferPool = new Stack<int[]>();
        /// <summary>
        /// Waiting workers also wake every 10 ms without a signal, so a Set that reaches no one
        /// only delays work.
        /// </summary>
        private readonly AutoResetEvent decodeSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent playbackSignal = new AutoResetEvent(false);
        /// <summary>
        /// Guards streams, decodeReadyStreams, the totals and the priority and static settings; the
        /// buffer pools lock on themselves instead.
        /// </summary>
        private readonly object sync = new object();
        private Thread[] decodeWorkers;
        private Thread playbackWorker;
        private volatile bool running;
        /// <summary>
        /// Start and Stop both bump this value. Each thread captures the value it started with and
        /// exits once the value differs, so threads from an earlier Start stop even if Start runs
        /// again.
        /// </summary>
        private int mixGeneration;
        private int totalPendingPackets;
        /// <summary>
        /// Gain percent for non-priority voices while ducking; 35 means they play at 35 percent of
        /// their level.
        /// </summary>
        private int priorityAttenuationPercent = 35;
        /// <summary>
        /// Pushed 350 ms ahead whenever a packet from the priority net is processed, so ducking
        /// holds through short gaps between its frames.
        /// </summary>
        private DateTime priorityReceiveDuckUntilUtc = DateTime.MinValue;
        private int droppedIncomingPackets;
        private int droppedFrames;
        private int adaptiveJitterEvents;
        private int concealedFrames;
        private int decodeErrors;
        private long acceptedPackets;
        private long decodedFrames;
        private long playedFrames;
        private long outputDropFrames;
        private long loudnessControlFrames;
        /// <summary>
        /// Zero means no priority net and turns all ducking off.
        /// </summary>
        private int priorityNetId;
        private bool localPriorityTransmitActive;
        private bool staticEnabled;
        private int staticVolumePercent;
        private string staticSoundId = "";
        private byte[] staticMonoPcm;
        /// <summary>
        /// Sample index in staticMonoPcm where the next static frame starts; it advances 960 per
        /// static frame and wraps.
        /// </summary>
        private int staticSampleOffset;

        // pcm: the server envelopes carry PCM frames (PcmAudioPacket) rather than Opus ones.
        public ReceiveAudioMixer(WaveOutPlayer player, bool pcm = false) {
            this.player = player;
            this.pcm = pcm;
        }

        public void Start() {
            // A second Start while running does nothing; the generation taken under the lock is
            // captured by every thread's closure.
            if (running) return;
            int generation;
            lock (sync) {
                running = true;
                generation = ++mixGeneration;
            }
            decodeWorkers = new Thread[DecodeWorkerCount];
            for (int i = 0; i < decodeWorkers.Length; i++) {
                // Copied on each iteration so each closure keeps its own index.
                int workerIndex = i + 1;
                decodeWorkers[i] = new Thread(delegate() { DecodeLoop(generation, workerIndex); });
                decodeWorkers[i].IsBackground = true;
                decodeWorkers[i].Name = "CynoVik Receive Decode " + workerIndex;
                decodeWorkers[i].Start();
            }
            playbackWorker = new Thread(delegate() { MixLoop(generation); });
            playbackWorker.IsBackground = true;
            playbackWorker.Name = "CynoVik Receive Mixer";
            playbackWorker.Start();
            CrashLog.Info("Receive mixer started. DecodeWorkers=" + DecodeWorkerCount);
        }

        /// <summary>
        /// Returns false without queuing when not running, when the key is empty, or when the bytes
        /// are not a server envelope of the configured kind; true means queued, not decoded.
        /// </summary>
        public bool EnqueuePacket(string streamKey, byte[] packet, int volumePercent, ChannelOutputMode outputMode) {
            if (!running || string.IsNullOrEmpty(streamKey) || !(pcm ? PcmAudioPacket.IsServerEnvelope(packet) : OpusAudioPacket.IsServerEnvelope(packet))) return false;
            // The first envelope byte is used as the net id for priority ducking.
            int netId = packet[0];
            long accepted = Interlocked.Increment(ref acceptedPackets);
            DateTime now = DateTime.UtcNow;
            lock (sync) {
                StreamQueue queue;
                if (!streams.TryGetValue(streamKey, out queue)) {
                    if (streams.Count >= MaxStreams) DropOldestStream();
                    queue = new StreamQueue(streamKey, MinInitialBufferFrames, pcm ? (IVoiceDecoder)new PcmAudioDecoder() : new OpusAudioDecoder());
                    streams[streamKey] = queue;
                }
                queue.LastSeenUtc = now;
                // Marks the stream as talking before its packet is even decoded.
                queue.ActiveUntilUtc = now.AddMilliseconds(RecentTalkerMs);
                // The drop happens before this packet is queued; the arriving stream loses its own
                // oldest pending packet first.
                if (totalPendingPackets >= MaxPendingPackets) {
                    DropOnePendingPacket(queue);
                }
                queue.PendingPackets.Enqueue(new IncomingPacket {
                    StreamKey = streamKey,
                    Packet = packet,
                    NetId = netId,
                    VolumePercent = volumePercent,
                    OutputMode = outputMode
                });
                totalPendingPackets++;
                // Only a stream not already scheduled is queued, which keeps one entry per stream.
                if (!queue.DecodeScheduled) {
                    queue.DecodeScheduled = true;
                    decodeReadyStreams.Enqueue(queue);
                    decodeSignal.Set();
                }
            }
            // Logs the first accepted packet and every 250th.
            if (accepted == 1 || accepted % 250 == 0) {
                CrashLog.Info(
                    "Receive mixer accepted Opus packet. Accepted=" + accepted +
                    " Stream=" + streamKey +
                    " Volume=" + volumePercent +
                    " Mode=" + outputMode);
            }
            return true;
        }

        public void SetPriorityNet(int netId) {
            lock (sync) {
                // Non-positive ids store 0, which disables ducking; any remaining receive duck is
                // cleared so a newly chosen net does not inherit it.
                priorityNetId = netId > 0 ? netId : 0;
                priorityReceiveDuckUntilUtc = DateTime.MinValue;
            }
            playbackSignal.Set();
        }

        public void SetLocalPriorityTransmitActive(bool active) {
            lock (sync) {
                localPriorityTransmitActive = active;
            }
            playbackSignal.Set();
        }

        public void SetPriorityAttenuationPercent(int percent) {
            lock (sync) {
                priorityAttenuationPercent = Math.Max(0, Math.Min(100, percent));
            }
            playbackSignal.Set();
        }

        public void ConfigureStatic(bool enabled, int volumePercent, string soundId) {
            // The sound is loaded outside the lock. Static stays disabled if the volume is 0 or
            // the sound is missing or empty.
            string normalizedSoundId = StaticSoundLibrary.NormalizeSoundId(soundId);
            byte[] pcm = enabled && volumePercent > 0
                ? StaticSoundLibrary.LoadMonoPcm48(normalizedSoundId)
                : null;
            lock (sync) {
                staticEnabled = enabled && volumePercent > 0 && pcm != null && pcm.Length > 0;
                staticVolumePercent = Math.Max(0, Math.Min(100, volumePercent));
                // Playback position is kept when only the volume or enabled flag changes, and
                // restarts for a different sound, compared case-insensitively.
                if (!string.Equals(staticSoundId, normalizedSoundId, StringComparison.OrdinalIgnoreCase)) {
                    staticSampleOffset = 0;
                }
                staticSoundId = normalizedSoundId;
                staticMonoPcm = staticEnabled ? pcm : null;
            }
            CrashLog.Info("Receive static configured. Enabled=" + staticEnabled + " Volume=" + staticVolumePercent + " Sound=" + normalizedSoundId);
            playbackSignal.Set();
        }

        public void Stop() {
            // Bumping the generation under the lock makes every worker and the mix loop exit at
            // its next check; Stop does not wait for them.
            lock (sync) {
                running = false;
                mixGeneration++;
            }
            // Sets once per worker; the 10 ms wait timeouts cover any worker that a Set does not
            // reach.
            for (int i = 0; i < DecodeWorkerCount; i++) decodeSignal.Set();
            playbackSignal.Set();
            decodeWorkers = null;
            playbackWorker = null;
            // Returns every queued frame buffer to the pool and forgets all streams, so a later
            // Start creates fresh decoders.
            lock (sync) {
                foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                    ReleaseStreamResources(pair.Value);
                }
                streams.Clear();
                decodeReadyStreams.Clear();
                totalPendingPackets = 0;
            }
            CrashLog.Info(
                "Receive mixer stopped. Accepted=" + Interlocked.Read(ref acceptedPackets) +
                " Decoded=" + Interlocked.Read(ref decodedFrames) +
                " Played=" + Interlocked.Read(ref playedFrames) +
                " OutputDrops=" + Interlocked.Read(ref outputDropFrames) +
                " IncomingDrops=" + droppedIncomingPackets +
                " StreamDrops=" + droppedFrames);
        }

        public void Dispose() {
            Stop();
        }

        /// <summary>
        /// Each worker repeatedly takes one ready stream, decodes a burst from it and wakes the mix
        /// thread if anything was processed. With nothing ready, it sleeps up to 10 ms or until
        /// EnqueuePacket signals.
        /// </summary>
        private void DecodeLoop(int generation, int workerIndex) {
            try {
                while (IsMixGenerationCurrent(generation)) {
                    StreamQueue queue = TakeReadyStream(generation);
                    if (queue == null) {
                        decodeSignal.WaitOne(10);
                        continue;
                    }
                    int decoded = DecodeStreamQueue(queue, generation);
                    if (decoded > 0) playbackSignal.Set();
                }
            } catch (Exception ex) {
                // An exception that escapes the loop is logged and ends only this worker;
                // per-packet decode failures are caught earlier, in ProcessIncomingPacket.
                CrashLog.Write(ex);
            }
        }

        private void MixLoop(int generation) {
            try {
                // 20 ms expressed in Stopwatch ticks.
                long frameTicks = Stopwatch.Frequency * 20 / 1000;
                long nextTick = Stopwatch.GetTimestamp();
                while (IsMixGenerationCurrent(generation)) {
                    if (!HasPlayableFrames()) {
                        // While nothing is ready the schedule is reset, so the first frame after
                        // silence plays at once instead of being delayed or rushed.
                        playbackSignal.WaitOne(10);
                        nextTick = Stopwatch.GetTimestamp();
                        continue;
                    }
                    long now = Stopwatch.GetTimestamp();
                    // Waits of 1 ms or less are skipped, letting a frame go out slightly early.
                    // Longer waits are capped at 10 ms and then re-checked, so new streams and
                    // setting changes are seen promptly.
                    if (now < nextTick) {
                        int waitMs = (int)((nextTick - now) * 1000 / Stopwatch.Frequency);
                        if (waitMs > 1) {
                            playbackSignal.WaitOne(Math.Min(waitMs, 10));
                            continue;
                        }
                    }
                    // One frame is taken from each ready stream per tick even when the player
                    // refuses it, so a refusing output drops audio instead of backing up the
                    // stream queues.
                    byte[] mixed = NextMixedFrame();
                    if (mixed != null) {
                        try {
                            if (player.PlayStereoFrame(mixed)) {
                                long played = Interlocked.Increment(ref playedFrames);
                                if (played == 1 || played % 250 == 0) {
                                    CrashLog.Info("Receive mixer queued output frame. Played=" + played + " " + player.Diagnostics);
                                }
                            } else {
                                long drops = Interlocked.Increment(ref outputDropFrames);
                                if (drops == 1 || drops % 100 == 0) {
                                    CrashLog.Info("Receive mixer output frame dropped. OutputDrops=" + drops + " " + player.Diagnostics);
                                }
                            }
                        } finally {
                            // The mixed buffer goes back to the pool right after PlayStereoFrame
                            // returns and is reused for later frames.
                            ReturnStereoBuffer(mixed);
                        }
                    }
                    // Advancing from the previous deadline rather than from now keeps the average
                    // at one frame per 20 ms. When more than four frames (80 ms) behind, the
                    // schedule jumps to now plus 20 ms instead of mixing a burst of catch-up
                    // frames.
                    nextTick += frameTicks;
                    long afterNow = Stopwatch.GetTimestamp();
                    if (afterNow - nextTick > frameTicks * 4) {
                        nextTick = afterNow + frameTicks;
                    }
                }
            } catch (Exception ex) {
                CrashLog.Write(ex);
            }
        }

        private bool IsMixGenerationCurrent(int generation) {
            lock (sync) {
                return running && generation == mixGeneration;
            }
        }

        /// <summary>
        /// Skips entries for streams removed or replaced since they were queued, clearing their
        /// flag. The returned stream keeps its flag set, so no other worker takes it.
        /// </summary>
        private StreamQueue TakeReadyStream(int generation) {
            lock (sync) {
                if (!running || generation != mixGeneration) return null;
                while (decodeReadyStreams.Count > 0) {
                    StreamQueue queue = decodeReadyStreams.Dequeue();
                    StreamQueue current;
                    if (streams.TryGetValue(queue.StreamKey, out current) && ReferenceEquals(current, queue)) {
                        return queue;
                    }
                    queue.DecodeScheduled = false;
                }
                return null;
            }
        }

        /// <summary>
        /// Dequeues under the lock but decodes outside it, so arrival and mixing are not blocked by
        /// decoding. The returned count includes packets that were dropped as stale or failed to
        /// decode.
        /// </summary>
        private int DecodeStreamQueue(StreamQueue queue, int generation) {
            int decodedPackets = 0;
            for (int burst = 0; burst < MaxPacketsPerStreamBurst && IsMixGenerationCurrent(generation); burst++) {
                IncomingPacket packet;
                lock (sync) {
                    StreamQueue current;
                    // The stream may have been evicted, expired or cleared by Stop between
                    // packets; the worker then lets it go.
                    if (!streams.TryGetValue(queue.StreamKey, out current) || !ReferenceEquals(current, queue)) {
                        queue.DecodeScheduled = false;
                        return decodedPackets;
                    }
                    if (queue.PendingPackets.Count == 0) {
                        queue.DecodeScheduled = false;
                        return decodedPackets;
                    }
                    packet = queue.PendingPackets.Dequeue();
                    totalPendingPackets = Math.Max(0, totalPendingPackets - 1);
                }
                ProcessIncomingPacket(packet, queue);
                decodedPackets++;
            }
            // After a full burst the stream goes to the back of the ready queue if packets remain,
            // so workers rotate between busy streams.
            lock (sync) {
                StreamQueue current;
                if (!running || generation != mixGeneration || !streams.TryGetValue(queue.StreamKey, out current) || !ReferenceEquals(current, queue)) {
                    queue.DecodeScheduled = false;
                } else if (queue.PendingPackets.Count > 0) {
                    decodeReadyStreams.Enqueue(queue);
                    decodeSignal.Set();
                } else {
                    queue.DecodeScheduled = false;
                }
            }
            return decodedPackets;
        }

        /// <summary>
        /// Runs in three phases. Under the lock it checks the stream and compares sequence numbers.
        /// Outside the lock it runs the decoder for any concealment frames and for the packet.
        /// Under the lock again it queues the frames only if the key still maps to this same queue;
        /// otherwise their buffers go back to the pool.
        /// </summary>
        private void ProcessIncomingPacket(IncomingPacket packet, StreamQueue queue) {
            List<DecodedFrame> decodedForQueue = null;
            try {
                ushort sequence;
                int missing = 0;
                lock (sync) {
                    if (!running) return;
                    // A priority-net packet extends receive ducking even if its stream turns out
                    // to be gone or the packet is stale.
                    if (priorityNetId > 0 && packet.NetId == priorityNetId) {
                        priorityReceiveDuckUntilUtc = DateTime.UtcNow.AddMilliseconds(350);
                    }
                    StreamQueue current;
                    if (!streams.TryGetValue(packet.StreamKey, out current) || !ReferenceEquals(current, queue)) return;
                    queue.LastSeenUtc = DateTime.UtcNow;
                    queue.ActiveUntilUtc = queue.LastSeenUtc.AddMilliseconds(RecentTalkerMs);
                    sequence = pcm ? PcmAudioPacket.ServerSequence(packet.Packet) : OpusAudioPacket.ServerSequence(packet.Packet);
                    if (queue.HasSequence) {
                        // Example: expecting 7 and receiving 9 gives gap 2, one concealment frame
                        // each for 7 and 8. Receiving 7 gives 0, and receiving 5 gives -1.
                        int gap = SequenceGap(queue.NextSequence, sequence);
                        if (gap < 0) {
                            // A backward jump from above 64 to below 64 is taken as the sender
                            // restarting its count. Queued frames are discarded, buffering starts
                            // over at two frames, and this packet is then decoded without
                            // concealment.
                            if (LooksLikeSequenceReset(queue.NextSequence, sequence)) {
                                CrashLog.Info(
                                    "Receive mixer stream sequence reset. Stream=" + packet.StreamKey +
                                    " Expected=" + queue.NextSequence +
                                    " Actual=" + sequence);
                                ResetStreamQueue(queue);
                            } else {
                                // Any other backward number, including one 32768 or more ahead, is
                                // dropped as stale, and NextSequence stays unchanged.
                                queue.StalePackets++;
                                if (queue.StalePackets == 1 || queue.StalePackets % 50 == 0) {
                                    CrashLog.Info(
                                        "Receive mixer ignored stale Opus packet. Stream=" + packet.StreamKey +
                                        " Expected=" + queue.NextSequence +
                                        " Actual=" + sequence +
                                        " StalePackets=" + queue.StalePackets);
                                }
                                return;
                            }
                        } else {
                            queue.StalePackets = 0;
                        }
                        // A gap of 10 conceals only 4 frames; on a stream's first packet, or after
                        // a reset, missing stays 0.
                        missing = Math.Max(0, Math.Min(gap, MaxConcealmentFrames));
                    }
                }
                decodedForQueue = new List<DecodedFrame>(missing + 1);
                int audioFrames = 0;
                for (int i = 0; i < missing; i++) {
                    byte[] lost = queue.Decoder.ReadLostFrame();
                    if (lost.Length > 0) {
                        decodedForQueue.Add(BuildDecodedFrame(lost, packet.NetId, packet.VolumePercent, packet.OutputMode));
                        audioFrames++;
                    }
                }
                bool decodedOpus = false;
                // Runs without the lock; only the worker that holds this stream touches its
                // decoder.
                byte[] decoded = queue.Decoder.ReadServerEnvelope(packet.Packet);
                if (decoded.Length > 0) {
                    decodedForQueue.Add(BuildDecodedFrame(decoded, packet.NetId, packet.VolumePercent, packet.OutputMode));
                    decodedOpus = true;
                }
                lock (sync) {
                    if (!running) {
                        ReleaseDecodedFrames(decodedForQueue);
                        decodedForQueue = null;
                        return;
                    }
                    StreamQueue current;
                    // The stream was removed or replaced while decoding ran, so the frames are not
                    // queued to a stale object.
                    if (!streams.TryGetValue(packet.StreamKey, out current) || !ReferenceEquals(current, queue)) {
                        ReleaseDecodedFrames(decodedForQueue);
                        decodedForQueue = null;
                        return;
                    }
                    foreach (DecodedFrame frame in decodedForQueue) {
                        EnqueueDecodedFrame(queue, frame);
                    }
                    decodedForQueue = null;
                    for (int i = 0; i < audioFrames; i++) {
                        concealedFrames++;
                        if (concealedFrames == 1 || concealedFrames % 100 == 0) {
                            CrashLog.Info("Receive mixer inserted Opus concealment frame. ConcealedFrames=" + concealedFrames);
                        }
                    }
                    if (decodedOpus) {
                        long count = Interlocked.Increment(ref decodedFrames);
                        if (count == 1 || count % 250 == 0) {
                            CrashLog.Info("Receive mixer decoded Opus frame. Decoded=" + count + " Stream=" + packet.StreamKey);
                        }
                    }
                    // NextSequence advances only after the frames are queued, and the ushort cast
                    // wraps 65535 to 0.
                    queue.HasSequence = true;
                    queue.NextSequence = (ushort)(sequence + 1);
                    queue.LastSeenUtc = DateTime.UtcNow;
                }
            } catch (Exception ex) {
                // A decode exception discards any frames built for this packet and leaves the
                // sequence state unchanged, so the next packet is compared against the same
                // expected number.
                ReleaseDecodedFrames(decodedForQueue);
                decodeErrors++;
                if (decodeErrors == 1 || decodeErrors % 50 == 0) {
                    CrashLog.Info("Receive mixer decode failed. DecodeErrors=" + decodeErrors + " Reason=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Volume and output mode are baked in here, at decode time, so a later change affects only
        /// packets decoded afterwards.
        /// </summary>
        private DecodedFrame BuildDecodedFrame(byte[] monoPcm, int netId, int volumePercent, ChannelOutputMode outputMode) {
            return new DecodedFrame {
                NetId = netId,
                VolumePercent = volumePercent,
                OutputMode = outputMode,
                StereoPcm = ToStereoFrame(monoPcm, volumePercent, outputMode)
            };
        }

        /// <summary>
        /// Called under sync. A full queue loses its oldest frame, which bounds latency when a
        /// stream arrives faster than it plays.
        /// </summary>
        private void EnqueueDecodedFrame(StreamQueue queue, DecodedFrame frame) {
            if (queue.Frames.Count >= MaxFramesPerStream) {
                ReturnStereoBuffer(queue.Frames.Dequeue().StereoPcm);
                droppedFrames++;
                if (droppedFrames == 1 || droppedFrames % 100 == 0) {
                    CrashLog.Info("Receive mixer stream queue full. DroppedFrames=" + droppedFrames + " Streams=" + streams.Count);
                }
            }
            queue.Frames.Enqueue(frame);
        }

        /// <summary>
        /// Called under sync when the pending total is at its cap. It prefers the oldest pending
        /// packet of the arriving stream; otherwise it takes one from the first stream the
        /// dictionary yields that has any pending. With nothing pending anywhere, nothing is
        /// dropped.
        /// </summary>
        private void DropOnePendingPacket(StreamQueue preferredQueue) {
            StreamQueue target = preferredQueue != null && preferredQueue.PendingPackets.Count > 0
                ? preferredQueue
                : null;
            if (target == null) {
                foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                    if (pair.Value.PendingPackets.Count > 0) {
                        target = pair.Value;
                        break;
                    }
                }
            }
            if (target == null || target.PendingPackets.Count == 0) return;
            target.PendingPackets.Dequeue();
            totalPendingPackets = Math.Max(0, totalPendingPackets - 1);
            droppedIncomingPackets++;
            if (droppedIncomingPackets == 1 || droppedIncomingPackets % 100 == 0) {
                CrashLog.Info("Receive mixer pending decode queue full. DroppedPackets=" + droppedIncomingPackets + " Pending=" + totalPendingPackets);
            }
        }

        /// <summary>
        /// Called for each frame a stream plays. Example: a stream at target 4 drops to 3 after 250
        /// played frames in a row without an underrun, and never goes below 2.
        /// </summary>
        private void RegisterStablePlayback(StreamQueue queue) {
            queue.UnderrunFrames = 0;
            queue.StableFrames++;
            if (queue.TargetBufferFrames > MinInitialBufferFrames && queue.StableFrames >= StableShrinkFrames) {
                queue.TargetBufferFrames--;
                queue.StableFrames = 0;
                CrashLog.Info("Receive mixer adaptive jitter decreased. Stream=" + queue.StreamKey + " TargetFrames=" + queue.TargetBufferFrames);
            }
        }

        /// <summary>
        /// Called when a started, still-talking stream has no frame for this tick. Clearing Started
        /// makes the stream rebuffer to its target before playing again. The target grows by one
        /// when UnderrunFrames is 1 or a multiple of 3, up to 8.
        /// </summary>
        private void RegisterAdaptiveUnderrun(StreamQueue queue) {
            queue.Started = false;
            queue.StableFrames = 0;
            queue.UnderrunFrames++;
            if (queue.TargetBufferFrames < MaxAdaptiveBufferFrames && (queue.UnderrunFrames == 1 || queue.UnderrunFrames % 3 == 0)) {
                queue.TargetBufferFrames++;
                adaptiveJitterEvents++;
                if (adaptiveJitterEvents == 1 || adaptiveJitterEvents % 25 == 0) {
                    CrashLog.Info("Receive mixer adaptive jitter increased. Stream=" + queue.StreamKey + " TargetFrames=" + queue.TargetBufferFrames + " Events=" + adaptiveJitterEvents);
                }
            }
        }

        /// <summary>
        /// Called under sync. It removes the stream's pending packets from the shared total and
        /// returns its frame buffers to the pool; the decoder is not touched.
        /// </summary>
        private void ReleaseStreamResources(StreamQueue queue) {
            if (queue == null) return;
            totalPendingPackets = Math.Max(0, totalPendingPackets - queue.PendingPackets.Count);
            queue.PendingPackets.Clear();
            ReleaseQueuedFrames(queue);
            queue.DecodeScheduled = false;
        }

        private void ReleaseQueuedFrames(StreamQueue queue) {
            if (queue == null) return;
            while (queue.Frames.Count > 0) {
                ReturnStereoBuffer(queue.Frames.Dequeue().StereoPcm);
            }
        }

        /// <summary>
        /// Used when decoded frames are not queued; nulling StereoPcm keeps the same buffer from
        /// being returned twice.
        /// </summary>
        private void ReleaseDecodedFrames(List<DecodedFrame> frames) {
            if (frames == null) return;
            foreach (DecodedFrame frame in frames) {
                if (frame == null) continue;
                ReturnStereoBuffer(frame.StereoPcm);
                frame.StereoPcm = null;
            }
        }

        /// <summary>
        /// Pooled buffers keep their old contents, so callers clear them or overwrite every byte.
        /// An empty pool allocates a new array.
        /// </summary>
        private byte[] RentStereoBuffer() {
            lock (stereoBufferPool) {
                if (stereoBufferPool.Count > 0) return stereoBufferPool.Pop();
            }
            return new byte[StereoFrameBytes];
        }

        private void ReturnStereoBuffer(byte[] buffer) {
            // Buffers of any other length are ignored, and once 512 are pooled, further returns
            // are left to the garbage collector.
            if (buffer == null || buffer.Length != StereoFrameBytes) return;
            lock (stereoBufferPool) {
                if (stereoBufferPool.Count < MaxPooledStereoBuffers) stereoBufferPool.Push(buffer);
            }
        }

        private int[] RentSampleBuffer() {
            lock (sampleBufferPool) {
                if (sampleBufferPool.Count > 0) return sampleBufferPool.Pop();
            }
            // Holds 1920 int sums, one per interleaved sample; as with the stereo pool, reused
            // contents are stale.
            return new int[FrameSamples * 2];
        }

        private void ReturnSampleBuffer(int[] buffer) {
            if (buffer == null || buffer.Length != FrameSamples * 2) return;
            lock (sampleBufferPool) {
                if (sampleBufferPool.Count < MaxPooledSampleBuffers) sampleBufferPool.Push(buffer);
            }
        }

        /// <summary>
        /// Under the lock it takes one frame from each ready stream, updates jitter state, removes
        /// idle streams and, when voice is present, cuts the next static frame. Mixing then runs
        /// outside the lock on a snapshot of the priority settings. Returns null when no stream is
        /// ready; otherwise it returns a pooled buffer that the caller gives back.
        /// </summary>
        private byte[] NextMixedFrame() {
            List<DecodedFrame> active = new List<DecodedFrame>();
            byte[] staticFrame = null;
            int priorityNet;
            int attenuationPercent;
            bool localDuck;
            bool receiveDuck;
            lock (sync) {
                DateTime now = DateTime.UtcNow;
                priorityNet = priorityNetId;
                attenuationPercent = priorityAttenuationPercent;
                localDuck = localPriorityTransmitActive;
                receiveDuck = priorityReceiveDuckUntilUtc > now;
                DateTime removeBefore = now.AddMilliseconds(-IdleStreamMs);
                List<string> remove = new List<string>();
                foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                    StreamQueue queue = pair.Value;
                    // A stream is ready once it has started or holds TargetBufferFrames;
                    // HasPlayableFrames uses the same test.
                    if (queue.Frames.Count > 0 && (queue.Started || queue.Frames.Count >= queue.TargetBufferFrames)) {
                        queue.Started = true;
                        active.Add(queue.Frames.Dequeue());
                        queue.LastSeenUtc = now;
                        RegisterStablePlayback(queue);
                    } else if (queue.Started && queue.Frames.Count == 0 && queue.ActiveUntilUtc > now) {
                        RegisterAdaptiveUnderrun(queue);
                    } else if (queue.LastSeenUtc < removeBefore) {
                        remove.Add(pair.Key);
                    }
                }
                foreach (string key in remove) {
                    StreamQueue queue;
                    if (streams.TryGetValue(key, out queue)) {
                        ReleaseStreamResources(queue);
                        streams.Remove(key);
                    }
                }
                // Static is produced only while voice plays, so its position does not advance
                // during silence.
                if (active.Count > 0) staticFrame = NextStaticFrameLocked(active);
                if (active.Count == 0) {
                    return null;
                }
            }
            // Non-priority voices are ducked when a priority net is set and one of these holds: a
            // frame from it is in this mix, it sent a packet within the last 350 ms, or the local
            // priority transmit flag is on.
            bool priorityDucking = priorityNet > 0 && (receiveDuck || active.Exists(delegate(DecodedFrame frame) { return frame.NetId == priorityNet; }));
            bool duckNonPriority = priorityNet > 0 && (priorityDucking || localDuck);
            byte[] mixed = RentStereoBuffer();
            try {
                MixLevelStats stats;
                if (active.Count == 1) {
                    DecodedFrame solo = active[0];
                    // With one talker nothing beyond ducking is applied, since ToStereoFrame
                    // already soft-limited the samples.
                    int gain = duckNonPriority && solo.NetId != priorityNet ? attenuationPercent : 100;
                    CopyFrameWithGain(solo.StereoPcm, mixed, gain);
                    stats = new MixLevelStats {
                        FrameCount = 1,
                        DuckedFrames = duckNonPriority && solo.NetId != priorityNet ? 1 : 0,
                        AttenuationPercent = gain,
                        PreMixGainPercent = 100,
                        MakeupPercent = 100,
                        LimiterPercent = 100
                    };
                } else {
                    MixFrames(active, mixed, duckNonPriority, priorityNet, attenuationPercent, out stats);
                }
                if (staticFrame != null) {
                    AddFrameInPlace(mixed, staticFrame);
                }
                LogLoudnessControl(stats, duckNonPriority);
                return mixed;
            } catch {
                ReturnStereoBuffer(mixed);
                throw;
            } finally {
                // Voice and static buffers return to the pool whether mixing succeeded or not;
                // only the mixed buffer outlives this call.
                foreach (DecodedFrame frame in active) {
                    ReturnStereoBuffer(frame.StereoPcm);
                    frame.StereoPcm = null;
                }
                ReturnStereoBuffer(staticFrame);
            }
        }

        /// <summary>
        /// Also expires idle streams and logs each one, so streams are cleared during silence, when
        /// NextMixedFrame is not being called.
        /// </summary>
        private bool HasPlayableFrames() {
            lock (sync) {
                RemoveExpiredStreams();
                foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                    StreamQueue queue = pair.Value;
                    if (queue.Frames.Count > 0 && (queue.Started || queue.Frames.Count >= queue.TargetBufferFrames)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called under sync. Unlike NextMixedFrame, it removes every stream past the idle limit,
        /// including one still holding a few unplayed frames.
        /// </summary>
        private void RemoveExpiredStreams() {
            DateTime removeBefore = DateTime.UtcNow.AddMilliseconds(-IdleStreamMs);
            List<string> remove = new List<string>();
            foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                if (pair.Value.LastSeenUtc < removeBefore) remove.Add(pair.Key);
            }
            foreach (string key in remove) {
                StreamQueue queue;
                if (streams.TryGetValue(key, out queue)) {
                    ReleaseStreamResources(queue);
                    streams.Remove(key);
                }
                CrashLog.Info("Receive mixer expired idle stream. Stream=" + key);
            }
        }

        /// <summary>
        /// Example: expecting 500 and receiving 3 counts as a reset. Expecting 40 and receiving 3
        /// does not, and that packet is treated as stale.
        /// </summary>
        private static bool LooksLikeSequenceReset(ushort expected, ushort actual) {
            return expected > SequenceResetWindow && actual < SequenceResetWindow;
        }

        /// <summary>
        /// Called under sync. Queued frames are dropped and jitter state returns to its starting
        /// values, while the decoder and pending packets are kept.
        /// </summary>
        private void ResetStreamQueue(StreamQueue queue) {
            ReleaseQueuedFrames(queue);
            queue.HasSequence = false;
            queue.NextSequence = 0;
            queue.Started = false;
            queue.TargetBufferFrames = MinInitialBufferFrames;
            queue.StableFrames = 0;
            queue.UnderrunFrames = 0;
            queue.StalePackets = 0;
        }

        /// <summary>
        /// Called under sync before a new stream is added at the cap; the stream with the earliest
        /// LastSeenUtc loses its pending packets and frames.
        /// </summary>
        private void DropOldestStream() {
            string oldestKey = "";
            DateTime oldest = DateTime.MaxValue;
            foreach (KeyValuePair<string, StreamQueue> pair in streams) {
                if (pair.Value.LastSeenUtc < oldest) {
                    oldest = pair.Value.LastSeenUtc;
                    oldestKey = pair.Key;
                }
            }
            if (oldestKey.Length > 0) {
                StreamQueue oldestQueue;
                if (streams.TryGetValue(oldestKey, out oldestQueue)) {
                    ReleaseStreamResources(oldestQueue);
                    streams.Remove(oldestKey);
                }
            }
        }

        /// <summary>
        /// Compares 16-bit numbers modulo 65536. Example: expecting 65535 and receiving 2 gives (2
        /// - 65535) &amp; 0xffff = 3, a forward gap across the wrap. Expecting 10 and receiving 8
        /// gives 65534, which is 32768 or more and so returns -1.
        /// </summary>
        private static int SequenceGap(ushort expected, ushort actual) {
            int gap = (actual - expected) & 0xffff;
            if (gap == 0) return 0;
            if (gap >= 0x8000) return -1;
            return gap;
        }

        /// <summary>
        /// Sums all frames sample by sample into int accumulators, applying ducking and the
        /// talker-count pre-gain to each source first, then levels the whole frame by its peak.
        /// Makeup gain is ruled out when any talker's volume is below 95 percent or any frame is
        /// ducked.
        /// </summary>
        private void MixFrames(List<DecodedFrame> frames, byte[] mixed, bool duckNonPriority, int priorityNet, int attenuationPercent, out MixLevelStats stats) {
            int[] mix = RentSampleBuffer();
            int safePercent = Math.Max(0, Math.Min(100, attenuationPercent));
            int preGainPercent = MultiTalkerPreMixGainPercent(frames.Count);
            int peak = 0;
            int sampleCount = 0;
            int duckedFrames = 0;
            bool allowMakeupGain = true;
            int index;
            for (index = 0; index < frames.Count; index++) {
                if (duckNonPriority && frames[index].NetId != priorityNet) duckedFrames++;
                if (frames[index].VolumePercent < 95) allowMakeupGain = false;
            }
            if (duckedFrames > 0) allowMakeupGain = false;
            stats = new MixLevelStats {
                FrameCount = frames.Count,
                PreMixGainPercent = preGainPercent,
                DuckedFrames = duckedFrames,
                AttenuationPercent = safePercent,
                MakeupPercent = 100,
                LimiterPercent = 100
            };
            try {
                // Walks all 1920 interleaved samples, so every entry of the reused sum buffer is
                // overwritten. Int sums cannot overflow: 24 streams of at most 32768 in magnitude
                // stay far inside int range.
                for (int byteIndex = 0; byteIndex < StereoFrameBytes; byteIndex += 2) {
                    int sum = 0;
                    foreach (DecodedFrame frame in frames) {
                        byte[] source = frame.StereoPcm;
                        if (source == null || byteIndex + 1 >= source.Length) continue;
                        // The little-endian byte pair is rebuilt and sign-extended through the
                        // short cast.
                        int sample = (short)(source[byteIndex] | (source[byteIndex + 1] << 8));
                        // Example: a ducked sample of 10000 at 35 percent becomes 3500, and then
                        // 3290 with three talkers (94 percent pre-gain).
                        if (duckNonPriority && frame.NetId != priorityNet) sample = sample * safePercent / 100;
                        sample = sample * preGainPercent / 100;
                        sum += sample;
                    }
                    mix[sampleCount++] = sum;
                    int absolute = sum == int.MinValue ? int.MaxValue : Math.Abs(sum);
                    if (absolute > peak) peak = absolute;
                }
                stats.PrePeak = peak;
                WriteLeveledSamples(mixed, mix, peak, frames.Count, allowMakeupGain, out stats.MakeupPercent, out stats.LimiterPercent);
            } finally {
                ReturnSampleBuffer(mix);
            }
        }

        /// <summary>
        /// Two talkers keep full level, and three to five step down by 6 percent each. For six or
        /// more, 110 / sqrt(n) is below 72 (six gives about 44.9), so the clamp returns 72.
        /// </summary>
        private static int MultiTalkerPreMixGainPercent(int frameCount) {
            if (frameCount <= 1) return 100;
            if (frameCount == 2) return 100;
            if (frameCount == 3) return 94;
            if (frameCount == 4) return 88;
            if (frameCount == 5) return 82;
            double gain = 110.0 / Math.Sqrt(frameCount);
            return Math.Max(72, Math.Min(82, (int)Math.Round(gain)));
        }

        /// <summary>
        /// Adds static onto the mixed voice frame and passes the sum through the limiter alone,
        /// since frameCount 1 and false both rule out makeup gain.
        /// </summary>
        private void AddFrameInPlace(byte[] primary, byte[] secondary) {
            if (primary == null || secondary == null || secondary.Length == 0) return;
            int count = Math.Min(primary.Length, secondary.Length);
            int[] sums = RentSampleBuffer();
            Array.Clear(sums, 0, sums.Length);
            int peak = 0;
            int sumCount = 0;
            try {
                for (int i = 0; i + 1 < count; i += 2) {
                    int a = (short)(primary[i] | (primary[i + 1] << 8));
                    int b = (short)(secondary[i] | (secondary[i + 1] << 8));
                    int sum = a + b;
                    sums[sumCount++] = sum;
                    int absolute = sum == int.MinValue ? int.MaxValue : Math.Abs(sum);
                    if (absolute > peak) peak = absolute;
                }
                int ignoredMakeup;
                int ignoredLimiter;
                WriteLeveledSamples(primary, sums, peak, 1, false, out ignoredMakeup, out ignoredLimiter);
            } finally {
                ReturnSampleBuffer(sums);
            }
        }

        /// <summary>
        /// At 100 percent the bytes are copied unchanged; otherwise each sample is scaled and
        /// clamped. Target bytes beyond the source length are zeroed.
        /// </summary>
        private static void CopyFrameWithGain(byte[] source, byte[] target, int percent) {
            if (target == null) return;
            if (source == null) {
                Array.Clear(target, 0, target.Length);
                return;
            }
            int safePercent = Math.Max(0, Math.Min(100, percent));
            if (safePercent == 100) {
                int copyCount = Math.Min(source.Length, target.Length);
                Buffer.BlockCopy(source, 0, target, 0, copyCount);
                if (copyCount < target.Length) Array.Clear(target, copyCount, target.Length - copyCount);
                return;
            }
            int sampleLimit = Math.Min(source.Length, target.Length);
            for (int i = 0; i + 1 < sampleLimit; i += 2) {
                int sample = (short)(source[i] | (source[i + 1] << 8));
                WriteSample(target, i, ClampSample(sample * safePercent / 100));
            }
            if (sampleLimit < target.Length) Array.Clear(target, sampleLimit, target.Length - sampleLimit);
        }

        /// <summary>
        /// Called under sync because it reads the static settings and advances staticSampleOffset.
        /// Static goes only to channels that some active voice uses, so all-left voices get
        /// left-only static. Example: at volume 100 with one talker the gain is 1.00 x 0.22 x 0.85
        /// = 0.187.
        /// </summary>
        private byte[] NextStaticFrameLocked(List<DecodedFrame> activeFrames) {
            if (!staticEnabled || staticMonoPcm == null || staticMonoPcm.Length < 2 || staticVolumePercent <= 0) return null;
            if (activeFrames == null || activeFrames.Count == 0) return null;

            bool needsLeft = false;
            bool needsRight = false;
            foreach (DecodedFrame frame in activeFrames) {
                if (frame == null) continue;
                if (frame.OutputMode != ChannelOutputMode.Right) needsLeft = true;
                if (frame.OutputMode != ChannelOutputMode.Left) needsRight = true;
                if (needsLeft && needsRight) break;
            }
            if (!needsLeft && !needsRight) return null;

            int staticSamples = staticMonoPcm.Length / 2;
            if (staticSamples <= 0) return null;

            byte[] target = RentStereoBuffer();
            Array.Clear(target, 0, target.Length);
            float ducking = StaticDuckingPercent(activeFrames.Count) / 100f;
            float gain = Math.Max(0, Math.Min(100, staticVolumePercent)) / 100f * StaticOutputBoost * ducking;
            for (int i = 0; i < FrameSamples; i++) {
                // The static sound loops: the index wraps modulo its sample count, even when the
                // sound is shorter than one frame.
                int sampleIndex = (staticSampleOffset + i) % staticSamples;
                int byteIndex = sampleIndex * 2;
                short sample = (short)(staticMonoPcm[byteIndex] | (staticMonoPcm[byteIndex + 1] << 8));
                short scaled = SoftLimitSample((int)(sample * gain));
                // Byte offset i * 4 is the left sample of stereo pair i, and i * 4 + 2 is the
                // right one.
                if (needsLeft) WriteSample(target, i * 4, scaled);
                if (needsRight) WriteSample(target, i * 4 + 2, scaled);
            }
            staticSampleOffset = (staticSampleOffset + FrameSamples) % staticSamples;
            return target;
        }

        /// <summary>
        /// Static is pushed further down as more talkers play: 85, 45, 20 and then 8 percent.
        /// </summary>
        private static int StaticDuckingPercent(int activeVoiceFrames) {
            if (activeVoiceFrames <= 1) return 85;
            if (activeVoiceFrames == 2) return 45;
            if (activeVoiceFrames == 3) return 20;
            return 8;
        }

        /// <summary>
        /// Picks one scale for the whole frame. A peak above 30000 is brought down to exactly 30000
        /// and reported in limiterPercent. Otherwise, when allowed and with two or more frames, a
        /// peak below 22500 is raised toward 22500 up to the MaxMakeupScale cap. Example: two
        /// talkers peaking at 15000 call for 1.5 but get 1.18 (Makeup 118); a peak of 50000 gives
        /// scale 0.6 (Limiter 60). Every scaled sample then passes through SoftLimitSample.
        /// </summary>
        private static void WriteLeveledSamples(byte[] target, int[] samples, int peak, int frameCount, bool allowMakeupGain, out int makeupPercent, out int limiterPercent) {
            makeupPercent = 100;
            limiterPercent = 100;
            if (target == null || samples == null) return;
            double scale = 1.0;
            if (peak > LimiterTargetSample) {
                scale = LimiterTargetSample / (double)peak;
                limiterPercent = Math.Max(1, (int)Math.Round(scale * 100.0));
            } else if (allowMakeupGain && frameCount > 1 && peak > 0 && peak < MakeupTargetSample) {
                scale = Math.Min(MaxMakeupScale(frameCount), MakeupTargetSample / (double)peak);
                makeupPercent = Math.Max(100, (int)Math.Round(scale * 100.0));
            }
            // Writes one 16-bit sample per sum into consecutive byte pairs, stopping when either
            // the sum array or the target runs out.
            int sampleCount = Math.Min(samples.Length, target.Length / 2);
            for (int index = 0; index < sampleCount; index++) {
                WriteSample(target, index * 2, SoftLimitSample((int)Math.Round(samples[index] * scale)));
            }
        }

        private static double MaxMakeupScale(int frameCount) {
            if (frameCount <= 1) return 1.0;
            if (frameCount == 2) return 1.18;
            if (frameCount == 3) return 1.26;
            return 1.34;
        }

        private void LogLoudnessControl(MixLevelStats stats, bool priorityDucking) {
            // Plain single-talker frames are skipped. Other frames are logged on the first and
            // every 250th event, and on every frame where the limiter engaged or ducking is on.
            bool interesting = stats.FrameCount > 1 || priorityDucking || stats.MakeupPercent > 100 || stats.LimiterPercent < 100;
            if (!interesting) return;
            long count = Interlocked.Increment(ref loudnessControlFrames);
            if (count != 1 && count % 250 != 0 && stats.LimiterPercent >= 100 && !priorityDucking) return;
            CrashLog.Info(
                "Receive mixer loudness control. Events=" + count +
                " Frames=" + stats.FrameCount +
                " PreMixGain=" + stats.PreMixGainPercent +
                " PrePeak=" + stats.PrePeak +
                " Makeup=" + stats.MakeupPercent +
                " Limiter=" + stats.LimiterPercent +
                " PriorityDucking=" + priorityDucking +
                " DuckedFrames=" + stats.DuckedFrames +
                " Attenuation=" + stats.AttenuationPercent);
        }

        /// <summary>
        /// Turns mono PCM into an interleaved stereo frame, applying volume (clamped to 0..200
        /// percent) times VoiceOutputBoost. Left mode silences the right channel and Right mode the
        /// left; any other mode feeds both. Example: at volume 100 a sample of 20000 becomes about
        /// 31000, which the soft limit brings to roughly 30100. Input shorter than 960 samples
        /// leaves the rest of the frame silent, and samples past 960 are ignored.
        /// </summary>
        private byte[] ToStereoFrame(byte[] monoPcm, int volumePercent, ChannelOutputMode outputMode) {
            byte[] stereo = RentStereoBuffer();
            Array.Clear(stereo, 0, stereo.Length);
            float gain = Math.Max(0, Math.Min(200, volumePercent)) / 100f * VoiceOutputBoost;
            float leftGain = outputMode == ChannelOutputMode.Right ? 0f : gain;
            float rightGain = outputMode == ChannelOutputMode.Left ? 0f : gain;
            int samples = Math.Min(FrameSamples, monoPcm.Length / 2);
            for (int i = 0; i < samples; i++) {
                int sourceIndex = i * 2;
                short sample = (short)(monoPcm[sourceIndex] | (monoPcm[sourceIndex + 1] << 8));
                WriteSample(stereo, i * 4, SoftLimitSample((int)(sample * leftGain)));
                WriteSample(stereo, i * 4 + 2, SoftLimitSample((int)(sample * rightGain)));
            }
            return stereo;
        }

        /// <summary>
        /// Saturates at the 16-bit limits instead of letting the short cast wrap around.
        /// </summary>
        private static short ClampSample(int sample) {
            if (sample > short.MaxValue) return short.MaxValue;
            if (sample < short.MinValue) return short.MinValue;
            return (short)sample;
        }

        /// <summary>
        /// Values within plus or minus 28000 pass unchanged. The excess beyond that is compressed
        /// as e / (1 + e / 7000), which approaches 7000, so outputs bend toward 35000 and are
        /// finally clamped to 32767. Example: 35000 has excess 7000, which compresses to 3500 and
        /// gives 31500.
        /// </summary>
        private static short SoftLimitSample(int sample) {
            if (sample > 28000) {
                int excess = sample - 28000;
                int compressed = 28000 + (int)(excess / (1.0 + excess / 7000.0));
                return ClampSample(compressed);
            }
            if (sample < -28000) {
                int excess = -28000 - sample;
                int compressed = -28000 - (int)(excess / (1.0 + excess / 7000.0));
                return ClampSample(compressed);
            }
            return (short)sample;
        }

        /// <summary>
        /// Stores the sample little-endian at the given byte offset, low byte first.
        /// </summary>
        private static void WriteSample(byte[] target, int index, short sample) {
            target[index] = (byte)(sample & 0xff);
            target[index + 1] = (byte)((sample >> 8) & 0xff);
        }
    }
}
