/*
 * Generates and checks machine-bound license keys, and stores an encrypted configuration. In the
 * first scheme, the identity of the first processor is hashed into a machine code. That code is
 * the AES key that encrypts a SHA-256 of the license validity dates, and VerifyLicense repeats the
 * hash and decryption and compares the bytes. In the second scheme, each byte of a 32-byte machine
 * code is halved and then encrypted with a key read through the native GetLicense export;
 * VerifyFastLicense halves the local code the same way before comparing. The configuration object
 * is binary-serialized and encrypted with the key field, and an activation string is kept in a
 * current-user registry key, all ciphers being AES in CBC mode with zero padding.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using RKSV.Light.Common;
using RKSVComComplete;
using Microsoft.Win32;

namespace RKSV.Common.Configuration
{
    /// <summary>
    /// Hilfsklasse zum Generieren einer Lizenz. Lizenz ist an eine vorgegebene Maschinen ID gebunden und hat eine Gültigkeitsperiode
    /// </summary>
    public class ClientConfig
    {
        /// <summary>
        /// Native export that writes Base64 text into the caller's buffer. Both Fixed methods pass
        /// a builder of capacity 80 and use only its first 44 characters as the key.
        /// </summary>
        [DllImport("RKSV.License.dll")]
        public static extern void GetLicense(StringBuilder val);

        /// <summary>
        /// AES KEy für die Maschinensicherheit
        /// </summary>
        byte[] m_settingsdecryptorarray = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        
        public ClientConfig()
        {
        }

        /// <summary>
        /// Erstellt eine eindeutige MachineID: 
        /// </summary>
        public string CreateMachineCode()
        {
            string machinecode = "";

            // Queries WMI for Win32_Processor instances. Because of the break below, only the
            // first instance returned is used.
            System.Management.ManagementClass managementClass = new System.Management.ManagementClass("win32_processor");
            System.Management.ManagementObjectCollection managementCollection = managementClass.GetInstances();
            // If WMI returns no processor, id stays empty and the hash is taken over zero bytes,
            // so a code is still produced.
            string id = "";
            foreach (System.Management.ManagementObject mo in managementCollection)
            {
                // Value.ToString() throws if either property is null. The exception is not caught
                // in this method and reaches the caller, including VerifyLicense.
                id = mo.Properties["processorID"].Value.ToString() + mo.Properties["Revision"].Value.ToString();

                break;
            }


            // SHA-256 always gives 32 bytes, so the Base64 result is always 44 characters. Decoded
            // again, it is a valid AES-256 key for CreateLicense and VerifyLicense.
            System.Security.Cryptography.SHA256 sha256 = SHA256.Create();

            byte[] sData = sha256.ComputeHash(Encoding.UTF8.GetBytes(id));

            machinecode = Convert.ToBase64String(sData);


            return machinecode;

        }


        /// <summary>
        /// Erstellt den Lizenzschlüssel aus einer MachineID und einer Gültigkeit
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public RetVal CreateLicense(ref RKSVConfiguration config)
        {

            try
            {


                System.Security.Cryptography.SHA256Managed sha256 = new SHA256Managed();

                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                // The long date strings depend on the current culture. A license therefore
                // verifies only where ToLongDateString yields the same text for both dates as when
                // it was created.
                byte[] pretext = enc.GetBytes(config.LicenseValidFrom.ToLongDateString() + config.LicenseValidTo.ToLongDateString());

                // The 32-byte hash is the plaintext. At exactly two AES blocks, zero padding adds
                // nothing and the ciphertext is 32 bytes, the length VerifyLicense demands.
                byte[] hash = sha256.ComputeHash(pretext);
                byte[] encrypted;


                // The first 16 bytes of the date text become the IV and the decoded machine code
                // becomes the key. A date text shorter than 16 bytes, or a code that does not
                // decode to a valid key size, makes AES throw, which turns into error code 1.
                EncryptAES256(hash, out encrypted, pretext.Take(16).ToArray(), Convert.FromBase64String(config.MachineCode));

                config.LicenseString = Convert.ToBase64String(encrypted);
                
                return RetVal.OK();
            }
            catch( Exception ex )
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        public string CreateFastMachineCode()
        {
            // Returns the code from CpuID unchanged. CreateFastLicense requires such a code to
            // decode from Base64 to exactly 32 bytes.
            return CpuID.GetMachineCode();
        }

        public RetVal VerifyFastLicense(string license)
        {
            try
            {

                string machinecode = this.CreateFastMachineCode();

                byte[] btmachine = Convert.FromBase64String(machinecode);

                byte[] btlicense = Convert.FromBase64String(license);

                byte[] decrypted;

                // Decrypts with the key from the native library. Errors inside the decryptor are
                // swallowed there, so a damaged license can yield a short array; indexing past its
                // end below throws and returns error code 1.
                DecryptAES256Fixed(out decrypted, btlicense);

                // Each local byte is shifted right by one before comparison, mirroring
                // CreateFastLicense. The lowest bit of every machine-code byte therefore never
                // affects the outcome: for example, 0xB7 and 0xB6 both become 0x5B.
                for (int i = 0; i < btmachine.Length; i++)
                {
                    btmachine[i] = (byte)(btmachine[i] >> 1);
                    if ((btmachine[i] ^ decrypted[i]) != 0)
                        return RetVal.Error("Lisense invalid", 2);
                }

                return RetVal.OK("License valid");

            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        public RetVal CreateFastLicense(string machinecode, ref string license)
        {
            try
            {

                // Sized to 32 bytes to match the length check below, so the plaintext is exactly
                // two AES blocks and the license is 32 bytes.
                byte[] btmachine = new byte[32];

                byte[] fullmachine = Convert.FromBase64String(machinecode);
                if (fullmachine.Length != 32)
                {
                    return RetVal.Error("Bad machinecode length (" + fullmachine.Length + ")",2);
                }

                for (int i = 0; i < fullmachine.Length; i++)
                {
                    // Drops the low bit of each byte, so 0xB7 (183) becomes 0x5B (91).
                    // VerifyFastLicense applies the same shift before comparing.
                    btmachine[i] = (byte)(fullmachine[i] >> 1);
                }
                
                byte[] encrypted;

                EncryptAES256Fixed(btmachine, out encrypted);

                license = Convert.ToBase64String(encrypted);

                

                return RetVal.OK("License created");
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }


        }

        public RetVal SaveActivationInRegistry(string activationstring)
        {
            try
            {
                // CreateSubKey opens the key under the current user's hive if it exists and
                // creates it otherwise.
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\RensaFen\", RegistryKeyPermissionCheck.Default);
                // Overwrites any earlier activation string. LoadActivationFromRegistry reads the
                // same value name.
                reg.SetValue("ActivationString", activationstring);
                reg.Close();
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        public RetVal LoadActivationFromRegistry(ref string activationstring)
        {
            try
            {
                // Uses CreateSubKey rather than OpenSubKey, so reading also creates the key when
                // it is absent.
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\RensaFen\", RegistryKeyPermissionCheck.Default);
                // GetValue returns null when the value is missing, so this can report OK with
                // activationstring set to null. A non-string value makes the cast throw and yields
                // error code 1.
                activationstring = (string)reg.GetValue("ActivationString");
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }


        /// <summary>
        /// Überprüft die Lizenz
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public RetVal VerifyLicense(RKSVConfiguration config)
        {
            // Not wrapped in a try block here, so a WMI failure propagates to the caller instead
            // of becoming a RetVal.
            string machineid = this.CreateMachineCode();

            if (machineid.Length > 0)
            {
                // Checks run in this order: machine code (error 1), start date (2), end date (3),
                // ciphertext length (5), then the hash comparison (4). The first failure returns,
                // and both date bounds are inclusive against local time.
                if (config.MachineCode == machineid)
                {
                    if (config.LicenseValidFrom <= DateTime.Now)
                    {
                        if (config.LicenseValidTo >= DateTime.Now)
                        {
                            System.Security.Cryptography.SHA256Managed sha256 = new SHA256Managed();

                            System.Text.Encoding enc = System.Text.Encoding.UTF8;
                            // Must reproduce CreateLicense's pretext byte for byte, since it
                            // yields both the expected hash and the IV.
                            byte[] pretext = enc.GetBytes(config.LicenseValidFrom.ToLongDateString() + config.LicenseValidTo.ToLongDateString());

                            byte[] hash = sha256.ComputeHash(pretext);
                            byte[] encrypted;

                            // A malformed Base64 string throws FormatException, which this method
                            // does not catch.
                            encrypted = Convert.FromBase64String(config.LicenseString);

                            if (encrypted.Length != 32)
                                return RetVal.Error("Invalid license Format", 5);

                            byte[] machinebytes = Convert.FromBase64String(machineid);

                            byte[] decrypted;

                            // Key and IV mirror CreateLicense. A wrong key does not throw but
                            // produces different bytes, which the loop below rejects.
                            DecryptAES256(out decrypted, encrypted, pretext.Take(16).ToArray(), machinebytes);

                            // Zero padding is not stripped on decryption, so decrypted has 32
                            // bytes and lines up with the 32-byte hash.
                            for (int i = 0; i < hash.Length; i++)
                            {
                                if (hash[i] != decrypted[i])
                                    return RetVal.Error("Activation code invalid", 4);
                            }

                            return RetVal.OK("License is valid");

                        }
                        else
                        {
                            return RetVal.Error("License period has expired", 3);
                        }
                    }
                    else
                    {
                        return RetVal.Error("License period is in the future", 2);
                    }
                }
                else
                {
                    return RetVal.Error("Bad MachineCode", 1);
                }
            }
            else
                return RetVal.OK();
        }



        public bool SaveEncryptedConfigFile(RKSVConfiguration obj, string path)
        {

            bool bret = false;
            try
            {

                MemoryStream memData;

                // SerializeObject returns a stream left at its end. ToArray copies all bytes
                // regardless of the stream's position.
                SerializeObject(obj, out memData);

                byte[] bdata = memData.ToArray();
                byte[] encrypted;
                // Pads with zeros up to a multiple of 16 bytes, so 100 serialized bytes give 112
                // encrypted bytes.
                EncryptAES256(bdata, out encrypted);

                File.WriteAllBytes(path, encrypted);

                bret = true;
            }
            catch (Exception ex)
            {
                // Any failure, from serialization through the file write, is reported only as
                // false, without the exception detail.
                bret = false;
            }

            return bret;
        }

        public bool LoadEncryptedConfigFile(out RKSVConfiguration obj, string path)
        {
            bool bret = false;

            try
            {

                if (!File.Exists(path))
                {
                    obj = null;
                    return false;
                }

                byte[] aesdata = File.ReadAllBytes(path);
                byte[] decrypted;
                // Decryption problems do not throw here. They surface as bytes the deserializer
                // rejects, which DeserializeObject turns into false.
                DecryptAES256(out decrypted, aesdata);

                // The decrypted bytes may end with padding zeros after the serialized data. The
                // stream is handed over unchanged.
                MemoryStream memData = new MemoryStream(decrypted);

                DeserializeObject(out obj, memData);

                if (obj == null)
                {
                    bret = false;
                }
                else
                {
                    bret = true;
                }




            }
            catch (Exception ex)
            {
                obj = null;
                bret = false;
            }

            return bret;
        }

        public bool SerializeObject(RKSVConfiguration obj, out System.IO.MemoryStream serialized)
        {
            bool bret = false;

            // BinaryFormatter throws unless RKSVConfiguration and everything it references are
            // marked serializable. SaveEncryptedConfigFile catches that exception.
            IFormatter formatter = new BinaryFormatter();

            System.IO.MemoryStream memData = new System.IO.MemoryStream();

            formatter.Serialize(memData, obj);

            // The stream is not rewound, so its Position equals its Length on return.
            serialized = memData;
            bret = true;


            return bret;
        }

        public bool DeserializeObject(out RKSVConfiguration obj, System.IO.MemoryStream serialized)
        {
            try
            {

                IFormatter formatter = new BinaryFormatter();

                System.IO.MemoryStream memData = new System.IO.MemoryStream();
                
                // Rewinds the stream so reading starts at the first byte, even when the caller has
                // just written to it, as with the stream SerializeObject returns.
                serialized.Position = 0;
                // A stream holding another type fails the cast. Any error sets obj to null and
                // returns false.
                obj = (RKSVConfiguration)formatter.Deserialize(serialized);

                return true;
            }
            catch
            {
                obj = null;
                return false;
            }

        }





        /// <summary>
        /// Verschlüsselt mittels AES256
        /// </summary>
        /// <param name="decrypted"></param>
        /// <param name="encrypted"></param>
        public void EncryptAES256(byte[] decrypted, out byte[] encrypted)
        {
            // Uses the key field, a 16-byte zero IV, CBC and zero padding. The two-argument
            // DecryptAES256 must keep exactly these settings to read a file back.
            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Key = this.m_settingsdecryptorarray;
            aes.IV = new byte[16];

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(decrypted, 0, decrypted.Length);
            // Closing flushes the final block into ms. Reading ms before Close would miss that
            // block.
            cs.Close();

            encrypted = ms.ToArray();

            aes.Dispose();
        }

        /// <summary>
        /// Entschlüsselt mittels AES256
        /// </summary>
        /// <param name="decrypted"></param>
        /// <param name="encrypted"></param>
        public void DecryptAES256(out byte[] decrypted, byte[] encrypted)
        {

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Key = this.m_settingsdecryptorarray;
            aes.IV = new byte[16];

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);

            try
            {
                // Any exception from the write or final block is caught and dropped, so decrypted
                // holds whatever reached ms, possibly nothing.
                cs.Write(encrypted, 0, encrypted.Length);
                cs.Close();
            }
            catch (Exception ex)
            {

            }


            decrypted = ms.ToArray();
            aes.Dispose();

        }


        public static void EncryptAES256Fixed(byte[] decrypted, out byte[] encrypted)
        {
            StringBuilder sb = new StringBuilder(80);
            ClientConfig.GetLicense(sb);

            // Throws ArgumentOutOfRangeException if fewer than 44 characters were written. The
            // decoded bytes must number 32 for AES-256, or setting Key below throws.
            string lk = sb.ToString((int)0, (int)44);
            byte[] encryptorarray = Convert.FromBase64String(lk);

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Key = encryptorarray;
            aes.IV = new byte[16];

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(decrypted, 0, decrypted.Length);
            cs.Close();

            encrypted = ms.ToArray();

            aes.Dispose();
        }


        public static void DecryptAES256Fixed(out byte[] decrypted, byte[] encrypted)
        {

            StringBuilder sb = new StringBuilder(80);
            ClientConfig.GetLicense(sb);

            string lk = sb.ToString((int)0, (int)44);
            // Derives the key exactly as EncryptAES256Fixed does, so the two methods pair up only
            // while GetLicense returns the same text.
            byte[] decryptorarray = Convert.FromBase64String(lk);

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Key = decryptorarray;
            aes.IV = new byte[16];

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);

            try
            {
                cs.Write(encrypted, 0, encrypted.Length);
                cs.Close();
            }
            catch (Exception ex)
            {

            }


            decrypted = ms.ToArray();
            aes.Dispose();

        }


        /// <summary>
        /// Verschlüsselt mittels AES256
        /// </summary>
        /// <param name="decrypted"></param>
        /// <param name="encrypted"></param>
        public void EncryptAES256(byte[] decrypted, out byte[] encrypted, byte[] IV, byte[] key)
        {
            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            // Key and IV come from the caller. CreateLicense passes a machine-code key and a
            // date-derived IV, and the four-argument DecryptAES256 must receive the same pair.
            aes.Key = key;
            aes.IV = IV;

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(decrypted, 0, decrypted.Length);
            cs.Close();

            encrypted = ms.ToArray();

            aes.Dispose();
        }

        /// <summary>
        /// Entschlüsselt mittels AES256
        /// </summary>
        /// <param name="decrypted"></param>
        /// <param name="encrypted"></param>
        public void DecryptAES256(out byte[] decrypted, byte[] encrypted, byte[] IV, byte[] key)
        {

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Key = key;
            aes.IV = IV;

            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);

            try
            {
                // Failures are swallowed here as in the two-argument version. VerifyLicense
                // detects a wrong key through the byte comparison, not through an exception.
                cs.Write(encrypted, 0, encrypted.Length);
                cs.Close();
            }
            catch (Exception ex)
            {

            }


            decrypted = ms.ToArray();
            aes.Dispose();

        }


    }
}
