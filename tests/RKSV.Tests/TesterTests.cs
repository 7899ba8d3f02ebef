/*
 * Drives the Tester application's forms against the shared card fixture. One test clicks the main
 * window's button and expects a verify dialog. The other signs a chain of seven receipts on the
 * card, alters one and drops another, exports them, then reads the dialog's output line by line.
 * Private controls are reached by reflection through the field names the forms use.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using RKSV.Light;
using RKSV.Light.APDU;
using RKSV.Light.Shared;
using RKSVComComplete;
using Tester;
using Xunit;

namespace RKSV.Tests
{
    /// <summary>
    /// The tester: its main window, and the verify dialog on an export of receipts signed on the
    /// stand-in card.
    /// </summary>
    [Collection("cards")]
    public class TesterTests
    {
        /// <summary>
        /// The "cards" collection gives every test in it the same fixture instance, and tests in it
        /// never run in parallel.
        /// </summary>
        private readonly StandInCards m_cards;

        public TesterTests(StandInCards cards)
        {
            m_cards = cards;
        }

        [Fact]
        public void Main_window_opens_the_verify_dialog()
        {
            using (var tester = new FormTester())
            {
                tester.Show();
                ((Button)Control("btnVerifyExport", tester)).PerformClick();

                // After the click, exactly one FormVerifyExport must be among the forms owned by
                // the main window.
                Assert.Single(tester.OwnedForms.OfType<FormVerifyExport>());
            }
        }

        [Fact]
        public void Verify_all_receipts_reports_signature_turnover_and_chain()
        {
            // Use returns the reader holding a GT 5.3 card, starting one only if that reader
            // doesn't already report it.
            string reader = m_cards.Use(CardOSVersion.GT_OS_5_3);
            var com = new RKSVCOM();
            string certificate = null, chain = null;
            com.GetCardCertificate(reader, ref certificate, ref chain);
            // The AES key bytes are 0, 3, 6 … 93.
            byte[] aesKey = Enumerable.Range(0, 32).Select(i => (byte)(3 * i)).ToArray();

            var light = new RKSVLight();
            // The first receipt chains to the cashbox ID, and each later one chains to the JWS of
            // the receipt before it.
            string previous = "CASHBOX-DEMO-1";
            string[] receipts = new string[7];
            for (int n = 1; n <= 7; n++)
            {
                // Turnover is 10 times the receipt number: 10, 20 … 70.
                RKSVReceipt receipt = CardJobsTests.Receipt(n.ToString(), 10m * n, previous);
                RKSVReceiptOutput output;
                // Receipts 3 and 4 are signed as special receipts, so their output lines show STO
                // and TRA instead of an amount.
                if (n == 3 || n == 4)
                    light.SignReceiptSpecial(n == 3 ? "STO" : "TRA", receipt, out output, aesKey, reader, StandInCards.Pin);
                else
                    light.SignReceipt(receipt, out output, aesKey, reader, n == 5 ? "000000" : StandInCards.Pin, reader);
                receipts[n - 1] = previous = output.JWSToken;
            }
            // The second receipt's signature is changed, and the sixth is left out.
            receipts[1] = receipts[1].Substring(0, receipts[1].Length - 4) + (receipts[1].EndsWith("AAAA") ? "BBBB" : "AAAA");
            string export = null;
            // Index 5, the sixth receipt, is left out, so six lines come back and the last one
            // (ReNum 7) loses its predecessor.
            com.ExportJWS(certificate, chain, receipts.Where((r, i) => i != 5).ToArray(), ref export);

            var dialog = new FormVerifyExport(com);
            Control("tbInput", dialog).Text = export;
            Control("tbCert", dialog).Text = certificate;
            Control("tbAes", dialog).Text = Convert.ToBase64String(aesKey);
            // The dialog is never shown, and PerformClick does nothing on a control that can't be
            // selected, so the protected OnClick is called directly.
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Control("btnVerifyChain", dialog), new object[] { EventArgs.Empty });

            // The certificate's serial number is read in the same form the dialog prints after SN.
            string serial = new X509Certificate2(Convert.FromBase64String(certificate)).SerialNumber;
            // Output lines are split on CRLF, with empty entries dropped.
            string[] lines = Control("tbOutput", dialog).Text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "1 - ReNum: 1  --  Signature: Valid --- SigDefect: working SN: " + serial + " Umsatz: 10 Chain: Chain OK",
                "2 - ReNum: 2  --  Signature: NOT valid --- SigDefect: working SN: " + serial + " Umsatz: 20 Chain: Chain OK",
                "3 - ReNum: 3  --  Signature: Valid --- SigDefect: working SN: " + serial + " Umsatz: STO Chain: Chain Broken",
                "4 - ReNum: 4  --  Signature: Valid --- SigDefect: working SN: " + serial + " Umsatz: TRA Chain: Chain OK",
                "5 - ReNum: 5  --  Signature: NOT valid --- SigDefect: Defect SN: " + serial + " Umsatz: 50 Chain: Chain OK",
                "6 - ReNum: 7  --  Signature: Valid --- SigDefect: working SN: " + serial + " Umsatz: 70 Chain: Chain Broken",
            }, lines);
        }

        private static Control Control(string name, Form form)
        {
            // The field is looked up by name on the form's runtime type; an unknown name gives a
            // null FieldInfo, so the call throws.
            return (Control)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }
    }
}
