/*
 * Shows a fixed dialog saying the given modem type is not supported. Loading fills the label with
 * the type name, and the button closes the form.
 */
namespace Chimera
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    public partial class ModemUnsupported : Form
    {
        private ModemType kind;
        private Dictionary<string, string> options;

        public ModemUnsupported(ModemType kind, Dictionary<string, string> options)
        {
            this.InitializeComponent();
            this.kind = kind;
            this.options = options;
        }

        private void ModemUnsupported_Load(object sender, EventArgs e)
        {
            // kind is formatted by its enum name, e.g. ModemType.genx shows as "genx".
            this.lblStatus.Text = $"This utility does not currently support the \"{kind}\" type of modem.\n" +
                "Please contact support and ask to have this modem added to the supported list.";
        }

        private void btnDone_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
