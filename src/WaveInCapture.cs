using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CynoVik.Client
{
    // Microphone capture through WASAPI, delivering 48 kHz mono 16-bit PCM in 20 ms frames.
    internal sealed class WaveInCapture : IDisposable
    {
        // One open device: the device's own format is buffered, turned into float samples, mixed
        // down to mono, resampled to 48 kHz and turned into 16-bit, then cut into 20 ms frames.
        private sealed class Session
        {
            public WasapiCapture Device;
            public BufferedWaveProvider Buffer;
            public IWaveProvider Mono48;
            public byte[] Frame = new byte[PcmAudioPacket.FrameBytes];
            public int FrameFill;
        }

        private readonly object sync = new object();
        private Session session;
        private int deviceIndex;
        private string deviceName = "";
        private string deviceFormat = "";
        private string lastError = "";
        private long capturedFrames;
        private bool disposed;

        public event Action<byte[]> DataAvailable;

        public bool IsInputAvailable { get { lock (sync) return session != null; } }

        public string Diagnostics
        {
            get
            {
                lock (sync)
                {
                    return "Device=" + deviceIndex + " Name=" + deviceName + " Format=" + deviceFormat + " Open=" + (session != null) +
                        " Frames=" + Interlocked.Read(ref capturedFrames) + (lastError.Length > 0 ? " LastError=" + lastError : "");
                }
            }
        }

        public void Start(int deviceIndex)
        {
            Stop();
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("WaveInCapture");
                this.deviceIndex = deviceIndex;
                try
                {
                    session = Open(deviceIndex);
                    lastError = "";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    throw;
                }
            }
            CrashLog.Info("Capture started. " + Diagnostics);
        }

        public void Stop()
        {
            Session closing;
            lock (sync)
            {
                closing = session;
                session = null;
            }
            // Disposing waits for NAudio's capture thread, so it runs outside the lock the
            // capture callback may be waiting on.
            if (closing != null) closing.Device.Dispose();
        }

        // Reopens the device the last Start asked for; false when it cannot be opened.
        public bool Recover(string reason)
        {
            CrashLog.Info("Capture recovery. Reason=" + reason + " " + Diagnostics);
            try
            {
                Start(deviceIndex);
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Info("Capture recovery failed. Error=" + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            lock (sync) disposed = true;
            Stop();
        }

        private Session Open(int index)
        {
            MMDevice endpoint = AudioDevices.InputDeviceByIndex(index);
            WasapiCapture device = new WasapiCapture(endpoint, true, 20);
            try
            {
                WasapiAudioPolicy.ApplyNonDuckingGameChatCategory(device, "capture");
                WaveFormat format = device.WaveFormat;
                Session created = new Session { Device = device };
                created.Buffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true, ReadFully = false };
                ISampleProvider samples = created.Buffer.ToSampleProvider();
                if (format.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
                else if (format.Channels > 2) samples = new MultiplexingSampleProvider(new[] { samples }, 1);
                if (format.SampleRate != PcmAudioPacket.SampleRate) samples = new WdlResamplingSampleProvider(samples, PcmAudioPacket.SampleRate);
                created.Mono48 = new SampleToWaveProvider16(samples);
                device.DataAvailable += delegate(object sender, WaveInEventArgs e) { OnDeviceData(created, e); };
                device.RecordingStopped += delegate(object sender, StoppedEventArgs e) { OnDeviceStopped(created, e); };
                device.StartRecording();
                deviceName = endpoint.FriendlyName;
                deviceFormat = format.ToString();
                return created;
            }
            catch
            {
                device.Dispose();
                throw;
            }
        }

        private void OnDeviceData(Session source, WaveInEventArgs e)
        {
            try
            {
                source.Buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                int read;
                while ((read = source.Mono48.Read(source.Frame, source.FrameFill, PcmAudioPacket.FrameBytes - source.FrameFill)) > 0)
                {
                    source.FrameFill += read;
                    if (source.FrameFill < PcmAudioPacket.FrameBytes) continue;
                    // Each frame is a new array: the handlers keep or encode it on their own.
                    byte[] frame = source.Frame;
                    source.Frame = new byte[PcmAudioPacket.FrameBytes];
                    source.FrameFill = 0;
                    Interlocked.Increment(ref capturedFrames);
                    Action<byte[]> handler = DataAvailable;
                    if (handler != null) handler(frame);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        private void OnDeviceStopped(Session source, StoppedEventArgs e)
        {
            if (e.Exception == null) return;
            // A device that fails while recording (unplugged, disabled) leaves the input
            // unavailable until Recover or Start opens it again.
            lock (sync)
            {
                lastError = e.Exception.Message;
                if (ReferenceEquals(session, source)) session = null;
            }
            CrashLog.Info("Capture device stopped. Error=" + e.Exception.Message);
            ThreadPool.QueueUserWorkItem(delegate { try { source.Device.Dispose(); } catch { } });
        }
    }
}
