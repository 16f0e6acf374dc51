/*
 * Tests the licensing wrappers against a licence store in a fresh temporary folder and a licence
 * server on a loopback port. The static constructor gives both to the framework through
 * environment variables. The tests cover lookups that give null, the file layout of stored and
 * removed licences, feature checkout counts and the activation and limitation forms. ShowModally
 * reads and closes the modal forms from an Application.Idle handler, because the call that shows
 * them does not return until they close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ValteMex.Licensing.Framework;
using ValteMex.Licensing.KiwiCatTools.COMWrapper;
using Xunit;

namespace ValteMex.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// A new folder for each run, so licences left by earlier runs can't change the file
        /// checks.
        /// </summary>
        private static readonly string Store = Path.Combine(Path.GetTempPath(), "licenses-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The settings point the framework at a fresh store and at the licence server stand-in on
        /// this machine, before the one LicenseManager instance is made.
        /// </summary>
        static LicensingTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so that the licence server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string server = "http://localhost:" + port + "/";
            LicenseServer.Start(server);
            Environment.SetEnvironmentVariable("VALTEMEX_LICENSE_STORE", Store);
            Environment.SetEnvironmentVariable("VALTEMEX_LICENSE_SERVER", server);
        }

        private static byte[] License(string product, int familyId) => Encoding.UTF8.GetBytes(
            "<License Product=\"" + product + "\" LicenseVersion=\"9\" Type=\"VolumeCommercial\" FamilyId=\"" + familyId + "\" DisplayName=\"Syslog Server\" "
            + "ActivationKey=\"ABCD-1234\" Expiration=\"2030-06-30\" MaintenanceExpiration=\"2029-01-31\" Upgradable=\"true\">"
            + "<Feature Name=\"ValteMex.LicenseAmount\" Max=\"5\"/></License>");

        [Fact]
        public void GetLicenseHoldsNullOnAnEmptyStoreAndForALicenseTheServerRefuses()
        {
            var manager = new LicenseManagerWrapper();
            // A lookup that finds no licence gives null, which shows here as a
            // NullReferenceException on reading DisplayName.
            Assert.Throws<NullReferenceException>(() => manager.GetLicenseGen3("Empty", "9.4", string.Empty, 9, DateTime.Today, false, true).DisplayName);

            manager.StoreLicenseGen3("Refused", 9, LicenseTypeWrapper.VolumeCommercial, License("Refused", 1));
            // A stored licence that the server refuses is still not returned, by either the Gen3
            // lookup or the older one.
            Assert.Throws<NullReferenceException>(() => manager.GetLicenseGen3("Refused", "9.4", string.Empty, 9, DateTime.Today, false, true).DisplayName);
            Assert.Throws<NullReferenceException>(() => manager.GetLicense("Refused", "9.4", false, DateTime.Today).LicenseType);

            // A version without a minor part, "9" instead of "9.4", throws instead of giving null.
            Assert.Throws<ArgumentException>(() => manager.GetLicenseGen3("Refused", "9", string.Empty, 9, DateTime.Today, false, true));

            ProductLicenseWrapper interactive = null;
            // With the interactive flag set, the failed lookup shows the "Activate Empty" wizard,
            // and it still gives null once ShowModally closes that wizard.
            Assert.Equal(new[] { "Activate Empty" }, ShowModally(() => interactive = manager.GetLicenseGen3("Empty", "9.4", string.Empty, 9, DateTime.Today, true, true)));
            Assert.Throws<NullReferenceException>(() => interactive.ActivationKey);
        }

        [Fact]
        public void StoreKeepsTheBytesAndRemoveTakesThemByFamilyId()
        {
            var manager = new LicenseManagerWrapper();
            manager.StoreLicenseGen3("Syslog", 9, LicenseTypeWrapper.Commercial, License("Syslog", 7));
            manager.StoreLicense("Legacy", "9.4", LicenseTypeWrapper.Commercial, License("Legacy", 8));
            // Licences are kept as Store/product/major version/family id.lic, so StoreLicense with
            // "9.4" and StoreLicenseGen3 with 9 both write under folder "9".
            Assert.Equal(License("Syslog", 7), File.ReadAllBytes(Path.Combine(Store, "Syslog", "9", "7.lic")));
            Assert.Equal(License("Legacy", 8), File.ReadAllBytes(Path.Combine(Store, "Legacy", "9", "8.lic")));
            Assert.Throws<ArgumentException>(() => manager.StoreLicenseGen3("Syslog", 9, LicenseTypeWrapper.Commercial, Encoding.UTF8.GetBytes("no license")));

            // Removal goes by family id: 8 was never stored for Syslog, 7 is removed once, and a
            // second removal of 7 finds nothing.
            Assert.False(manager.RemoveLicenseGen3("Syslog", 9, 8));
            Assert.True(manager.RemoveLicenseGen3("Syslog", 9, 7));
            Assert.False(manager.RemoveLicenseGen3("Syslog", 9, 7));
            Assert.True(manager.RemoveLicense("Legacy", "9.4", 8));
            Assert.False(File.Exists(Path.Combine(Store, "Legacy", "9", "8.lic")));
        }

        [Fact]
        public void ProductLicenseBuiltDirectlyAnswersThroughTheWrapper()
        {
            var license = new ProductLicenseWrapper(new ProductLicense(License("Syslog", 7)));
            Assert.Equal(LicenseTypeWrapper.VolumeCommercial, license.LicenseType);
            Assert.Equal("Syslog", license.ProductName);
            Assert.Equal("9", license.ProductVersion);
            Assert.Equal("ABCD-1234", license.ActivationKey);
            Assert.Equal(new DateTime(2030, 6, 30), license.Expiration);
            Assert.True(license.Upgradable);

            Assert.Equal(5, license.GetFeature(WellKnownFeatures.LicenseAmountFeatureName).MaxValue);
            Assert.Throws<FeatureNotAvailableException>(() => license.GetFeature("Missing"));
            // GetFeature throws for a missing feature, but GetFeatureHelper returns false and sets
            // both counts to 0.
            Assert.False(license.GetFeatureHelper("Missing", out int avail, out int max));
            Assert.Equal((0, 0), (avail, max));

            // Max is 5: the first checkout of 3 gets 3, and the second gets only the 2 left, which
            // leaves 0 of 5.
            Assert.Equal(3, license.CheckoutFeature(WellKnownFeatures.LicenseAmountFeatureName, 3));
            Assert.Equal(2, license.CheckoutFeature(WellKnownFeatures.LicenseAmountFeatureName, 3));
            Assert.True(license.GetFeatureHelper(WellKnownFeatures.LicenseAmountFeatureName, out avail, out max));
            Assert.Equal((0, 5), (avail, max));
            // Checking in 9 returns 5, because the available count stops at Max.
            Assert.Equal(5, license.CheckinFeature(WellKnownFeatures.LicenseAmountFeatureName, 9));
            Assert.Equal(5, license.GetFeature(WellKnownFeatures.LicenseAmountFeatureName).Available);
        }

        [Fact]
        public void ActivationWizardShowsTheServersRefusal()
        {
            var manager = new LicenseManagerWrapper();
            foreach (Form wizard in new[] { manager.GetActivationWizardGen3("Syslog", "9.4", "Pro", 9, DateTime.Today), manager.GetActivationWizard("Syslog", "9.4", DateTime.Today) })
                using (wizard)
                {
                    wizard.Show();
                    wizard.Controls["activationKey"].Text = "ABCD-1234";
                    ((Button)wizard.Controls["activateButton"]).PerformClick();
                    Assert.Equal(LicenseServer.Refusal, wizard.Controls["status"].Text);
                }
            // After the refusals the store holds no Syslog licence: the version folder is either
            // absent or empty.
            Assert.False(Directory.Exists(Path.Combine(Store, "Syslog", "9")) && Directory.GetFiles(Path.Combine(Store, "Syslog", "9")).Any());
        }

        [Fact]
        public void LimitationFormsShowTheTextTitleButtonAndActivation()
        {
            var manager = new LicenseManagerWrapper();
            using (Form form = manager.GetShowLimitationForm("Trial ended.", "Syslog"))
            {
                Assert.Equal("Syslog", form.Text);
                Assert.Equal("Trial ended.", form.Controls["limitationText"].Text);
            }

            // Each entry reads title|text|button|activate text. ShowLimitation shows OK and the Ex
            // variants show the given Buy. Only the Gen3 call with activation enabled adds an
            // Activate button, and its click opens the wizard, which is why there is a second
            // entry.
            Assert.Equal(new[] { "Syslog|Trial ended.|OK|" }, ShowModally(() => manager.ShowLimitation("Trial ended.", "Syslog")));
            Assert.Equal(new[] { "Syslog|Trial ended.|Buy|" }, ShowModally(() => manager.ShowLimitationEx2("Trial ended.", "Syslog", "Buy")));
            Assert.Equal(new[] { "Syslog|Trial ended.|Buy|" }, ShowModally(() => manager.ShowLimitationEx("Trial ended.", "Buy", "Syslog", "9.4", false, DateTime.Today)));
            Assert.Equal(new[] { "Syslog|Trial ended.|Buy|Activate", "Activate Syslog" },
                ShowModally(() => manager.ShowLimitationGen3("Trial ended.", "Buy", "Syslog", "9.4", string.Empty, 9, true, DateTime.Today)));
        }

        /// <summary>
        /// Runs a call that shows forms modally; each form seen is described (title, text, button,
        /// Activate) and closed, once its Activate button, if any, has opened the wizard.
        /// </summary>
        private static List<string> ShowModally(Action show)
        {
            var seen = new List<string>();
            EventHandler idle = (sender, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                // The Tag marks a form that has already been described, since Idle fires many
                // times while one form stays open.
                if (top == null || top.Tag != null)
                    return;
                top.Tag = "seen";
                Control text = top.Controls["limitationText"], button = top.Controls["customButton"], activate = top.Controls["activateButton"];
                // A form without limitationText, such as the wizard, is described by its title
                // alone.
                seen.Add(text == null ? top.Text : top.Text + "|" + text.Text + "|" + button.Text + "|" + (activate?.Text ?? string.Empty));
                if (text != null && activate != null)
                    top.BeginInvoke(new Action(() => { ((Button)activate).PerformClick(); top.Close(); }));
                else
                    top.BeginInvoke(new Action(top.Close));
            };
            Application.Idle += idle;
            try
            {
                show();
            }
            finally
            {
                // The handler is removed in finally so that it can't act on forms from later
                // tests.
                Application.Idle -= idle;
            }
            return seen;
        }
    }
}
