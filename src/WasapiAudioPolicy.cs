/*
 * Sets the GameChat audio category on a WASAPI stream opened through NAudio by reading private
 * fields through reflection. ExtractAudioClient reads the owner's audioClient field, and
 * ExtractAudioClient2 reads the COM interface inside NAudio's AudioClient. The properties
 * structure is then marshalled to unmanaged memory for SetClientProperties. Every failure path
 * only writes to CrashLog, so callers continue either way.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace CynoVik.Client
{
    internal static class WasapiAudioPolicy
    {
        /// <summary>
        /// wasapiOwner needs a private instance field named audioClient that holds an AudioClient;
        /// label only appears in log text. A null owner returns silently, and a missing field, or
        /// an interface that is not IAudioClient2, logs a skip.
        /// </summary>
        public static void ApplyNonDuckingGameChatCategory(object wasapiOwner, string label)
        {
            if (wasapiOwner == null)
            {
                return;
            }

            try
            {
                AudioClient audioClient = ExtractAudioClient(wasapiOwner);
                if (audioClient == null)
                {
                    CrashLog.Info("WASAPI " + label + " category skipped; audio client was not available.");
                    return;
                }

                NAudio.CoreAudioApi.Interfaces.IAudioClient2 audioClient2 = ExtractAudioClient2(audioClient);
                if (audioClient2 == null)
                {
                    CrashLog.Info("WASAPI " + label + " category skipped; IAudioClient2 was not available.");
                    return;
                }

                AudioClientProperties properties = new AudioClientProperties
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(AudioClientProperties)),
                    bIsOffload = 0,
                    eCategory = AudioStreamCategory.GameChat,
                    Options = AudioClientStreamOptions.None,
                };

                // The native buffer is freed in finally whether or not SetClientProperties throws;
                // a COMException from the call is logged with its HRESULT.
                IntPtr nativeProperties = Marshal.AllocHGlobal((int)properties.cbSize);
                try
                {
                    Marshal.StructureToPtr(properties, nativeProperties, false);
                    audioClient2.SetClientProperties(nativeProperties);
                    CrashLog.Info("WASAPI " + label + " category set to GameChat to avoid Windows communications ducking.");
                }
                finally
                {
                    Marshal.FreeHGlobal(nativeProperties);
                }
            }
            catch (COMException ex)
            {
                CrashLog.Info("WASAPI " + label + " category opt-out unavailable; continuing with normal audio startup. Error=0x" +
                    ex.ErrorCode.ToString("X8") + " " + ex.Message);
            }
            catch (Exception ex)
            {
                CrashLog.Info("WASAPI " + label + " category opt-out failed; continuing with normal audio startup.");
                CrashLog.Write(ex);
            }
        }

        private static AudioClient ExtractAudioClient(object wasapiOwner)
        {
            // If the owner's type has no such field, this returns null, and the as-cast also gives
            // null for a value of another type.
            FieldInfo field = wasapiOwner.GetType().GetField("audioClient", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                return null;
            }

            return field.GetValue(wasapiOwner) as AudioClient;
        }

        private static NAudio.CoreAudioApi.Interfaces.IAudioClient2 ExtractAudioClient2(AudioClient audioClient)
        {
            FieldInfo field = typeof(AudioClient).GetField("audioClientInterface", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                return null;
            }

            return field.GetValue(audioClient) as NAudio.CoreAudioApi.Interfaces.IAudioClient2;
        }
    }
}
