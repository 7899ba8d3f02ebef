/*
 * Verifier contract with IPlugin's host and metadata members, checking a signature against data
 * and a public key.
 */
using System;

namespace RKSV.Common.Interfaces
{
    public interface ISupportVerify
    {
        IPluginHost Host { get; set; }
        string Name { get; set; }
        string Version { get; set; }
        string Description { get; set; }

        bool VerifynData(Byte[] data, Byte[] signature, Byte[] publicKey);
    }

}
