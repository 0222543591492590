/*
 * Manages the WAV files offered as receive static. The built-in sound is copied out of embedded
 * resources into a per-user Static folder, and every WAV in that folder becomes a selectable
 * option. A chosen file is decoded into mono 16-bit little-endian PCM at
 * PcmAudioPacket.SampleRate. Options and LoadMonoPcm48 both call EnsureFiles first, so a deleted
 * built-in reappears, and DirectoryPath recreates the folder on every access. Sound ids are bare
 * file names inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CynoVik.Client
{
    /// <summary>
    /// One selectable sound. Id is the file name with its extension, Label is the name without it,
    /// and PathOnDisk is the full path; ToString returns Label so list controls show it.
    /// </summary>
    internal sealed class StaticSoundOption
    {
        public readonly string Id;
        public readonly string Label;
        public readonly string PathOnDisk;

        public StaticSoundOption(string id, string label, string pathOnDisk)
        {
            Id = id;
            Label = label;
            PathOnDisk = pathOnDisk;
        }

        public override string ToString()
        {
            return Label;
        }
    }

    // Receive static sounds are WAV files in one static folder in %APPDATA%, beside the chirps
    // folder; the built-ins are extracted there from the assembly resources.
    internal static class StaticSoundLibrary
    {
        /// <summary>
        /// Ids keep the extension, so this matches the id built from the extracted file.
        /// </summary>
        public const string DefaultSoundId = "UHF_NOISE.wav";

        /// <summary>
        /// The resource name for a built-in is this prefix plus its file name.
        /// </summary>
        private const string ResourcePrefix = "CynoVik.Static.";

        private static readonly string[] BuiltIns = new string[] { DefaultSoundId };

        public static string DirectoryPath
        {
            get
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ClientFlavor.ConfigRootFolder,
                    "Static");
                // Created on every read of the property, so callers never find the folder missing.
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        public static string NormalizeSoundId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultSoundId;
            // Only the file-name part is kept: "..\sub\hiss.wav" becomes "hiss.wav", so ids always
            // name a file directly in the Static folder.
            string fileName = Path.GetFileName(value.Trim());
            // A value ending in a directory separator has no file name and falls back to the
            // default.
            return fileName.Length == 0 ? DefaultSoundId : fileName;
        }

        public static void EnsureFiles()
        {
            foreach (string fileName in BuiltIns)
            {
                string path = Path.Combine(DirectoryPath, fileName);
                try
                {
                    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + fileName))
                    {
                        // A built-in without an embedded resource is skipped.
                        if (input == null)
                            continue;
                        // The existing file is kept when its size matches the resource; a file of
                        // any other size is overwritten.
                        if (File.Exists(path) && new FileInfo(path).Length == input.Length)
                            continue;
                        using (FileStream output = File.Create(path))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and the loop moves on.
                    CrashLog.Write(ex);
                }
            }
        }

        public static List<StaticSoundOption> Options()
        {
            EnsureFiles();
            List<StaticSoundOption> options = new List<StaticSoundOption>();
            try
            {
                string[] files = Directory.GetFiles(DirectoryPath, "*.wav", SearchOption.TopDirectoryOnly);
                // Case-insensitive ordering gives a stable list regardless of file-name case.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                {
                    options.Add(new StaticSoundOption(Path.GetFileName(path), Path.GetFileNameWithoutExtension(path), path));
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            // After an error this returns whatever was collected, possibly an empty list.
            return options;
        }

        // Reads a static WAV as 48 kHz mono 16-bit samples, resampling and down-mixing as needed.
        // Returns null when the file is missing or cannot be read, which leaves static off.
        public static byte[] LoadMonoPcm48(string soundId)
        {
            EnsureFiles();
            return ReadMonoPcm48(Path.Combine(DirectoryPath, NormalizeSoundId(soundId)));
        }

        // Reads any WAV file the same way (the player's chirps use it too).
        public static byte[] ReadMonoPcm48(string path)
        {
            // A missing file returns null without logging.
            if (!File.Exists(path))
                return null;
            try
            {
                using (WaveFileReader reader = new WaveFileReader(path))
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    // Stereo is down-mixed; any channel count other than one or two is rejected
                    // with null.
                    if (samples.WaveFormat.Channels == 2)
                        samples = new StereoToMonoSampleProvider(samples);
                    else if (samples.WaveFormat.Channels != 1)
                        return null;
                    if (samples.WaveFormat.SampleRate != PcmAudioPacket.SampleRate)
                        samples = new WdlResamplingSampleProvider(samples, PcmAudioPacket.SampleRate);
                    MemoryStream pcm = new MemoryStream();
                    float[] buffer = new float[PcmAudioPacket.FrameSamples];
                    int read;
                    while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < read; i++)
                        {
                            // Samples are clamped to [-1, 1] and scaled by 32767. For example, 0.5
                            // gives 16383.5, which Math.Round's default to-even rounding makes
                            // 16384; -1 gives -32767.
                            int value = (int)Math.Round(Math.Max(-1f, Math.Min(1f, buffer[i])) * short.MaxValue);
                            // Low byte first, so the output is little-endian 16-bit PCM.
                            pcm.WriteByte((byte)(value & 0xFF));
                            pcm.WriteByte((byte)((value >> 8) & 0xFF));
                        }
                    }
                    return pcm.ToArray();
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                // Any decode error is logged and null is returned.
                return null;
            }
        }
    }
}
