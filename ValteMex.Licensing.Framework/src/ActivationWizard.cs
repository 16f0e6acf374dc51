/*
 * Collects an activation key in a fixed-size dialog and passes it to the license manager's
 * Activate, together with the product name, version and license version captured at construction.
 * The manager's message always replaces the status text. Only a successful activation sets
 * DialogResult to OK, which closes the modal dialog; otherwise the dialog stays open for another
 * try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Activates a product: the activation key goes to the licence server, and the license it
    /// returns is stored; a refusal is shown on the form.
    /// </summary>
    internal class ActivationWizard : Form
    {
        private readonly LicenseManager _manager;
        private readonly string _appName;
        private readonly ProductVersionData _productVersion;
        private readonly int _licenseVersion;
        private readonly TextBox _activationKey;
        private readonly Label _status;

        public ActivationWizard(LicenseManager manager, string appName, ProductVersionData productVersion, int licenseVersion)
        {
            _manager = manager;
            _appName = appName;
            _productVersion = productVersion;
            _licenseVersion = licenseVersion;

            Text = "Activate " + appName;
            ClientSize = new Size(420, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            // The version is shown through ProductVersionData.ToString, so 9.4 with specification
            // Beta reads 9.4 Beta, and an empty specification leaves just 9.4.
            Controls.Add(new Label { Name = "product", Text = "Product: " + appName + " " + productVersion, Location = new Point(12, 12), AutoSize = true });
            Controls.Add(new Label { Text = "Activation key:", Location = new Point(12, 44), AutoSize = true });
            _activationKey = new TextBox { Name = "activationKey", Location = new Point(110, 40), Width = 298 };
            Controls.Add(_activationKey);
            var activate = new Button { Name = "activateButton", Text = "Activate", Location = new Point(248, 110), Width = 75 };
            activate.Click += (sender, e) => Activate();
            Controls.Add(activate);
            var cancel = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(333, 110), Width = 75, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            _status = new Label { Name = "status", Location = new Point(12, 76), Size = new Size(396, 30) };
            Controls.Add(_status);
            // Enter triggers Activate, while Escape or Cancel closes the dialog with
            // DialogResult.Cancel without asking the manager.
            AcceptButton = activate;
            CancelButton = cancel;
        }

        /// <summary>
        /// Declared new so it hides Form.Activate, which makes the Click handler call this method
        /// instead.
        /// </summary>
        private new void Activate()
        {
            // Runs on the UI thread, so the dialog does not respond while the server is asked; the
            // key is sent exactly as typed.
            bool activated = _manager.Activate(_appName, _productVersion, _licenseVersion, _activationKey.Text, out string message);
            _status.Text = message;
            if (activated)
                DialogResult = DialogResult.OK;
        }
    }
}
