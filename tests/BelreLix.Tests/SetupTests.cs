/*
 * Registering through the Setup / Settings dialog, as MainForm.OpenSettings opens it, against the
 * stand-in API server.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelreLix.Tests
{
    public class SetupTests
    {
        private static void Fill(SetupForm dlg, string apiUrl, string clientName, string locationName)
        {
            // A button clicks only while its form is shown, as ShowDialog shows it.
            dlg.Show();
            var boxes = TestHost.AllControls(dlg).OfType<TextBox>().ToArray();
            boxes[0].Text = apiUrl; boxes[1].Text = clientName; boxes[2].Text = locationName;
            TestHost.Find<Button>(dlg, b => b.Text == "Register").PerformClick();
        }

        [Fact]
        public void RegisterStoresTheIdTheApiHandsOutAndTheWindowShowsIt()
        {
            TestHost.ClearConfig();
            using (var server = new ApiServer())
            using (var dlg = new SetupForm())
            {
                Fill(dlg, server.Url + "/", "Acme Dental", "Front Desk");
                Assert.Equal(DialogResult.OK, dlg.DialogResult);

                var cfg = RegistryHelper.LoadConfig();
                Assert.True(cfg.IsRegistered);
                Assert.Equal(server.Url, cfg.ApiBaseUrl.TrimEnd('/'));
                Assert.Equal("[]", server.Get($"/api/agents/{cfg.ComputerID}/results"));
                using (var form = new MainForm())
                {
                    Assert.Equal(cfg.ComputerID, TestHost.Find<TextBox>(form, t => t.ReadOnly && !t.Multiline).Text);
                    TestHost.Find<Label>(form, l => l.Text == "Acme Dental");
                    TestHost.Find<Label>(form, l => l.Text == "Front Desk");
                }
            }
        }

        [Fact]
        public void EmptyApiUrlIsRefusedAndNothingIsStored()
        {
            TestHost.ClearConfig();
            using (var dlg = new SetupForm())
            {
                Fill(dlg, "  ", "Acme Dental", "Front Desk");
                Assert.Equal(DialogResult.None, dlg.DialogResult);
                TestHost.Find<Label>(dlg, l => l.Text == "Enter the API URL before registering.");
                Assert.False(RegistryHelper.LoadConfig().IsRegistered);
            }
        }

        [Fact]
        public void UnreachableApiShowsTheErrorAndNothingIsStored()
        {
            TestHost.ClearConfig();
            using (var dlg = new SetupForm())
            {
                Fill(dlg, "http://127.0.0.1:" + TestHost.FreePort(), "Acme Dental", "Front Desk");
                Assert.Equal(DialogResult.None, dlg.DialogResult);
                TestHost.Find<Label>(dlg, l => l.Text.StartsWith("Registration failed: "));
                Assert.Equal("", RegistryHelper.LoadConfig().ApiBaseUrl);
            }
        }
    }
}
