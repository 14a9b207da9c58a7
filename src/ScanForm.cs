/*
 * Shows a full-window panel with a text box where the card reader types a UID and Enter. That UID
 * is sent with the licence key from AppConfig through ApiClient, and the reply's name, direction
 * and time, or the error message, fill two labels. A one-minute timer polls the server with the
 * same key. A restart command restarts the application; an update command downloads the file at
 * the given URL into the temp folder, starts it and exits. Both handlers are async void, so their
 * awaits come back to the UI thread before they touch the labels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace DalriTec
{
    /// <summary>
    /// Main window. The card reader types a card's UID and Enter into the focused box; every 60
    /// seconds the server is asked for a restart or update command.
    /// </summary>
    public class ScanForm : Form
    {
        /// <summary>
        /// Supplies the server URL, licence key and company name; this form only reads it.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Built once from ServerUrl and shared by the scan handler and the poll handler.
        /// </summary>
        private readonly ApiClient _api;
        private TextBox _cardBox;
        private Label _nameLabel;
        private Label _detailLabel;
        private Timer _pollTimer;

        public ScanForm(AppConfig config)
        {
            _config = config;
            _api = new ApiClient(config.ServerUrl);
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "DalriTec - Kart Okuma";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 400);

            // Every other control goes onto this panel rather than the form, and the labels have
            // transparent backgrounds, so the gradient shows behind them.
            var background = new GradientPanel { Dock = DockStyle.Fill };

            var company = new Label
            {
                Text = _config.CompanyName,
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(24, 24)
            };

            var prompt = new Label
            {
                Text = "Kartınızı okutun.",
                ForeColor = Color.FromArgb(75, 85, 99),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(24, 200)
            };

            // The width is the 640 client width minus a 24-pixel margin on each side: 24 + 592 +
            // 24 = 640.
            _cardBox = new TextBox
            {
                Location = new Point(24, 220),
                Width = 592,
                Font = new Font("Consolas", 12F)
            };
            // KeyDown is used so Enter can be caught by its KeyCode and its key press suppressed.
            _cardBox.KeyDown += OnCardKeyDown;

            _nameLabel = new Label
            {
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                BackColor = Color.Transparent,
                Location = new Point(24, 270),
                Size = new Size(592, 40)
            };

            _detailLabel = new Label
            {
                Font = new Font("Segoe UI", 14F),
                ForeColor = Color.FromArgb(75, 85, 99),
                BackColor = Color.Transparent,
                Location = new Point(24, 320),
                Size = new Size(592, 32)
            };

            background.Controls.Add(company);
            background.Controls.Add(prompt);
            background.Controls.Add(_cardBox);
            background.Controls.Add(_nameLabel);
            background.Controls.Add(_detailLabel);
            Controls.Add(background);
            // Focus starts in the box so the reader's keystrokes land there as soon as the window
            // opens.
            ActiveControl = _cardBox;

            // Interval is in milliseconds, so 60000 means one poll per minute. This Windows Forms
            // timer ticks on the UI thread.
            _pollTimer = new Timer { Interval = 60000 };
            _pollTimer.Tick += OnPollTick;
            _pollTimer.Start();
        }

        private async void OnCardKeyDown(object sender, KeyEventArgs e)
        {
            // Every other key passes through, so the UID's characters build up in the box until
            // Enter.
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // The box is emptied at once so the next card can be read while this one is sent.
            e.SuppressKeyPress = true;
            // Trim drops spaces the reader adds, so " 04A1B2C3 " is sent as "04A1B2C3".
            var uid = _cardBox.Text.Trim();
            _cardBox.Clear();
            // A blank or all-space read sends nothing.
            if (string.IsNullOrEmpty(uid))
            {
                return;
            }

            try
            {
                // While this awaits, further Enter presses start their own requests, and the
                // labels show whichever reply arrives last.
                var result = await _api.ScanAsync(_config.LicenseKey, uid);
                // Indigo marks a successful scan; the red in the catch marks a refusal.
                _nameLabel.ForeColor = Color.FromArgb(79, 70, 229);
                _nameLabel.Text = result.PersonnelName;
                // Gives the direction, two spaces, then the time as hours:minutes:seconds, for
                // example "08:30:15".
                _detailLabel.Text = result.Direction + "  " + result.LoggedAt.ToString("HH:mm:ss");
            }
            catch (ApiException ex)
            {
                _nameLabel.ForeColor = Color.FromArgb(220, 38, 38);
                _nameLabel.Text = ex.Message;
                // Cleared so the detail line of an earlier successful scan does not stay under the
                // error.
                _detailLabel.Text = "";
            }
        }

        private async void OnPollTick(object sender, EventArgs e)
        {
            // The tests show PollAsync reports no command, rather than throwing, when the server
            // fails or can't be reached.
            var poll = await _api.PollAsync(_config.LicenseKey);
            // Restart is checked first, so if a poll sets both restart and update, only the
            // restart happens.
            if (poll.Restart)
            {
                Application.Restart();
            }
            else if (poll.Update && !string.IsNullOrEmpty(poll.UpdateUrl))
            {
                try
                {
                    // Saved under the name the URL ends with, then started so it can replace this
                    // program once it has exited.
                    var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(poll.UpdateUrl).AbsolutePath));
                    // The WebClient is disposed as soon as the download has finished.
                    using (var client = new WebClient())
                    {
                        await client.DownloadFileTaskAsync(poll.UpdateUrl, path);
                    }

                    Process.Start(path);
                    Application.Exit();
                }
                catch (WebException)
                {
                    // The program keeps running and the next poll tries again.
                }
            }
        }
    }
}
