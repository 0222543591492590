using System;

namespace CynoVik.Client
{
    // Gain and voice leveling for 48 kHz mono 16-bit PCM.
    internal static class PcmGain
    {
        // Leveling lifts a frame whose peak is under the target, by at most 3x; frames under the
        // noise floor are left alone so room noise between words is not pumped up.
        private const int LevelTargetPeak = 16000;
        private const int LevelNoiseFloorPeak = 800;
        private const int MaxLevelPercent = 300;

        public static byte[] Apply16(byte[] pcm, int gainPercent)
        {
            int gain = ClientConfig.ClampMicGain(gainPercent);
            if (pcm == null || gain == 100) return pcm;
            return Scaled(pcm, gain);
        }

        public static byte[] ApplyVoiceLeveling16(byte[] pcm, out int autoLevelPercent, out int sourcePeak, out int transmitPeak)
        {
            sourcePeak = Peak(pcm);
            autoLevelPercent = 100;
            if (sourcePeak >= LevelNoiseFloorPeak && sourcePeak < LevelTargetPeak)
                autoLevelPercent = Math.Min(MaxLevelPercent, LevelTargetPeak * 100 / sourcePeak);
            byte[] result = autoLevelPercent == 100 ? pcm : Scaled(pcm, autoLevelPercent);
            transmitPeak = result == pcm ? sourcePeak : Peak(result);
            return result;
        }

        private static byte[] Scaled(byte[] pcm, int percent)
        {
            byte[] result = new byte[pcm.Length];
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                int sample = (short)(pcm[i] | (pcm[i + 1] << 8)) * percent / 100;
                sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                result[i] = (byte)sample;
                result[i + 1] = (byte)(sample >> 8);
            }
            return result;
        }

        private static int Peak(byte[] pcm)
        {
            int peak = 0;
            for (int i = 0; pcm != null && i + 1 < pcm.Length; i += 2)
                peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8))));
            return Math.Min(peak, short.MaxValue);
        }
    }
}
