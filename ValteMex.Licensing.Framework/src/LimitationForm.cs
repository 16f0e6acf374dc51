using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Tells of a limitation of the product: the text, the product as title, a button with the
    /// caller's text (OK unless given), and an Activate button that opens the activation wizard
    /// when one is asked for.
    /// </summary>
    internal class LimitationForm : Form
    {
        public LimitationForm(string limitationText, string productName, string buttonText, Func<Form> activationWizard)
        {
            Text = productName;
            ClientSize = new Size(420, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Name = "limitationText", Text = limitationText, Location = new Point(12, 12), Size = new Size(396, 90) });
            var button = new Button { Name = "customButton", Text = buttonText ?? "OK", Location = new Point(333, 110), Width = 75, DialogResult = DialogResult.OK };
            Controls.Add(button);
            AcceptButton = button;

            if (activationWizard != null)
            {
                var activate = new Button { Name = "activateButton", Text = "Activate", Location = new Point(248, 110), Width = 75 };
                activate.Click += (sender, e) =>
                {
                    using (Form wizard = activationWizard())
                        wizard.ShowDialog(this);
                };
                Controls.Add(activate);
            }
        }
    }
}
