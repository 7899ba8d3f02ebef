// Stand-in for the NuGet package Portable.Licensing (not served here): the validation chain.
using System;
using System.Collections.Generic;

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
    }

    public class LicenseExpiredFailure : IValidationFailure
    {
        public string Message
        {
            get { return "Licensing for this product has expired."; }
        }
    }

    public class InvalidSignatureFailure : IValidationFailure
    {
        public string Message
        {
            get { return "License signature validation error."; }
        }
    }

    /// <summary>
    /// Validators run in the order added; When limits the one added last to the licences that it
    /// matches.
    /// </summary>
    public class ValidationChain
    {
        private readonly License m_license;
        private readonly List<KeyValuePair<Func<License, bool>, Func<License, IValidationFailure>>> m_validators =
            new List<KeyValuePair<Func<License, bool>, Func<License, IValidationFailure>>>();

        internal ValidationChain(License license)
        {
            m_license = license;
        }

        public ValidationChain ExpirationDate()
        {
            return Add(lic => lic.Expiration < DateTime.UtcNow ? new LicenseExpiredFailure() : null);
        }

        public ValidationChain Signature(string publicKey)
        {
            return Add(lic => lic.VerifySignature(publicKey) ? null : new InvalidSignatureFailure());
        }

        public ValidationChain When(Func<License, bool> predicate)
        {
            var last = m_validators[m_validators.Count - 1];
            m_validators[m_validators.Count - 1] = new KeyValuePair<Func<License, bool>, Func<License, IValidationFailure>>(predicate, last.Value);
            return this;
        }

        public ValidationChain And()
        {
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            // This stub runs every check during the call and returns a list that can be enumerated
            // again. Portable.Licensing instead yields each failure lazily, as the result is
            // enumerated.
            var failures = new List<IValidationFailure>();
            foreach (var validator in m_validators)
            {
                if (!validator.Key(m_license))
                    continue;
                IValidationFailure failure;
                try
                {
                    failure = validator.Value(m_license);
                }
                catch (Exception)
                {
                    failure = new InvalidSignatureFailure();
                }
                if (failure != null)
                    failures.Add(failure);
            }
            return failures;
        }

        private ValidationChain Add(Func<License, IValidationFailure> validator)
        {
            m_validators.Add(new KeyValuePair<Func<License, bool>, Func<License, IValidationFailure>>(lic => true, validator));
            return this;
        }
    }
}
