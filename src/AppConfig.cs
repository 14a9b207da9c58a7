using System;
using System.IO;
using System.Web.Script.Serialization;

namespace DalriTec
{
    /// <summary>
    /// Stored as JSON in %APPDATA%\DalriTec\config.json. Every public property is written.
    /// </summary>
    public class AppConfig
    {
        public string LicenseKey { get; set; }
        public string DeviceName { get; set; }
        public string CompanyName { get; set; }
        // The server that ActivationForm and ScanForm talk to. A file without it keeps this default.
        public string ServerUrl { get; set; } = "https://timeclock.example";

        private static string FilePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "DalriTec");
                // Runs on every access so Save can't fail on a missing folder. It does nothing if
                // the folder exists.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "config.json");
            }
        }

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var deserializer = new JavaScriptSerializer();
                    var config = deserializer.Deserialize<AppConfig>(json);
                    if (config != null)
                    {
                        return config;
                    }
                }
            }
            catch
            {
                // Hatalı/bozuk dosya durumunda yeni konfigürasyon ile devam et.
            }

            // Used when there is no file, the file is unreadable or the JSON is null. LicenseKey
            // stays null, so Program shows activation.
            return new AppConfig { DeviceName = Environment.MachineName };
        }

        public void Save()
        {
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(this);
            // Replaces the whole file each time.
            File.WriteAllText(FilePath, json);
        }
    }
}
