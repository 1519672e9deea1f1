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
            if (!groupManager.Connect(string.Empty))
            {
                MessageBox.Show("Der Beldetro Dienst konnte nicht erreicht werden.", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            VolleConfig config = groupManager.ActiveConfig;

            if (string.IsNullOrEmpty(((AdvConfigV0)config.GetAdvConfig().getAdvObj()).getPw()))
            {
                ActivationForm activationForm = new ActivationForm();
                activationForm.SetConfig(config);
                activationForm.ShowDialog();
                if (!activationForm.IsActivated())
                    return;
            }
            else
            {
                LicenseForm licenseForm = new LicenseForm();
                licenseForm.SetConfig(config);
                licenseForm.ShowDialog();
                if (!licenseForm.passwordAccepted || licenseForm.IsExitRequested())
                    return;
            }

            Application.Run(new LicenseForm2());
        }
    }
}
