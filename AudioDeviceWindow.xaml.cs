/*
 * Lets the user pick an audio output device. The constructor lists every active render endpoint
 * after an empty-id entry for the Windows default, and preselects the given device if it is still
 * listed. OK hands the chosen id back through SelectedDeviceId with a true dialog result, and the
 * enumerator is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NAudio.CoreAudioApi;

namespace BroadcastPlayout
{
    public partial class AudioDeviceWindow : Window
    {
        public string SelectedDeviceId { get; private set; }

        public AudioDeviceWindow(string currentDeviceId)
        {
            InitializeComponent();

            var items = BuildDeviceList();
            DevicesCombo.ItemsSource = items;

            // A blank id, or one no longer among the active devices, falls back to the first
            // entry, the default sentinel.
            if (!string.IsNullOrWhiteSpace(currentDeviceId) &&
                items.Any(i => i.DeviceId == currentDeviceId))
            {
                DevicesCombo.SelectedValue = currentDeviceId;
            }
            else
            {
                DevicesCombo.SelectedIndex = 0; // default
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the enumerator is ready when the
        /// constructor calls BuildDeviceList.
        /// </summary>
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();

        private List<DeviceItem> BuildDeviceList()
        {
            var list = new List<DeviceItem>
            {
                // sentinel for default device
                new DeviceItem { DeviceId = "", DisplayName = "(Default Windows device)" }
            };

            // Each endpoint is disposed once its id and name have been copied into the list.
            foreach (var device in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device)
            {
                list.Add(new DeviceItem
                {
                    DeviceId = device.ID,
                    DisplayName = device.FriendlyName
                });
            }

            return list;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedDeviceId = DevicesCombo.SelectedValue as string;
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            _enumerator.Dispose();
            base.OnClosed(e);
        }

        public sealed class DeviceItem
        {
            public string DeviceId { get; set; } = "";
            public string DisplayName { get; set; } = "";
        }
    }
}
