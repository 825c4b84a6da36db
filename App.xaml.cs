using System.Windows;
using BroadcastPlayout.RemoteControl;

namespace BroadcastPlayout
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var splash = new SplashWindow();
            var splashDone = splash.ShowForThenFadeAsync(1500, 350);

            // The licence state must exist before the main window: it reads it while it is built.
            string machineId = MachineId.GetMachineId();
            var result = LicenseVerifier.TryLoadAndVerify(BroadcastPlayout.MainWindow.LicenseFilePath, machineId);
            var lic = result.License;
            LicenseManager.SetCurrent(result.Ok && lic != null
                ? new LicenseState
                {
                    IsLicensed = true,
                    StatusText = "LICENSED",
                    LicensedTo = lic.IssuedTo,
                    LicenseId = lic.LicenseId,
                    MachineId = machineId,
                    MaxTabs = lic.MaxTabs,
                    MaxClips = lic.MaxClips,
                    Edition = lic.Edition
                }
                : new LicenseState
                {
                    IsLicensed = false,
                    StatusText = "UNLICENSED - " + result.Reason,
                    MachineId = machineId
                });

            // The main window is built while the splash shows; it counts as an open window, so
            // the splash closing does not end the application.
            var main = new BroadcastPlayout.MainWindow();
            MainWindow = main;
            RemoteServices.Remote = new RemoteControlManager(new TriggerRouter(new MainWindowCommandHost(main), RemoteServices.ClipIds));

            await splashDone;
            main.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            RemoteServices.Remote?.Stop();
            base.OnExit(e);
        }
    }

}
