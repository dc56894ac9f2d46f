using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Google.Hpe.Service.KiwiEmulator.Audio.Utils
{
    /// <summary>
    /// Sets a session's volume and mute with an event context, so that the session events caused
    /// by this process can be told apart from those caused by the user in Windows. NAudio's
    /// <see cref="SimpleAudioVolume"/> passes an empty context and keeps its COM interface
    /// internal, so the calls go to that COM object through the Windows ISimpleAudioVolume
    /// interface declared here.
    /// </summary>
    public static class SimpleAudioVolumeExtensions
    {
        private static readonly FieldInfo _comObjectField = typeof(SimpleAudioVolume).GetField(
            "simpleAudioVolume", BindingFlags.Instance | BindingFlags.NonPublic)!;

        public static void SetMute(this SimpleAudioVolume volume, bool mute, Guid eventContext) =>
            Marshal.ThrowExceptionForHR(GetComObject(volume).SetMute(mute, ref eventContext));

        public static void SetVolume(this SimpleAudioVolume volume, float level, Guid eventContext) =>
            Marshal.ThrowExceptionForHR(GetComObject(volume).SetMasterVolume(level, ref eventContext));

        private static ISimpleAudioVolume GetComObject(SimpleAudioVolume volume) =>
            (ISimpleAudioVolume)_comObjectField.GetValue(volume)!;

        /// <summary>
        /// The Windows Core Audio ISimpleAudioVolume interface (audioclient.h).
        /// </summary>
        [ComImport]
        [Guid("87CE5498-68D6-44E5-9215-6F5E0B7AAAC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISimpleAudioVolume
        {
            [PreserveSig]
            int SetMasterVolume(float level, ref Guid eventContext);

            [PreserveSig]
            int GetMasterVolume(out float level);

            [PreserveSig]
            int SetMute([MarshalAs(UnmanagedType.Bool)] bool mute, ref Guid eventContext);

            [PreserveSig]
            int GetMute([MarshalAs(UnmanagedType.Bool)] out bool mute);
        }
    }
}
