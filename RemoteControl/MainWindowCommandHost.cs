/*
 * Maps the remote command interface onto MainWindow, so the router can drive playback without
 * knowing the window. Each action method calls one MainWindow method inside try/catch and turns an
 * exception into a false result. The error text then starts with the action name, so callers get a
 * string instead of an exception. Playlist methods pass through MainWindow's own result and error.
 * Ping is the one member without a try/catch.
 */
using System;

namespace BroadcastPlayout.RemoteControl
{
    public sealed class MainWindowCommandHost : IBelteLinCommandHost
    {
        /// <summary>
        /// Set once in the constructor; every call goes to this window.
        /// </summary>
        private readonly MainWindow _main;

        public MainWindowCommandHost(MainWindow main)
        {
            _main = main;
        }

        /// <summary>
        /// Marks the trigger as Remote and passes "command-host" as its origin. A false return from
        /// MainWindow becomes a message naming the clip, e.g. "Clip ABC23 not found or not
        /// playable". An exception becomes "Play failed: " followed by its message.
        /// </summary>
        public bool PlayByClipId(string clipId, out string error)
        {
            // Assigned first so that a successful call still returns an empty, non-null error.
            error = "";
            try
            {
                if (!_main.TriggerClipById(clipId, TriggerSource.Remote, "command-host"))
                {
                    error = $"Clip {clipId} not found or not playable";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Play failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Stop, StopAll, Pause, Resume, Next and Previous share this shape. MainWindow returns no
        /// result, so reaching the return statement counts as success.
        /// </summary>
        public bool Stop(out string error)
        {
            error = "";
            try
            {
                _main.RemoteStop();
                return true;
            }
            catch (Exception ex)
            {
                error = "Stop failed: " + ex.Message;
                return false;
            }
        }

        public bool StopAll(out string error)
        {
            error = "";
            try
            {
                _main.RemoteStopAll();
                return true;
            }
            catch (Exception ex)
            {
                error = "StopAll failed: " + ex.Message;
                return false;
            }
        }

        public bool Pause(out string error)
        {
            error = "";
            try
            {
                _main.RemotePause();
                return true;
            }
            catch (Exception ex)
            {
                error = "Pause failed: " + ex.Message;
                return false;
            }
        }

        public bool Resume(out string error)
        {
            error = "";
            try
            {
                _main.RemoteResume();
                return true;
            }
            catch (Exception ex)
            {
                error = "Resume failed: " + ex.Message;
                return false;
            }
        }

        public bool Next(out string error)
        {
            error = "";
            try
            {
                _main.RemoteNext();
                return true;
            }
            catch (Exception ex)
            {
                error = "Next failed: " + ex.Message;
                return false;
            }
        }

        public bool Previous(out string error)
        {
            error = "";
            try
            {
                _main.RemotePrevious();
                return true;
            }
            catch (Exception ex)
            {
                error = "Previous failed: " + ex.Message;
                return false;
            }
        }

        public bool PlaylistGo(out string error)
        {
            error = "";
            try
            {
                // MainWindow fills in error itself here. If it throws instead, the catch
                // overwrites error with the prefixed message.
                return _main.RemotePlaylistGo(out error);
            }
            catch (Exception ex)
            {
                error = "Playlist GO failed: " + ex.Message;
                return false;
            }
        }

        public bool PlaylistNext(out string error)
        {
            error = "";
            try
            {
                return _main.RemotePlaylistNext(out error);
            }
            catch (Exception ex)
            {
                error = "Playlist NEXT failed: " + ex.Message;
                return false;
            }
        }

        public bool PlaylistPrevious(out string error)
        {
            error = "";
            try
            {
                return _main.RemotePlaylistPrevious(out error);
            }
            catch (Exception ex)
            {
                error = "Playlist PREVIOUS failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns an exception into a reply string that starts with "STATUS ERROR" instead of
        /// throwing it.
        /// </summary>
        public string GetStatus()
        {
            try
            {
                return _main.RemoteGetStatus();
            }
            catch (Exception ex)
            {
                return "STATUS ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// There is no try/catch here, so an exception from RemotePing reaches the caller.
        /// </summary>
        public string Ping() => _main.RemotePing();
    }
}
