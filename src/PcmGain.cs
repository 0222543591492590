using System;

namespace CynoVik.Client
{
    // Gain and voice leveling for 48 kHz mono 16-bit PCM.
    internal static class PcmGain
    {
        public static byte[] Apply16(byte[] pcm, int gainPercent) { throw new NotImplementedException("PcmGain (issue 4)"); }
        public static byte[] ApplyVoiceLeveling16(byte[] pcm, out int autoLevelPercent, out int sourcePeak, out int transmitPeak) { throw new NotImplementedException("PcmGain (issue 4)"); }
    }
}
