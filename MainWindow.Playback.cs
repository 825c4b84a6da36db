/*
 * Starts playlist playback of a tab at a given clip, and fades out and stops the current program.
 * A fade goes through the engine path when a program handle exists and otherwise through the older
 * output and reader pair. The shared _isFadingOut flag blocks a second fade while one is running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        private void StartPlaylistAt(string tabName, int index)
        {
            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return;

            // Copies the tab's Loop setting when playback starts and clears any pending insert or
            // resume state, so an earlier insert does not carry into the new run.
            _playlistActive = true;
            _playlistTabName = tabName;
            _playlistLoop = tab.Loop;

            _playlistInsertActive = false;
            _playlistResumeIndex = -1;

            // A negative index is raised to 0.
            _playlistIndex = Math.Max(0, index);
            PlayCurrentPlaylistIndexOrStopIfEmpty();
            UpdateTransportButtons();
            RefreshUpNextUI();
        }
        // ==================== Playback ====================

        private void FadeOutAndStopNow()
        {
            if (_isFadingOut) return;

            // Engine path
            if (_programHandle != null)
            {
                FadeOutAndStopNow_Engine();
                return;
            }

            // Legacy path
            FadeOutAndStopNow_Legacy();
        }
        // Legacy path for the old output/reader pair.
        private async void FadeOutAndStopNow_Legacy()
        {
            if (_isFadingOut) return;

            // With no output or reader there is nothing to fade, so playback is stopped at once.
            if (_output == null || _reader == null)
            {
                StopPlayback();
                return;
            }

            _isFadingOut = true;

            try
            {
                var (ms, steps) = GetTileStopFade();

                float startVol;
                try { startVol = _reader.Volume; } catch { startVol = 1f; }

                // Uses at least five steps of at least 5 ms each. For example, 500 ms in 20 steps
                // waits 25 ms per step.
                steps = Math.Max(5, steps);
                int stepDelay = Math.Max(5, ms / steps);

                for (int i = 1; i <= steps; i++)
                {
                    float t = (float)i / steps;      // 0..1
                    float curve = 1f - t;            // linear
                    // The gain is (1 - t) squared. At step 10 of 20 it is 0.25 of the start
                    // volume, and the last step reaches 0.
                    curve *= curve;                  // ease-out (fast start, gentle end)

                    try { if (_reader != null) _reader.Volume = startVol * curve; } catch { }

                    await Task.Delay(stepDelay);
                }

                StopPlayback(internalStop: true);
            }
            catch
            {
                // fallback: always stop even if something goes wrong
                try { StopPlayback(internalStop: true); } catch { }
            }
            finally
            {
                // The flag is cleared whether the fade finished or threw, so later stop requests
                // can fade again.
                _isFadingOut = false;
            }
        }
    }
}
