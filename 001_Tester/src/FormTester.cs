/*
 * Shows one button that opens FormVerifyExport as a window owned by this form; every window opened
 * this way shares the single RKSVCOM object created with the form.
 */
using System;
using System.Windows.Forms;

namespace Tester
{
    public partial class FormTester : Form
    {
        private RKSVComComplete.RKSVCOM m_COM;

        public FormTester()
        {
            InitializeComponent();
            m_COM = new RKSVComComplete.RKSVCOM();
        }

        private void btnVerifyExport_Click(object sender, EventArgs e)
        {
            new FormVerifyExport(m_COM).Show(this);
        }
    }
}
