// Stand-in signature card: not a real card. Answers the commands that APDUMaster and ATrust send
// to its type: SELECT (by AID, file id and path), READ BINARY, VERIFY, MSE SET, PSO HASH, PSO
// COMPUTE DIGITAL SIGNATURE (short and extended length), GET DATA and the A-Trust serial command.
// Anything else gets an ISO refusal status word.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SmartCard
{
    public enum CardType
    {
        GT_OS_5_3,
        GT_OS_5_0,
        AT_OS_5_3,
        AT_OS_4_0
    }

    public class Card
    {
        private const int FileSize = 2048;
        private static readonly byte[] ATrustAid = { 0xA0, 0x00, 0x00, 0x01, 0x18, 0x45, 0x43 };

        private readonly CardType m_type;
        private readonly byte[] m_pinBlock;
        private readonly Pki m_pki;
        private readonly byte[] m_serial = new byte[8];
        private readonly Dictionary<string, byte[]> m_files = new Dictionary<string, byte[]>();
        private readonly HashSet<string> m_folders = new HashSet<string> { "MF" };

        // Volatile state, dropped at power off and reset.
        private string m_folder;
        private byte[] m_file;
        private bool m_pinVerified;
        private byte[] m_hash;

        public Card(CardType type, string pin, Pki pki)
        {
            m_type = type;
            m_pki = pki;
            // The serial is drawn at random on each start, so it changes from run to run, unlike a
            // real card, whose serial number stays fixed.
            RandomNumberGenerator.Create().GetBytes(m_serial);

            switch (type)
            {
                case CardType.GT_OS_5_3:
                case CardType.GT_OS_5_0:
                    // ATRs of the form that APDUMaster.GetCardType tells apart (the last byte is TCK).
                    Atr = WithCheckByte(type == CardType.GT_OS_5_3 ? "3BD218008131FE58C903" : "3BD218008131FE58C901");
                    // GT: ASCII digits padded with FF to 12 bytes (5.0), format 2 (5.3).
                    m_pinBlock = type == CardType.GT_OS_5_0 ? Pad(pin.Select(c => (byte)c), 12, 0xFF) : Format2(pin);
                    m_files["PATH:1160C001"] = File(pki.CardCertificate);
                    m_files["PATH:11606301"] = File(pki.IssuingCertificate);
                    m_files["PATH:11606302"] = File(pki.RootCertificate);
                    m_files["PATH:1FFF"] = new byte[0];
                    break;
                case CardType.AT_OS_5_3:
                    Atr = WithCheckByte("3BDF18008131FE588031B05202046405C903AC73B7B1D4");
                    m_pinBlock = Format2(pin);
                    m_folders.Add("MF/DF01");
                    m_files["MF/DF01/C000"] = File(pki.CardCertificate);
                    break;
                case CardType.AT_OS_4_0:
                    Atr = WithCheckByte("3BBF11008131FE45455041000000000000000000000000");
                    // ASCII digits, zero-terminated: padded with 00 to 8 bytes.
                    m_pinBlock = Pad(pin.Select(c => (byte)c), 8, 0x00);
                    m_folders.Add("AID");
                    m_files["AID/C002"] = File(pki.CardCertificate);
                    break;
            }
            PowerOff();
        }

        public byte[] Atr { get; private set; }

        private bool IsGT
        {
            get { return m_type == CardType.GT_OS_5_3 || m_type == CardType.GT_OS_5_0; }
        }

        public void PowerOff()
        {
            m_folder = "MF";
            m_file = null;
            m_pinVerified = false;
            m_hash = null;
        }

        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 4)
                return Status(0x6700);

            byte[] data;
            int le;
            if (!Parse(apdu, out data, out le))
                return Status(0x6700);

            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            if (cla == 0x80 && ins == 0xF6 && !IsGT)
                return Status(0x9000, m_serial);
            if (cla != 0x00)
                return Status(0x6E00);

            switch (ins)
            {
                case 0xA4:
                    return Select(p1, data);
                case 0xB0:
                    return ReadBinary(((p1 & 0x7F) << 8) | p2, le);
                case 0x20:
                    // Every wrong PIN answers 63C2 (two tries left), and no counter is ever
                    // lowered or blocked, unlike a real card, which counts down its retry counter
                    // on each failure and blocks the PIN after the last one.
                    m_pinVerified = data != null && data.SequenceEqual(m_pinBlock);
                    return Status(m_pinVerified ? 0x9000 : 0x63C2);
                case 0x22:
                    return Status(0x9000);
                case 0x2A:
                    return PerformSecurityOperation(p1, p2, data);
                case 0xCA:
                    if (IsGT && p1 == 0x01 && p2 == 0x81)
                        return Status(0x9000, m_serial);
                    if (IsGT && p1 == 0x01 && p2 == 0x82)
                        return Status(0x9000, new byte[] { 0xC9, (byte)(m_type == CardType.GT_OS_5_3 ? 0x03 : 0x01) });
                    return Status(0x6A88);
                default:
                    return Status(0x6D00);
            }
        }

        private byte[] Select(byte p1, byte[] data)
        {
            if (data == null)
                return Status(0x6700);
            string id = BitConverter.ToString(data).Replace("-", "");

            if (p1 == 0x04)
            {
                if (m_type != CardType.AT_OS_4_0 || !data.SequenceEqual(ATrustAid))
                    return Status(0x6A82);
                m_folder = "AID";
                m_file = null;
                return Status(0x9000);
            }
            if (p1 == 0x08)
                return SelectFile("PATH:" + id);
            if (p1 == 0x00)
            {
                if (id == "3F00")
                {
                    m_folder = "MF";
                    m_file = null;
                    return Status(0x9000);
                }
                // The file id is looked up in the current folder, then in the master file.
                foreach (string folder in new[] { m_folder, "MF" })
                {
                    if (m_folders.Contains(folder + "/" + id))
                    {
                        m_folder = folder + "/" + id;
                        m_file = null;
                        return Status(0x9000);
                    }
                    if (m_files.ContainsKey(folder + "/" + id))
                        return SelectFile(folder + "/" + id);
                }
            }
            return Status(0x6A82);
        }

        private byte[] SelectFile(string key)
        {
            byte[] file;
            if (!m_files.TryGetValue(key, out file))
                return Status(0x6A82);
            m_file = file;
            return Status(0x9000);
        }

        /// <summary>
        /// A read past the end answers 6B00; one that reaches the end gives the bytes there with
        /// 6282.
        /// </summary>
        private byte[] ReadBinary(int offset, int le)
        {
            if (m_file == null)
                return Status(0x6986);
            if (offset >= m_file.Length)
                return Status(0x6B00);
            int count = Math.Min(le, m_file.Length - offset);
            byte[] chunk = new byte[count];
            Array.Copy(m_file, offset, chunk, 0, count);
            return Status(count < le ? 0x6282 : 0x9000, chunk);
        }

        private byte[] PerformSecurityOperation(byte p1, byte p2, byte[] data)
        {
            if (p1 == 0x90)
            {
                // PSO HASH: the hash is kept for the signature that follows.
                if (data == null || data.Length != 32)
                    return Status(0x6A80);
                m_hash = data;
                return Status(0x9000);
            }
            if (p1 == 0x9E && p2 == 0x9A)
            {
                byte[] hash = data ?? m_hash;
                if (!m_pinVerified)
                    return Status(0x6982);
                if (hash == null || hash.Length != 32)
                    return Status(0x6985);
                return Status(0x9000, m_pki.Sign(hash));
            }
            return Status(0x6A86);
        }

        /// <summary>
        /// Splits the command body into data and Le, short or extended length; false for a body
        /// that is neither.
        /// </summary>
        private static bool Parse(byte[] apdu, out byte[] data, out int le)
        {
            data = null;
            le = 0;
            int body = apdu.Length - 4;
            if (body == 0)
                return true;
            if (body == 1)
            {
                le = apdu[4] == 0 ? 256 : apdu[4];
                return true;
            }
            if (apdu[4] != 0)
            {
                int lc = apdu[4];
                if (body != 1 + lc && body != 2 + lc)
                    return false;
                data = apdu.Skip(5).Take(lc).ToArray();
                if (body == 2 + lc)
                    le = apdu[5 + lc] == 0 ? 256 : apdu[5 + lc];
                return true;
            }
            if (body == 3)
            {
                le = (apdu[5] << 8) | apdu[6];
                le = le == 0 ? 65536 : le;
                return true;
            }
            int lcExtended = (apdu[5] << 8) | apdu[6];
            if (body != 3 + lcExtended && body != 5 + lcExtended)
                return false;
            data = apdu.Skip(7).Take(lcExtended).ToArray();
            if (body == 5 + lcExtended)
            {
                le = (apdu[7 + lcExtended] << 8) | apdu[8 + lcExtended];
                le = le == 0 ? 65536 : le;
            }
            return true;
        }

        private static byte[] Status(int statusWord, byte[] data = null)
        {
            data = data ?? new byte[0];
            byte[] response = new byte[data.Length + 2];
            Array.Copy(data, response, data.Length);
            response[data.Length] = (byte)(statusWord >> 8);
            response[data.Length + 1] = (byte)statusWord;
            return response;
        }

        /// <summary>
        /// A transparent file of fixed size: the DER certificate at the start, zeros after it.
        /// </summary>
        private static byte[] File(byte[] content)
        {
            byte[] file = new byte[FileSize];
            Array.Copy(content, file, content.Length);
            return file;
        }

        private static byte[] Pad(IEnumerable<byte> bytes, int length, byte filler)
        {
            return bytes.Concat(Enumerable.Repeat(filler, length)).Take(length).ToArray();
        }

        /// <summary>
        /// ISO 9564 format 2: 0x20 | length, the digits packed two a byte, F-padded to 8 bytes.
        /// </summary>
        private static byte[] Format2(string pin)
        {
            string hex = (pin + new string('F', 14)).Substring(0, 14);
            return new[] { (byte)(0x20 | pin.Length) }.Concat(Enumerable.Range(0, 7).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16))).ToArray();
        }

        /// <summary>
        /// Appends TCK, the XOR of every byte after TS.
        /// </summary>
        private static byte[] WithCheckByte(string hex)
        {
            byte[] atr = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            return atr.Concat(new[] { atr.Skip(1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)) }).ToArray();
        }
    }
}
