/*
 * Checks license texts with the Portable.Licensing library against a public key kept in the class.
 * VerifyFromFile reads a file and passes its text to VerifyLicense, which loads the license,
 * checks its signature and, depending on its type, its expiry date. For any non-trial license it
 * also requires the "MachineCode" product feature to equal CpuID.GetMachineCode(). Results come
 * back as a bool plus an errors dictionary and a features dictionary, the latter filled only when
 * a non-trial license passes. VerifyLicenseCount separately compares a count with the license's
 * Quantity, and every method turns exceptions into a false result.
 */
using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RKSVComComplete
{
    public class RKSVLicense
    {
        /// <summary>
        /// Public key used for every signature check; it is set only in the constructor.
        /// </summary>
        private string m_publicKey;
        public RKSVLicense()
        {
            m_publicKey = "MIIBKjCB4wYHKoZIzj0CATCB1wIBATAsBgcqhkjOPQEBAiEA/////wAAAAEAAAAAAAAAAAAAAAD///////////////8wWwQg/////wAAAAEAAAAAAAAAAAAAAAD///////////////wEIFrGNdiqOpPns+u9VXaYhrxlHQawzFOw9jvOPD4n0mBLAxUAxJ02CIbnBJNqZnjhE50mt4GffpAEIQNrF9Hy4SxCR/i85uVjpEDydwN9gS3rM6D0oTlF2JjClgIhAP////8AAAAA//////////+85vqtpxeehPO5ysL8YyVRAgEBA0IABOvC2oRv7aM2YIYLY0czF8Qb/3gsbxiHthOy+ejyqn2dkA8//ERC6UCEyXQC58o89pwr9iAs8v6BYIHQ4ZPMNBA=";
        }

        public bool VerifyFromFile(string filename, out Dictionary<string, string> errors, out Dictionary<string, string> features)
        {
            try
            {
                errors = new Dictionary<string, string>();
                features = new Dictionary<string, string>();

                var licenseText = "";

                licenseText = File.ReadAllText(filename);

                return VerifyLicense(licenseText, out errors, out features);
            }
            catch (Exception ex)
            {
                errors = new Dictionary<string, string>();
                features = new Dictionary<string, string>();
                // An exception such as a missing file becomes one error keyed by the exception's
                // full type name.
                errors.Add(ex.GetType().ToString(), ex.Message);
                return false;
            }
        }

        public bool VerifyLicenseCount(string filename, int currentProcessCount)
        {
            try
            {
                var licenseText = File.ReadAllText(filename);
                var license = Portable.Licensing.License.Load(licenseText);

                // A count equal to Quantity still passes: with Quantity 3, a count of 3 returns
                // true and 4 returns false; an unreadable file or unparsable text returns false
                // through the catch.
                if (currentProcessCount > license.Quantity)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool VerifyLicense(string license, out Dictionary<string, string> errors, out Dictionary<string, string> features)
        {
            try
            {
                bool retVal = false;

                errors = new Dictionary<string, string>();
                features = new Dictionary<string, string>();

                var lc = Portable.Licensing.License.Load(license);

                // Trial licenses skip the machine code check, so on success features stays empty.
                if (lc.Type == LicenseType.Trial) //Test / Trial Lizenz
                {
                    // The When clause applies the expiration check only to trial licenses; the
                    // signature check runs in all cases.
                    var validationFailures = lc.Validate()
                                                  .ExpirationDate()
                                                      .When(lic => lic.Type == LicenseType.Trial).And()
                                                  .Signature(m_publicKey)
                                               .AssertValidLicense();

                    if (validationFailures.Any())
                    {
                        foreach (var item in validationFailures)
                        {
                            // Failures are keyed by type name; a second failure of the same type
                            // makes Add throw, and the catch below then replaces all entries with
                            // that exception.
                            errors.Add(item.GetType().Name, item.Message);
                        }
                        return false;
                    }
                    return true;
                }
                else //Hard Lizenz
                {
                    // Here the expiration check applies only to Standard licenses, so any other
                    // non-trial type is checked for signature alone before the machine code
                    // comparison.
                    var validationFailures = lc.Validate()
                                                  .ExpirationDate()
                                                      .When(lic => lic.Type == LicenseType.Standard).And()
                                                  .Signature(m_publicKey)
                                               .AssertValidLicense();

                    if (validationFailures.Any())
                    {
                        foreach (var item in validationFailures)
                        {
                            errors.Add(item.GetType().Name, item.Message);
                        }
                        return retVal;
                    }
                    else
                    {
                        var cm = CpuID.GetMachineCode();

                        var checker = lc.ProductFeatures.Get("MachineCode");

                        // Plain string equality, so the feature must match the computed machine
                        // code exactly, including case.
                        if (cm == checker)
                        {
                            retVal = true;
                            foreach (var item in lc.ProductFeatures.GetAll())
                            {
                                features.Add(item.Key, item.Value);
                            }

                        }
                        else
                        {
                            retVal = false;
                            errors.Add("MachineCode", "false");

                        }

                        return retVal;
                    }
                }
            }
            catch (Exception ex)
            {
                // Out parameters must be assigned on every path, so both are recreated here,
                // dropping any entries added before the exception.
                errors = new Dictionary<string, string>();
                features = new Dictionary<string, string>();
                errors.Add(ex.GetType().ToString(), ex.Message);
                return false;
            }
        }
    }
}
