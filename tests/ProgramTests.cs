/*
 * Runs the program's real entry point and AppConfig's save and load inside TempSettings, so the
 * user's own settings folder is never touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DalriTec.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Start_WithNoSavedKey_OpensActivation_AndClosingItEndsTheProgram()
        {
            using (new TempSettings())
            {
                var opened = new List<Type>();
                // Closes every open form each time the message loop goes idle and records their
                // types, so the entry point can return.
                EventHandler closeAll = (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        opened.Add(form.GetType());
                        form.Close();
                    }
                };
                Application.Idle += closeAll;
                try
                {
                    // Invoke passes no arguments, so the entry point must take no parameters.
                    typeof(ScanForm).Assembly.EntryPoint.Invoke(null, null);
                }
                finally
                {
                    Application.Idle -= closeAll;
                }

                // Distinct is needed because Idle fires repeatedly; with no saved key, only
                // ActivationForm may ever open.
                Assert.Equal(new[] { typeof(ActivationForm) }, opened.Distinct());
            }
        }

        [Fact]
        public void Settings_SurviveSaveAndLoad_AndAFaultyFileGivesDefaults()
        {
            using (var settings = new TempSettings())
            {
                new AppConfig { LicenseKey = "KEY-1", DeviceName = "KAPI-1", CompanyName = "Örnek", ServerUrl = "http://127.0.0.1:5080" }.Save();
                var loaded = AppConfig.Load();
                Assert.Equal(("KEY-1", "KAPI-1", "Örnek", "http://127.0.0.1:5080"),
                    (loaded.LicenseKey, loaded.DeviceName, loaded.CompanyName, loaded.ServerUrl));

                // A file holding only DeviceName still gets the default server URL.
                File.WriteAllText(settings.ConfigFile, "{\"DeviceName\":\"KAPI-2\"}");
                Assert.Equal("https://timeclock.example", AppConfig.Load().ServerUrl);

                // Unparseable JSON falls back to defaults: no licence key, and the machine name as
                // the device name.
                File.WriteAllText(settings.ConfigFile, "{bozuk");
                var defaults = AppConfig.Load();
                Assert.Null(defaults.LicenseKey);
                Assert.Equal(Environment.MachineName, defaults.DeviceName);
            }
        }
    }
}
