/*
 * Contract for a signing plugin: each method reports success as a bool, returns its data through
 * out parameters and, except GetReaders, takes a reader name string.
 */
using System;

namespace RKSV.Common.Interfaces
{
    public interface IPlugin
    {
        IPluginHost Host { get; set; }
        string Name { get; set; }
        string Version { get; set; }
        string Description { get; set; }

        bool ExecuteCommand(string readerName, Byte[] command, out Byte[] response);
        bool GetSerialNumber(string readerName, out Byte[] response);
        bool SignData(string readerName, Byte[] data, out Byte[] signature, string pin);
        bool GetPublicCertificateBlop(string readerName, out string base64certificate);
        bool GetReaders(out string[] readers);
    }

}
