/*
 * Checks a pasted export of signed receipts. It pulls the compact JWS strings out of the text,
 * then for each one verifies the signature against the certificate box, decrypts the turnover
 * field with the Base64 AES key, and compares the receipt's stored previous-hash field with a
 * short hash of the preceding receipt. btnVerifyChain_Click drives this, calling
 * ConvertExportFileToStringArray once and then ComputeJWSSha and VerifyReceipt for each receipt.
 * The m_COM object, set by the constructor, supplies Base64URL decoding, JWS verification and
 * AES-CTR decryption.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tester
{
    public partial class FormVerifyExport : Form
    {
        private RKSVComComplete.RKSVCOM m_COM;

        public FormVerifyExport(RKSVComComplete.RKSVCOM com)
        {
            InitializeComponent();
            m_COM = com;
        }

        private void btnPaste_Click(object sender, EventArgs e)
        {
            // A clipboard without text yields null, which leaves the input box empty.
            String Clptxt = (String)Clipboard.GetData(DataFormats.Text);
            tbInput.Text = Clptxt;
        }

        /// <summary>
        /// Appends each property name and value of every object in a top-level JSON array to the
        /// messages box; parse or conversion errors are shown in a message box instead.
        /// </summary>
        private void PrepareArray()
        {
            try
            {
                string input = tbInput.Text;
                JArray parsedJson = JArray.Parse(input);
                string name, value;
                foreach (JObject parsed in parsedJson.Children<JObject>())
                    foreach (JProperty x in parsed.Properties())
                    {
                        name = x.Name;
                        value = (string)x.Value;
                        tbOutput.Text = tbOutput.Text + name + " -- " + value + "\r\n";
                    }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Splitting on double quotes isolates each quoted string, and only pieces longer than 20
        /// characters that start with the fixed 20-character prefix are kept; if anything throws,
        /// receipts is set to null.
        /// </summary>
        private void ConvertExportFileToStringArray(string input, out List<string> receipts)
        {
            try
            {
                receipts = new List<string>();
                string[] SJWS = Regex.Split(input, "\"");
                foreach (string s in SJWS)
                {
                    if (s.Length > 20 && s.Substring(0, 20) == "eyJhbGciOiJFUzI1NiJ9")
                        receipts.Add(s);
                }
            }
            catch (Exception)
            {
                receipts = null;
            }
        }

        private void tbOutput_TextChanged(object sender, EventArgs e)
        {

        }

        private void btnVerifyChain_Click(object sender, EventArgs e)
        {
            tbOutput.Text = "";

            /* Split Beleg, check Signature, decrypt AES */
            bool sigDefect;
            bool sigValid;
            string umsatz;
            string sigCertSerial;
            string ReNum;
            string sigLast;

            List<string> receipts;
            ConvertExportFileToStringArray(tbInput.Text, out receipts);

            int cnt = 1;
            string hashTMP;
            // The first receipt's previous-hash field is compared with the hash of this fixed
            // text, and every later receipt with the hash of the full preceding receipt string.
            string PreEndTMP = "CASHBOX-DEMO-1";
            string ChainOk;

            foreach (string receipt in receipts)
            {
                hashTMP = ComputeJWSSha(PreEndTMP);
                VerifyReceipt(receipt, tbAes.Text, tbCert.Text, out sigDefect, out sigValid, out umsatz, out sigCertSerial, out ReNum, out sigLast);
                if (sigLast == hashTMP) ChainOk = "Chain OK"; else ChainOk = "Chain Broken";
                tbOutput.Text = tbOutput.Text + cnt++ + " - ReNum: " + ReNum + "  --  Signature: " + Valid(sigValid) + " --- SigDefect: " + Defect(sigDefect) + " SN: " + sigCertSerial + " Umsatz: " + umsatz + " Chain: " + ChainOk + "\r\n";
                PreEndTMP = receipt;
            }
        }

        /// <summary>
        /// Keeps only the first 8 bytes of the SHA-256 digest, so the Base64 result is always 12
        /// characters ending in one '=' (two full 3-byte groups plus one 2-byte group).
        /// </summary>
        private string ComputeJWSSha(string jws)
        {
            SHA256Managed crypt = new SHA256Managed();
            byte[] JWSBA = crypt.ComputeHash(Encoding.UTF8.GetBytes(jws));
            byte[] JWSBA64 = new byte[8];
            Buffer.BlockCopy(JWSBA, 0, JWSBA64, 0, JWSBA64.Length);
            return Convert.ToBase64String(JWSBA64);
        }

        private string Valid(bool val)
        {
            if (val) return "Valid"; else return "NOT valid";
        }

        private string Defect(bool val)
        {
            if (val) return "Defect"; else return "working";
        }

        /// <summary>
        /// Expects a dot-separated JWS whose payload, once Base64URL-decoded and stripped of its
        /// first character, splits on underscores: index 1 is the cashbox id, 2 the receipt number,
        /// 9 the encrypted turnover, 10 the certificate serial and 11 the previous-receipt hash.
        /// </summary>
        private void VerifyReceipt(string toSplit, string aes, string certificate, out bool sigDefect, out bool sigValid, out string umsatz, out string sigCertSerial, out string reNum, out string sigLast)
        {
            /* 
             * JWS verifizieren
             * AES Umsatz entschlüsseln
             */
            string[] SJWS = toSplit.Split('.');
            string header, payload, signature;
            header = SJWS[0];
            payload = SJWS[1];
            signature = SJWS[2];

            byte[] decbytes = m_COM.DecodeBase64URL(payload);
            string decString = System.Text.Encoding.UTF8.GetString(decbytes);
            decString = decString.Substring(1, decString.Length - 1);
            string[] beleg = decString.Split(new Char[] { '_' });

            string kassenId, ReNum, sigCert, sigPrev;

            kassenId             = beleg[1];
            ReNum                = beleg[2];
            sigCert              = beleg[10];
            sigPrev              = beleg[11];

            // A signature equal to this fixed marker is reported as a defective device and is not
            // verified.
            if (signature == "U2ljaGVyaGVpdHNlaW5yaWNodHVuZyBhdXNnZWZhbGxlbg")
            {
                sigDefect = true;
                sigValid = false;
            }
            else
            {
                bool ret = m_COM.VerifyJWS(toSplit, certificate);
                if (ret)
                {
                    sigValid = true;
                    sigDefect = false;
                }
                else
                {
                    sigValid = false;
                    sigDefect = false;
                }
            }

            /* AES */
            byte[] AESKEY = Convert.FromBase64String(aes);
            byte[] inputBytes = Convert.FromBase64String(beleg[9]);
            byte[] output;
            byte[] number = new byte[8];

            m_COM.DecryptAES256_CTR(inputBytes, out output, AESKEY, kassenId, ReNum);

            // Reverses the decrypted bytes so a big-endian value reads correctly through
            // BitConverter on little-endian machines; e.g. bytes 04 D2 become number[0]=D2,
            // number[1]=04, giving 1234 and an amount of 12.34.
            int x = output.Length - 1;
            for (int cnt = 0; cnt < output.Length; cnt++) number[x--] = output[cnt];

            string testUmsatz = System.Text.Encoding.UTF8.GetString(inputBytes);

            // If the decoded field text is STO or TRA, that text is reported in place of an
            // amount.
            if (testUmsatz != "STO" && testUmsatz != "TRA")
            {
                Int64 iTmp64 = BitConverter.ToInt64(number, 0);
                Decimal dTmp64 = Convert.ToDecimal(iTmp64) / 100;
                umsatz = dTmp64.ToString();
            }
            else
            {
                umsatz = testUmsatz;
            }
            /* Output */
            sigCertSerial = sigCert;
            reNum = ReNum;
            sigLast = sigPrev;
        }
    }
}
