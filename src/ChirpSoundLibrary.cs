/*
 * Keeps chirp WAV sounds in a single folder under the user's application-data config root and
 * turns stored sound IDs into file paths. EnsureFiles fills that folder by writing the embedded
 * built-in WAVs and then copying WAVs from legacy Inbound and Outbound subfolders. Both the option
 * lists and path resolution call it first, so every lookup may touch the disk. A sound ID is a
 * bare file name in the folder, except DefaultSoundId, which resolves to an empty path. The
 * inbound and outbound variants share one folder and differ only in the default option's label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CynoVik.Client
{
    /// <summary>
    /// One selectable chirp; ToString returns Label, so a list that shows items through ToString
    /// displays the label, and PathOnDisk is empty for the default entry.
    /// </summary>
    internal sealed class ChirpSoundOption
    {
        public readonly string Id;
        public readonly string Label;
        public readonly string PathOnDisk;
        public readonly bool IsDefault;

        public ChirpSoundOption(string id, string label, string pathOnDisk, bool isDefault)
        {
            Id = id;
            Label = label;
            PathOnDisk = pathOnDisk;
            IsDefault = isDefault;
        }

        public override string ToString()
        {
            return Label;
        }
    }

    // Chirps are WAV files selected from one shared chirps folder in %APPDATA%.
    internal static class ChirpSoundLibrary
    {
        /// <summary>
        /// Sentinel ID for the default sound; NormalizeSoundId and IsDefault recognise it in any
        /// letter case, so it is never looked up as a file.
        /// </summary>
        public const string DefaultSoundId = "__default";

        /// <summary>
        /// Embedded resource names are this prefix plus the file name, for example
        /// "CynoVik.Chirps.NATO_TONE.wav".
        /// </summary>
        private const string ResourcePrefix = "CynoVik.Chirps.";

        private sealed class BuiltInChirp
        {
            public readonly string FileName;
            public readonly string Label;

            public BuiltInChirp(string fileName, string label)
            {
                FileName = fileName;
                Label = label;
            }
        }

        /// <summary>
        /// Array order is the order built-ins are listed after the default entry; a name with no
        /// matching embedded resource is not extracted and so not listed.
        /// </summary>
        private static readonly BuiltInChirp[] BuiltIns = new BuiltInChirp[]
        {
            new BuiltInChirp("KY_58_RX.wav", "KY-58 RX"),
            new BuiltInChirp("KY_58_TX.wav", "KY-58 TX"),
            new BuiltInChirp("MIDS_TX.wav", "MIDS TX"),
            new BuiltInChirp("MIDS_TX_END.wav", "MIDS TX end"),
            new BuiltInChirp("NATO_TONE.wav", "NATO tone"),
            new BuiltInChirp("RADIO_TRANS_START.wav", "Radio trans start"),
            new BuiltInChirp("RADIO_TRANS_END.wav", "Radio trans end"),
            new BuiltInChirp("RADIO_TRANS_START_ALTERNATE.wav", "Radio trans start alternate"),
            new BuiltInChirp("RADIO_TRANS_END_ALTERNATE.wav", "Radio trans end alternate"),
            new BuiltInChirp("RADIO_TRANS_START_Apache.wav", "Radio trans start Apache"),
            new BuiltInChirp("INTERCOM_TRANS_START.wav", "Intercom trans start"),
            new BuiltInChirp("INTERCOM_TRANS_END.wav", "Intercom trans end"),
            new BuiltInChirp("INTERCOM_TRANS_END_SILENT.wav", "Intercom trans end silent")
        };

        /// <summary>
        /// Creates the folder on every read, so callers can write into it without checking first.
        /// </summary>
        public static string RootDirectory
        {
            get
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ClientFlavor.ConfigRootFolder,
                    "Chirps");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        public static string DirectoryPath
        {
            get { return RootDirectory; }
        }

        public static string InboundDirectory
        {
            get { return DirectoryPath; }
        }

        public static string OutboundDirectory
        {
            get { return DirectoryPath; }
        }

        public static void EnsureDirectories()
        {
            EnsureFiles();
        }

        /// <summary>
        /// Built-ins are written before legacy folders are copied. A legacy file named like a
        /// built-in but of another size is therefore stored under a suffixed name, e.g.
        /// Inbound/NATO_TONE.wav becomes NATO_TONE_Inbound.wav.
        /// </summary>
        public static void EnsureFiles()
        {
            Directory.CreateDirectory(InboundDirectory);
            Directory.CreateDirectory(OutboundDirectory);
            for (int i = 0; i < BuiltIns.Length; i++)
            {
                ExtractBuiltIn(BuiltIns[i]);
            }
            MigrateLegacyFolder("Inbound");
            MigrateLegacyFolder("Outbound");
        }

        public static List<ChirpSoundOption> InboundOptions()
        {
            return Options("Default receive click");
        }

        public static List<ChirpSoundOption> OutboundOptions()
        {
            return Options("Default PTT quad chirp");
        }

        /// <summary>
        /// Keeps only the file name: " sounds\beep.wav " becomes "beep.wav". Null, blanks, a path
        /// ending in a separator, or "__DEFAULT" all become DefaultSoundId.
        /// </summary>
        public static string NormalizeSoundId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultSoundId;
            string fileName = Path.GetFileName(value.Trim());
            if (fileName.Length == 0 || string.Equals(fileName, DefaultSoundId, StringComparison.OrdinalIgnoreCase))
                return DefaultSoundId;
            return fileName;
        }

        /// <summary>
        /// Does not normalize its input, so a value such as "x\__default" is not treated as default
        /// here although NormalizeSoundId would map it to the default.
        /// </summary>
        public static bool IsDefault(string soundId)
        {
            return string.IsNullOrWhiteSpace(soundId)
                || string.Equals(soundId, DefaultSoundId, StringComparison.OrdinalIgnoreCase);
        }

        public static string ResolveInboundPath(string soundId)
        {
            return ResolvePath(soundId);
        }

        public static string ResolveOutboundPath(string soundId)
        {
            return ResolvePath(soundId);
        }

        /// <summary>
        /// Order is the default entry first, then built-ins that exist on disk in BuiltIns order,
        /// then every other top-level WAV sorted by name ignoring case and labeled by its name
        /// without extension. listedNames ignores case, so a built-in file is not listed twice. A
        /// directory error is logged and the options gathered so far are returned.
        /// </summary>
        private static List<ChirpSoundOption> Options(string defaultLabel)
        {
            EnsureFiles();
            List<ChirpSoundOption> options = new List<ChirpSoundOption>();
            options.Add(new ChirpSoundOption(DefaultSoundId, defaultLabel, "", true));
            HashSet<string> listedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            listedNames.Add(DefaultSoundId);
            for (int i = 0; i < BuiltIns.Length; i++)
            {
                string path = Path.Combine(DirectoryPath, BuiltIns[i].FileName);
                if (!File.Exists(path))
                    continue;
                options.Add(new ChirpSoundOption(
                    BuiltIns[i].FileName,
                    BuiltIns[i].Label,
                    path,
                    false));
                listedNames.Add(BuiltIns[i].FileName);
            }
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                string[] files = Directory.GetFiles(DirectoryPath, "*.wav", SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                {
                    string fileName = Path.GetFileName(path);
                    if (listedNames.Contains(fileName))
                        continue;
                    options.Add(new ChirpSoundOption(
                        fileName,
                        Path.GetFileNameWithoutExtension(path),
                        path,
                        false));
                    listedNames.Add(fileName);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            return options;
        }

        /// <summary>
        /// Returns "" both for the default sound and for an ID whose file no longer exists, so the
        /// result alone does not tell these apart; "Beep.WAV" yields the combined path only if that
        /// file exists.
        /// </summary>
        private static string ResolvePath(string soundId)
        {
            EnsureFiles();
            string id = NormalizeSoundId(soundId);
            if (IsDefault(id))
                return "";
            string path = Path.Combine(DirectoryPath, id);
            if (!File.Exists(path))
                return "";
            return path;
        }

        private static void ExtractBuiltIn(BuiltInChirp chirp)
        {
            string path = Path.Combine(DirectoryPath, chirp.FileName);
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream input = assembly.GetManifestResourceStream(ResourcePrefix + chirp.FileName))
                {
                    if (input == null)
                        return;
                    // Skip extraction when a file of the same size is already present.
                    if (File.Exists(path) && new FileInfo(path).Length == input.Length)
                        return;
                    // File.Create truncates and rewrites a file whose size differs from the
                    // resource; a file of equal size but other content is never replaced.
                    using (FileStream output = File.Create(path))
                    {
                        input.CopyTo(output);
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// A destination of the same size counts as already migrated and is skipped. A name clash
        /// with another size goes to a suffixed name, or is skipped when UniqueMigratedPath returns
        /// null. The try wraps the whole loop, so one failed copy logs the error and stops the rest
        /// of that folder.
        /// </summary>
        private static void MigrateLegacyFolder(string folderName)
        {
            string sourceDir = Path.Combine(RootDirectory, folderName);
            if (!Directory.Exists(sourceDir))
                return;
            try
            {
                string[] files = Directory.GetFiles(sourceDir, "*.wav", SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string source in files)
                {
                    string fileName = Path.GetFileName(source);
                    string destination = Path.Combine(DirectoryPath, fileName);
                    if (File.Exists(destination))
                    {
                        if (new FileInfo(destination).Length == new FileInfo(source).Length)
                            continue;
                        destination = UniqueMigratedPath(fileName, folderName, new FileInfo(source).Length);
                        if (destination == null)
                            continue;
                    }
                    // Copy rather than move; the legacy folder is left in place.
                    File.Copy(source, destination, false);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Null when an earlier run's suffixed copy of the same size is already there.
        /// </summary>
        private static string UniqueMigratedPath(string fileName, string folderName, long length)
        {
            // Candidates for "beep.wav" from Inbound are beep_Inbound.wav, beep_Inbound_2.wav, up
            // to beep_Inbound_999.wav, and the first free one is returned. If all 999 exist with
            // other sizes, a GUID-based name is used.
            string name = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            for (int i = 1; i < 1000; i++)
            {
                string suffix = i == 1 ? folderName : folderName + "_" + i;
                string path = Path.Combine(DirectoryPath, name + "_" + suffix + extension);
                if (!File.Exists(path))
                    return path;
                if (new FileInfo(path).Length == length)
                    return null;
            }
            return Path.Combine(DirectoryPath, name + "_" + folderName + "_" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
