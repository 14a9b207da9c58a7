/*
 * Drives ActivationForm and ScanForm in this process through the Ui helpers, with Responder acting
 * as the server and TempSettings pointing the config file at a new temporary folder. The
 * activation test checks that an empty key is refused before any request, and that a key the
 * server refuses changes neither AppConfig nor the saved file. The scan tests check what the
 * labels show for a known card, a refused card and an empty read. The last test paints
 * GradientPanel onto a bitmap by calling its protected OnPaint through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DalriTec.Tests
{
    public class FormTests
    {
        [Fact]
        public void Activation_AsksForAKey_AndARefusedKeyLeavesTheSettingsAsTheyWere()
        {
            using (var settings = new TempSettings())
            using (var server = new Responder { Status = 403, Body = "{\"message\":\"Lisans anahtarı geçersiz.\"}" })
            {
                var config = new AppConfig { DeviceName = "KAPI-1", ServerUrl = server.Url };
                config.Save();
                var saved = File.ReadAllText(settings.ConfigFile);
                using (var form = new ActivationForm(config))
                {
                    // After Ui.Show, the form's awaits come back to this thread only while
                    // Ui.WaitUntil runs what they posted.
                    Ui.Show(form);
                    var button = Ui.Find<Button>(form);
                    button.PerformClick();
                    // The first click has an empty key box; the later Single() on the requests
                    // proves this click sent nothing.
                    Assert.True(Ui.Shows(form, "Lisans anahtarı zorunludur."));

                    Ui.Find<TextBox>(form).Text = "ABCD-1234";
                    button.PerformClick();

                    // Waiting for Enabled relies on the button staying disabled while the
                    // activation request runs.
                    Ui.WaitUntil(() => button.Enabled);
                    Assert.True(Ui.Shows(form, "Lisans anahtarı geçersiz."));
                    Assert.Contains("\"license_key\":\"ABCD-1234\"", server.Requests.Single());
                    Assert.Null(config.LicenseKey);
                    Assert.Equal(saved, File.ReadAllText(settings.ConfigFile));
                }
            }
        }

        [Fact]
        public void Card_ShowsNameDirectionAndTime()
        {
            using (new TempSettings())
            using (var server = new Responder { Body = "{\"personnel_name\":\"Ayşe Yılmaz\",\"direction\":\"GİRİŞ\",\"logged_at\":\"2026-12-13T08:30:15Z\"}" })
            using (var form = new ScanForm(new AppConfig { LicenseKey = "KEY-1", ServerUrl = server.Url }))
            {
                Ui.Show(form);
                var box = Ui.Find<TextBox>(form);
                // The spaces around the UID must be trimmed away, as the recorded request body
                // checks.
                box.Text = " 04A1B2C3 ";
                Ui.PressEnter(box);

                Ui.WaitUntil(() => Ui.Shows(form, "Ayşe Yılmaz"));
                // logged_at is given in UTC, and the form is expected to show it in local time.
                var time = new DateTime(2026, 12, 13, 8, 30, 15, DateTimeKind.Utc).ToLocalTime();
                Assert.True(Ui.Shows(form, "GİRİŞ  " + time.ToString("HH:mm:ss")));
                Assert.Equal("", box.Text);
                Assert.Equal("POST /api/device/scan KEY-1 {\"card_uid\":\"04A1B2C3\"}", server.Requests.Single());
            }
        }

        [Fact]
        public void EmptyRead_SendsNothing_AndARefusedCardShowsTheServerMessage()
        {
            using (new TempSettings())
            using (var server = new Responder { Status = 404, Body = "{\"message\":\"Kart tanımlı değil.\"}" })
            using (var form = new ScanForm(new AppConfig { LicenseKey = "KEY-1", ServerUrl = server.Url }))
            {
                Ui.Show(form);
                var box = Ui.Find<TextBox>(form);
                box.Text = "  ";
                // The blank read goes first, and Single() on the requests proves it was never
                // sent.
                Ui.PressEnter(box);
                box.Text = "FFFF0000";
                Ui.PressEnter(box);

                Ui.WaitUntil(() => Ui.Shows(form, "Kart tanımlı değil."));
                Assert.Equal(Color.FromArgb(220, 38, 38), Ui.All(form).First(c => c.Text == "Kart tanımlı değil.").ForeColor);
                Assert.Contains("FFFF0000", server.Requests.Single());
            }
        }

        [Fact]
        public void GradientPanel_PaintsIndigoToWhite_AndNothingWhenEmpty()
        {
            var onPaint = typeof(GradientPanel).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic);
            using (var panel = new GradientPanel { Size = new Size(20, 100) })
            using (var bitmap = new Bitmap(20, 100))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                onPaint.Invoke(panel, new object[] { new PaintEventArgs(graphics, panel.ClientRectangle) });
                // The top row must be strongly blue, with blue above red by more than 100, and the
                // bottom row near white.
                Assert.True(bitmap.GetPixel(10, 0).B > bitmap.GetPixel(10, 0).R + 100);
                Assert.True(bitmap.GetPixel(10, 99).R > 240 && bitmap.GetPixel(10, 99).G > 240);

                panel.Size = Size.Empty;
                // A zero-size panel must paint without throwing; the test fails only if this
                // Invoke throws.
                onPaint.Invoke(panel, new object[] { new PaintEventArgs(graphics, panel.ClientRectangle) });
            }
        }
    }
}
