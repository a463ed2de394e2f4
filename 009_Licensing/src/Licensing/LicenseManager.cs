/*
 * Keeps the process-wide license state. A session is built lazily and shared under one lock, and a
 * periodic timer revalidates it on a pool thread. An Idle handler then applies the outcome on the
 * host's UI thread. RefreshInBackground only stages its result in pendingResult. OnIdle takes that
 * result, updates Current, switches host environment flags when validity changes and prints a
 * notice. Apply sets Current and publishes immediately, without that handoff.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Localization;

namespace Licensing {
    internal static partial class LicenseManager
    {

        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Guards session, timer and pendingResult, which the timer thread and the UI thread both
        /// touch.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static AuthSession session;
        private static System.Threading.Timer timer;
        private static ValidationResult pendingResult;
        private static bool activated;
        private static ValidationResult current;

        [DllImport("accore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "acedSetEnv")]
        private static extern int NativeSetEnv(string aDBPropertyName, string aPropertyValue);

        public static AuthSession GetSession()
        {
            lock (syncRoot)
            {
                // Built on the first call only, so every later caller shares the same session,
                // client and file store.
                return session ?? (session = new AuthSession(new LicenseClient2(LicenseClient2.ReadUrlFromFile(null), null, null),
                    new SessionFileStore(SessionFileStore.DefaultFilePath), CreateVerifier(), SessionRegistry.GetOrCreateMachineId(), null));
            }
        }
        private static LicenseVerifier CreateVerifier() => LicenseVerifier.FromEmbeddedKey();

        public static ValidationResult Current { get => current; private set => current = value; }
        public static void Apply(ValidationResult result) { Current = result; Publish(result); }

        public static void StartTimer()
        {
            activated = true;
            // The ??= keeps repeated calls from starting a second timer. The first tick comes
            // after RefreshInterval and then repeats at that interval.
            lock (syncRoot) { timer ??= new System.Threading.Timer(_ => RefreshInBackground(), null, RefreshInterval, RefreshInterval); }
        }
        public static void StopTimer()
        {
            lock (syncRoot) { timer?.Dispose(); timer = null; }
        }
        private static void RefreshInBackground()
        {
            ValidationResult result;
            // Any exception becomes an error result, so the timer callback never throws.
            try { result = GetSession().RestoreSession(null); }
            catch (Exception ex) { result = ValidationResult.FromError(StringTable.CachedString78(), ex.Message); }
            lock (syncRoot) { pendingResult = result; }
            // Removing before adding leaves at most one OnIdle subscription when several ticks
            // land before the host goes idle.
            Application.Idle -= OnIdle; Application.Idle += OnIdle;
        }
        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first, so the handler runs once per staged result.
            Application.Idle -= OnIdle;
            ValidationResult result;
            // Taking and clearing the result under the lock applies it at most once. A null result
            // means an earlier idle pass already consumed it.
            lock (syncRoot) { result = pendingResult; pendingResult = null; }
            if (result == null) return;
            Current = result;
            if (result.IsValid())
            {
                // Flags change only on transitions: a valid result while inactive switches them
                // on, and an invalid result while active switches them off.
                if (!activated)
                {
                    SetActivationFlags(true);
                    activated = true;
                    WriteNotice(StringTable.CachedString196());
                }
                return;
            }
            if (activated) { SetActivationFlags(false); activated = false; }
            // An invalid result builds a notice every time, but WriteNotice drops it when it
            // matches the previous text.
            WriteNotice(StringTable.CachedString197() + result.GetMessage() + StringTable.CachedString198());
        }

        private static string lastNotice = string.Empty;

        private static void WriteNotice(string message)
        {
            // Repeats are suppressed. With no active document nothing is printed, yet lastNotice
            // still updates.
            if (message == lastNotice) return;
            lastNotice = message;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
        }

        private static void SetActivationFlags(bool active)
        {
            var value = active ? StringTable.CachedString16() : StringTable.CachedString3();
            SetEnvironment(StringTable.CachedString199(), value);
            SetEnvironment(StringTable.CachedString200(), value);
            // Deactivating also resets a third variable, which activation leaves untouched.
            if (!active) SetEnvironment(StringTable.CachedString201(), StringTable.CachedString3());
        }

        public static void SetEnvironment(string name, string value)
        {
            // A missing native library or entry point is swallowed, so outside the host this call
            // does nothing.
            try { NativeSetEnv(name, value); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
