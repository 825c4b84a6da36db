/*
 * Mutes the Windows system-sounds audio session on the default playback device and later puts back
 * its mute state. Apply(true) remembers the session and its original mute flag in static fields,
 * and Apply(false) and Restore undo it. One lock guards that shared state, so calls from different
 * threads cannot interleave. Failures in either direction are swallowed.
 */
using NAudio.CoreAudioApi;

namespace BroadcastPlayout
{
    public static class SystemSoundController
    {
        private static readonly object _lock = new();

        private static AudioSessionControl? _systemSession;
        private static bool _originalMute;
        /// <summary>
        /// True only between a successful mute and the next restore. It makes repeated Apply(true)
        /// calls a no-op and makes restore do nothing when nothing was muted here.
        /// </summary>
        private static bool _isMutedByBelteLin;

        public static void Apply(bool mute)
        {
            lock (_lock)
            {
                if (mute)
                {
                    // Already muted → nothing to do
                    if (_isMutedByBelteLin)
                        return;

                    try
                    {
                        using var enumerator = new MMDeviceEnumerator();
                        using var device =
                            enumerator.GetDefaultAudioEndpoint(
                                DataFlow.Render,
                                Role.Multimedia);

                        // Only the first system-sounds session on the default multimedia render
                        // device is muted; if none exists, _isMutedByBelteLin stays false and
                        // Restore does nothing.
                        var sessions = device.AudioSessionManager.Sessions;

                        for (int i = 0; i < sessions.Count; i++)
                        {
                            var session = sessions[i];
                            if (session.IsSystemSoundsSession)
                            {
                                _systemSession = session;
                                // The original state is kept so that restore returns the user's
                                // own setting: a session that was already muted stays muted
                                // afterwards.
                                _originalMute = session.SimpleAudioVolume.Mute;
                                session.SimpleAudioVolume.Mute = true;
                                _isMutedByBelteLin = true;
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // MUST NEVER KILL AUDIO
                        // Windows audio sessions are finicky — ignore failures silently
                    }
                }
                else
                {
                    Restore_NoThrow();
                }
            }
        }

        /// <summary>
        /// Called on shutdown / crash – MUST SUCCEED
        /// </summary>
        public static void Restore()
        {
            lock (_lock)
            {
                Restore_NoThrow();
            }
        }

        /// <summary>
        /// Callers must hold _lock. The finally clears the flag even when writing the mute state
        /// fails, so a later Apply(true) searches for the session again instead of returning early.
        /// </summary>
        private static void Restore_NoThrow()
        {
            if (!_isMutedByBelteLin)
                return;

            try
            {
                if (_systemSession != null)
                {
                    _systemSession.SimpleAudioVolume.Mute = _originalMute;
                    _systemSession = null;
                }
            }
            catch
            {
                // Swallow *absolutely*
            }
            finally
            {
                _isMutedByBelteLin = false;
            }
        }
    }
}
