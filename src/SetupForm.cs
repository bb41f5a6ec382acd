/*
 * The modal Setup / Settings dialog that MainForm opens. It shows the stored API URL, client name
 * and location name; Register sends them with this computer's name to the SyleLia API and, when
 * the API hands out a Computer ID, stores all four in the registry and closes with OK, so
 * MainForm's refresh shows the registration. A refusal or failure is shown in the dialog and
 * nothing is stored.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BelreLix
{
    public class SetupForm : Form
    {
        private TextBox _txtApiUrl, _txtClientName, _txtLocationName;
        private Button  _btnRegister, _btnCancel;
        private Label   _lblMessage;

        public SetupForm()
        {
            BuildUI();
            Icon = AppResources.AppIcon;

            var cfg = RegistryHelper.LoadConfig();
            _txtApiUrl.Text       = cfg.ApiBaseUrl;
            _txtClientName.Text   = cfg.ClientName;
            _txtLocationName.Text = cfg.LocationName;
        }

        // -------------------------------------------------------
        // UI construction
        // -------------------------------------------------------
        private void BuildUI()
        {
            Text            = "BelreLix – Setup / Settings";
            Size            = new Size(460, 270);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.WhiteSmoke;

            int x = 16, y = 16;
            Controls.Add(new Label
            {
                Text = "Register this computer with SyleLia", Location = new Point(x, y), AutoSize = true,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                ForeColor = Color.DimGray
            });
            y += 30;

            // Each row advances y by 30 through the ref parameter of AddFieldRow.
            AddFieldRow(ref y, "API URL:",       out _txtApiUrl);
            AddFieldRow(ref y, "Client Name:",   out _txtClientName);
            AddFieldRow(ref y, "Location Name:", out _txtLocationName);

            _lblMessage = new Label
            {
                Location  = new Point(x, y), Size = new Size(412, 36),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_lblMessage);
            y += 44;

            _btnRegister = new Button { Text = "Register", Location = new Point(232, y), Size = new Size(100, 28) };
            _btnCancel   = new Button { Text = "Cancel",   Location = new Point(340, y), Size = new Size(88, 28),
                                        DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _btnRegister, _btnCancel });
            _btnRegister.Click += (s, e) => Register();
            AcceptButton = _btnRegister;
            CancelButton = _btnCancel;
        }

        private void AddFieldRow(ref int y, string labelText, out TextBox valueBox)
        {
            Controls.Add(new Label
            {
                Text      = labelText, Location = new Point(16, y + 2), Size = new Size(110, 18),
                Font      = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            valueBox = new TextBox { Location = new Point(132, y), Size = new Size(296, 20) };
            Controls.Add(valueBox);
            y += 30;
        }

        // -------------------------------------------------------
        // Registration
        // -------------------------------------------------------
        private void Register()
        {
            string apiUrl = _txtApiUrl.Text.Trim();
            if (apiUrl.Length == 0)
            {
                ShowMessage("Enter the API URL before registering.", Color.DarkOrange);
                _txtApiUrl.Focus();
                return;
            }

            ShowMessage("Registering…", Color.DimGray);
            Cursor = Cursors.WaitCursor;
            try
            {
                var cfg = new AgentConfig
                {
                    ApiBaseUrl   = apiUrl,
                    ClientName   = _txtClientName.Text.Trim(),
                    LocationName = _txtLocationName.Text.Trim()
                };
                cfg.ComputerID = new ApiClient(apiUrl).Register(SystemInfo.GetComputerName(), cfg.ClientName, cfg.LocationName);
                RegistryHelper.SaveConfig(cfg);
                Logger.Write($"Registered with SyleLia at {apiUrl} as Computer ID {cfg.ComputerID}.", EventLogEntryType.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ShowMessage("Registration failed: " + ex.Message, Color.Firebrick);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void ShowMessage(string text, Color color)
        {
            _lblMessage.Text      = text;
            _lblMessage.ForeColor = color;
            // The label is painted now, since the registration call blocks this thread.
            _lblMessage.Refresh();
        }
    }
}
