/*
 * Entry point that forces TLS 1.2 for web requests and loads the config. When no license key is
 * stored, it shows ActivationForm modally and exits unless the dialog returns OK. ScanForm then
 * runs with the same config instance, which by then holds the key.
 */
using System;
using System.Windows.Forms;

namespace DalriTec
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var config = AppConfig.Load();

            if (string.IsNullOrEmpty(config.LicenseKey))
            {
                using (var activation = new ActivationForm(config))
                {
                    if (activation.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                }
            }

            Application.Run(new ScanForm(config));
        }
    }
}
