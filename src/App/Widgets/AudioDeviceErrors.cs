using System;
using Microsoft.Win32;

namespace App.Widgets
{
    using Fenteria;

    /// <summary>
    /// Turns audio device open errors into problems and localized texts, by their HRESULT codes.
    /// </summary>
    internal static class AudioDeviceErrors
    {
        /// <summary>0x80070005 (E_ACCESSDENIED).</summary>
        public const int AccessDeniedHResult = unchecked((int)0x80070005);

        /// <summary>0x80070490 (E_NOTFOUND).</summary>
        public const int NotFoundHResult = unchecked((int)0x80070490);

        /// <summary>
        /// These codes belong to the audio client's facility.
        /// </summary>
        public const int DeviceInvalidatedHResult = unchecked((int)0x88890004);

        public const int UnsupportedFormatHResult = unchecked((int)0x88890008);

        public const int DeviceInUseHResult = unchecked((int)0x8889000A);

        public const int ServiceNotRunningHResult = unchecked((int)0x88890010);

        public const int ClassNotRegisteredHResult = unchecked((int)0x80040154);

        /// <summary>
        /// When it is set, the value replaces the registry lookup; null means the registry is read
        /// on each call.
        /// </summary>
        internal static bool? cachedMicAccessDenied;

        /// <summary>
        /// A wait timeout is apart from the system codes: the device gave no response.
        /// </summary>
        public static SoundOpenProblem ToSoundOpenProblem(Exception error, bool isMicrophone) => error is TimeoutException
            ? SoundOpenProblem.NoResponse
            : error.HResult switch
            {
                AccessDeniedHResult => isMicrophone && IsMicrophoneAccessDenied() ? SoundOpenProblem.Denied : SoundOpenProblem.Busy,
                DeviceInUseHResult => SoundOpenProblem.Busy,
                UnsupportedFormatHResult => SoundOpenProblem.Format,
                DeviceInvalidatedHResult or NotFoundHResult => SoundOpenProblem.NotFound,
                ClassNotRegisteredHResult or ServiceNotRunningHResult => SoundOpenProblem.Service,
                _ => SoundOpenProblem.Other
            };

        /// <summary>
        /// Whether access to the microphone is denied in Windows' privacy settings or by the
        /// <c>LetAppsAccessMicrophone = 2</c> policy. A cached answer, when set, is used instead of the registry.
        /// </summary>
        public static bool IsMicrophoneAccessDenied()
        {
            if (cachedMicAccessDenied.HasValue) { return cachedMicAccessDenied.Value; }

            // Machine settings, user settings, user settings for desktop apps, then policy; any
            // single Deny is enough.
            return IsDeniedIn(Registry.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone") || IsDeniedIn(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone") || IsDeniedIn(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone\\NonPackaged") || IsDeniedByPolicy();
        }

        /// <summary>
        /// The badge text for the microphone or for system audio, with the problem's reason.
        /// </summary>
        public static string GetBadge(bool isMicrophone, SoundOpenProblem problem, int nativeHr) => string.Format(Translations.Translate(isMicrophone
            ? "snd.badgeMic"
            : "snd.badgeOut"), GetProblemReason(problem, isMicrophone, nativeHr));

        /// <summary>
        /// The reason as a phrase for the badge; for an unknown problem — with the raw HRESULT.
        /// </summary>
        public static string GetProblemReason(SoundOpenProblem problem, bool isMicrophone, int nativeHr) => problem switch
        {
            SoundOpenProblem.NotFound => Translations.Translate(isMicrophone
                ? "snd.r.NotFoundMic"
                : "snd.r.NotFoundOut"),
            SoundOpenProblem.None => "",
            SoundOpenProblem.Other => string.Format(Translations.Translate("snd.r.Other"), $"0x{nativeHr:X8}"),
            _ => Translations.Translate("snd.r." + problem)
        };

        /// <summary>What the user can do about the problem.</summary>
        public static string GetProblemFix(SoundOpenProblem problem, bool isMicrophone) => problem switch
        {
            SoundOpenProblem.NotFound => Translations.Translate(isMicrophone
                ? "snd.f.NotFoundMic"
                : "snd.f.NotFoundOut"),
            SoundOpenProblem.Denied => Translations.Translate(isMicrophone
                ? "snd.f.DeniedMic"
                : "snd.f.DeniedOut"),
            SoundOpenProblem.None => "",
            _ => Translations.Translate("snd.f." + problem)
        };

        /// <summary>
        /// A known code's readable name; an unknown one — the name of the .NET exception it maps to, if any.
        /// </summary>
        public static string GetHResultName(int hr) => hr switch
        {
            AccessDeniedHResult => "E_ACCESSDENIED",
            NotFoundHResult => "E_NOTFOUND",
            DeviceInvalidatedHResult => "AUDCLNT_E_DEVICE_INVALIDATED",
            UnsupportedFormatHResult => "AUDCLNT_E_UNSUPPORTED_FORMAT",
            DeviceInUseHResult => "AUDCLNT_E_DEVICE_IN_USE",
            ServiceNotRunningHResult => "AUDCLNT_E_SERVICE_NOT_RUNNING",
            ClassNotRegisteredHResult => "REGDB_E_CLASSNOTREG",
            _ => System.Runtime.InteropServices.Marshal.GetExceptionForHR(hr) is { } ex and not System.Runtime.InteropServices.COMException
                ? ex.GetType().Name
                : ""
        };

        internal static bool IsDeniedIn(RegistryKey scope, string key)
        {
            try
            {
                using var k = scope.OpenSubKey(key);
                // A missing key or a non-string value reads as not denied.
                return string.Equals(k?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsDeniedByPolicy() {
            try
            {
                using var subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy");

                // A missing or non-DWORD value is treated as no policy.
                if (subKey?.GetValue("LetAppsAccessMicrophone") is not int letAppsAccessMicrophone) { return false; }

                return letAppsAccessMicrophone == 2;
            }
            catch
            {
                return false;
            }
        }
    }
}
