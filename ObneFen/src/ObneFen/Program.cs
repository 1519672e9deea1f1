/*
 * Starts the panel. It connects to the service and reads the active config. An empty password in
 * the advanced config sends the user through first-run activation; otherwise they go through the
 * password dialog. The licence and date from whichever dialog ran are copied into a
 * LicenseManager, which becomes the data of the licence view run as the main window. Each failed
 * or cancelled step returns from Main, so the program ends without opening a window.
 */
using System;
using System.Windows.Forms;
using Shared;

namespace ObneFen
{
    internal static class Program
    {
        /// <summary>
        /// Fetches the config from the service, lets the user in through the first-run dialog or
        /// the login dialog, then shows the licence view as the main window.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            EmbeddedAssemblyLoader.RegisterResolver();
            Application.EnableVisualStyles();

            GroupManager groupManager = new GroupManager();
            // If the service cannot be reached, an error box is shown and the program ends before
            // any dialog.
            if (!groupManager.Connect(string.Empty))
            {
                MessageBox.Show("Der Beldetro Dienst konnte nicht erreicht werden.", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            VolleConfig config = groupManager.ActiveConfig;
            LicenseManager licenseManager = new LicenseManager();

            // The advanced settings object is cast to AdvConfigV0; an empty or missing password
            // marks the first run.
            if (string.IsNullOrEmpty(((AdvConfigV0)config.GetAdvConfig().getAdvObj()).getPw()))
            {
                ActivationForm activationForm = new ActivationForm();
                activationForm.SetConfig(config);
                activationForm.ShowDialog();
                if (!activationForm.IsActivated())
                    return;
                // The activated licence and its date are sent to the service on localhost together
                // with this machine's id, and are then kept in the manager for the view.
                LicenseTools.Send("localhost", activationForm.GetLicense(), activationForm.GetLicenseDate(), HardwareIdProvider.GetHardwareId());
                licenseManager.License = activationForm.GetLicense();
                licenseManager.LicenseDate = activationForm.GetLicenseDate();
            }
            else
            {
                LicenseForm licenseForm = new LicenseForm();
                licenseForm.SetConfig(config);
                licenseForm.ShowDialog();
                // Both a rejected password and an exit request end the program before the main
                // window.
                if (!licenseForm.passwordAccepted || licenseForm.IsExitRequested())
                    return;
                licenseManager.License = licenseForm.GetLicense();
                licenseManager.LicenseDate = licenseForm.GetLicenseFileTime();
            }

            LicenseViewForm licenseViewForm = new LicenseViewForm();
            // The manager must be set before Application.Run, because the form's Load handler uses
            // whatever manager is set at that moment.
            licenseViewForm.SetLicenseData(licenseManager);
            Application.Run(licenseViewForm);
        }
    }
}
