/*
 * Modal dialog that takes a license key and sends it, with the configured device name, to
 * ApiClient.ActivateAsync. Once the server accepts it, the dialog writes the key and the returned
 * company name into the shared AppConfig, saves it and closes with DialogResult.OK. Any failure
 * leaves the dialog open, shows the exception message in the status label and re-enables the
 * button for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriTec
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// Shared with the caller and changed in place on success, so Program sees the new key
        /// without reloading the file.
        /// </summary>
        private readonly AppConfig _config;
        private TextBox _licenseBox;
        private Button _activateButton;
        private Label _statusLabel;

        public ActivationForm(AppConfig config)
        {
            _config = config;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "DalriTec - Lisans Aktivasyonu";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 240);
            BackColor = Color.White;

            var title = new Label
            {
                Text = "DalriTec",
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                ForeColor = Color.FromArgb(79, 70, 229),
                AutoSize = true,
                Location = new Point(24, 24)
            };

            var subtitle = new Label
            {
                Text = "Cihazı aktifleştirmek için lisans anahtarını girin.",
                ForeColor = Color.FromArgb(107, 114, 128),
                AutoSize = true,
                Location = new Point(24, 62)
            };

            var licenseLabel = new Label { Text = "Lisans Anahtarı", Location = new Point(24, 100), AutoSize = true };
            // Typed letters are forced to upper case, and the box is prefilled with any stored
            // key.
            _licenseBox = new TextBox
            {
                Location = new Point(24, 120),
                Width = 392,
                CharacterCasing = CharacterCasing.Upper,
                Font = new Font("Consolas", 12F),
                Text = _config.LicenseKey
            };

            _activateButton = new Button
            {
                Text = "Aktifleştir",
                Location = new Point(24, 160),
                Width = 392,
                Height = 40,
                BackColor = Color.FromArgb(79, 70, 229),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            _activateButton.FlatAppearance.BorderSize = 0;
            _activateButton.Click += OnActivateClick;

            _statusLabel = new Label
            {
                Location = new Point(24, 208),
                Width = 392,
                ForeColor = Color.FromArgb(220, 38, 38),
                AutoSize = false
            };

            Controls.Add(title);
            Controls.Add(subtitle);
            Controls.Add(licenseLabel);
            Controls.Add(_licenseBox);
            Controls.Add(_activateButton);
            Controls.Add(_statusLabel);

            // Pressing Enter in the key box runs OnActivateClick through this button.
            AcceptButton = _activateButton;
        }

        private async void OnActivateClick(object sender, EventArgs e)
        {
            // Trimming makes a whitespace-only entry count as empty, so it gets the required-field
            // message and no request is sent.
            var licenseKey = _licenseBox.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                _statusLabel.Text = "Lisans anahtarı zorunludur.";
                return;
            }

            // Disabling the button, which also stops Enter from firing it, keeps a second
            // activation from starting while this one awaits.
            _activateButton.Enabled = false;
            _statusLabel.ForeColor = Color.FromArgb(75, 85, 99);
            _statusLabel.Text = "Aktifleştiriliyor...";

            try
            {
                var api = new ApiClient(_config.ServerUrl);
                var result = await api.ActivateAsync(licenseKey, _config.DeviceName);

                // The config changes only after the server has accepted the key. If Save then
                // throws, the new values stay in memory while the error is shown.
                _config.LicenseKey = licenseKey;
                _config.CompanyName = result.CompanyName;
                _config.Save();

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _statusLabel.ForeColor = Color.FromArgb(220, 38, 38);
                // Shows the server's message or the connection text carried by ApiException, or
                // the message of any other exception.
                _statusLabel.Text = ex.Message;
                _activateButton.Enabled = true;
            }
        }
    }
}
