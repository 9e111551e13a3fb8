/*
 * Builds the window that shows log lines: a header, a read-only log box, and a bottom-docked
 * footer with a logo and two labels, all positioned by hand. On Load and on each non-minimized
 * resize, the log box is stretched to fill the space above the footer and the footer contents are
 * re-centered. A one-shot timer minimizes the window five seconds after Load. Log may be called
 * from any thread. A user close is always cancelled and, after a Yes answer, reported through
 * ApplicationExit instead.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;


namespace CertificateServer.Forms
{
    public class MainForm : Form
    {
        /// <summary>
        /// This box is created before the logo so that Log, which LoadLogoFromResources may call
        /// during construction, already has a box to write to.
        /// </summary>
        private readonly RichTextBox _logBox;
        /// <summary>
        /// Raised only from FormClosing after the user confirms. The form never closes itself
        /// there, so the subscriber decides what happens next.
        /// </summary>
        public event EventHandler ApplicationExit;
        /// <summary>
        /// The timer is started only from Load and fires once: its Tick handler minimizes the
        /// window and then stops the timer.
        /// </summary>
        private readonly Timer _minimizeTimer;
        private readonly PictureBox _logoPictureBox;
        private readonly Label _companyLabel;
        private readonly Label _webLabel;
        private readonly Label _subtitleLabel;
        private readonly Label _appNameLabel;
        private readonly Panel _footerPanel;

        public MainForm()
        {
            Text = "CertificateServer";
            Size = new Size(600, 450);
            MinimumSize = new Size(500, 350);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = SystemIcons.Shield;

            // Naziv aplikacije
            _appNameLabel = new Label
            {
                Text = "CertificateServer",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 20)
            };
            Controls.Add(_appNameLabel);

            // Podnaslov
            _subtitleLabel = new Label
            {
                Text = "Servis za dohvat certifikata i potpisivanje PDF dokumenata",
                Font = new Font("Segoe UI", 11),
                AutoSize = true,
                Location = new Point(20, _appNameLabel.Bottom + 5)
            };
            Controls.Add(_subtitleLabel);

            // Log box
            _logBox = new RichTextBox
            {
                Location = new Point(20, _subtitleLabel.Bottom + 20),
                Font = new Font("Consolas", 9),
                ReadOnly = true,
                BackColor = Color.White,
                Multiline = true,
                WordWrap = false
            };
            Controls.Add(_logBox);

            // Footer panel
            _footerPanel = new Panel
            {
                Height = 100,
                Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(250, 250, 250)
            };

            // Logo
            _logoPictureBox = new PictureBox
            {
                Image = LoadLogoFromResources(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(80, 80),
                Location = new Point(0, 10)
            };
            _footerPanel.Controls.Add(_logoPictureBox);

            // Naziv tvrtke
            _companyLabel = new Label
            {
                Text = "Primjer Softver d.o.o.",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true
            };
            _footerPanel.Controls.Add(_companyLabel);

            // Web adresa
            _webLabel = new Label
            {
                Text = "www.vendor.example",
                Font = new Font("Segoe UI", 10),
                AutoSize = true
            };
            _footerPanel.Controls.Add(_webLabel);

            // The footer is docked to the bottom at 100 px high. ResizeControls subtracts that
            // height so the log box ends 20 px above it.
            Controls.Add(_footerPanel);

            // Timer za minimizaciju
            _minimizeTimer = new Timer
            {
                Interval = 5000 // 5 sekundi
            };
            _minimizeTimer.Tick += (s, e) =>
            {
                WindowState = FormWindowState.Minimized;
                _minimizeTimer.Stop();
            };

            // Event handlers
            Resize += MainForm_Resize;
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
        }

        /// <summary>
        /// Returns null both when the embedded resource is missing and when it cannot be decoded,
        /// logging which case occurred. CenterFooterControls checks the resulting null Image to
        /// choose its layout.
        /// </summary>
        private Image LoadLogoFromResources()
        {
            try
            {
                // Tok ostaje otvoren: GDI+ ga koristi sve dok postoji slika
                var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CertificateServer.Resources.FF-logo.png");

                if (stream == null)
                {
                    Log("Upozorenje: Logo nije pronađen u resursima.");
                    return null;
                }

                return Image.FromStream(stream);
            }
            catch (Exception ex)
            {
                Log($"Greška pri učitavanju loga: {ex.Message}");
                return null;
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            ResizeControls();
            CenterFooterControls();
            _minimizeTimer.Start();
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // While minimized, layout is skipped and ShowInTaskbar is set on every minimize.
            if (WindowState == FormWindowState.Minimized)
            {
                ShowInTaskbar = true;
                return;
            }
            ResizeControls();
            CenterFooterControls();
        }

        private void CenterFooterControls()
        {
            // With a logo, the logo and company label are centered as one group of width logo + 10
            // + label. For a 584 px footer, an 80 px logo and a 150 px label, the logo starts at
            // (584 - 240) / 2 = 172. The two-label text block is then centered vertically against
            // the 80 px logo.
            if (_logoPictureBox.Image != null)
            {
                // Centriraj logo i naziv kao cjelinu
                _logoPictureBox.Location = new Point(
                    (_footerPanel.Width - (_logoPictureBox.Width + _companyLabel.Width + 10)) / 2,
                    (_footerPanel.Height - _logoPictureBox.Height) / 2
                );

                _companyLabel.Location = new Point(
                    _logoPictureBox.Right + 10,
                    _logoPictureBox.Top + (_logoPictureBox.Height - (_companyLabel.Height + _webLabel.Height + 5)) / 2
                );
            }
            else
            {
                // Ako nema loga, centriraj samo tekst
                _companyLabel.Location = new Point(
                    (_footerPanel.Width - _companyLabel.Width) / 2,
                    (_footerPanel.Height - (_companyLabel.Height + _webLabel.Height + 5)) / 2
                );
            }

            // Web adresa ispod naziva tvrtke
            _webLabel.Location = new Point(
                _companyLabel.Left,
                _companyLabel.Bottom + 5
            );
        }

        /// <summary>
        /// Intercepts only UserClosing. Other close reasons, such as Windows shutdown or
        /// Application.Exit, pass through and let the form close.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ako je X (Close) ili taskbar X kliknut, ugasi aplikaciju
            if (e.CloseReason == CloseReason.UserClosing)
            {
                var result = MessageBox.Show(
                    "Želite li zatvoriti CertificateServer?",
                    "Potvrda zatvaranja",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // Both answers cancel the close. On Yes the form raises ApplicationExit, and
                    // with no subscriber nothing further happens.
                    e.Cancel = true;
                    ApplicationExit?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void ResizeControls()
        {
            if (_logBox != null)
            {
                // The log box keeps 20 px margins on both sides. For a 600 x 400 client area with
                // the box at top 80, the width is 560 and the height is 400 - 80 - 100 - 20 = 200.
                _logBox.Width = ClientSize.Width - 40;
                _logBox.Height = ClientSize.Height - _logBox.Top - _footerPanel.Height - 20;
            }
        }

        public void Log(string message)
        {
            // A call from another thread is re-run through Invoke on the UI thread, and the caller
            // waits until the line is written.
            if (_logBox.InvokeRequired)
            {
                Invoke(new Action<string>(Log), message);
                return;
            }

            // Each line gets a local HH:mm:ss prefix, for example [14:05:09] message.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            _logBox.AppendText($"[{timestamp}] {message}\n");
            _logBox.ScrollToCaret();
        }
    }
}
