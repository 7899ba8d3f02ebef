/*
 * Declares the dual COM interface through which clients reach card readers, signature cards,
 * receipt signing, JWS verification and export, and the license state. Most members return a bool
 * for success and hand results back through ref string parameters, so a COM client passes
 * variables it owns and reads them after the call. Amounts, dates, keys and certificates all
 * travel as strings and are converted by the implementing class.
 */
using System;
using System.Runtime.InteropServices;
using RKSV.Light.Shared;
using RKSV.Light.Common;

namespace RKSVComComplete
{
    /// <summary>
    /// A dual interface is reachable both through IDispatch late binding and through a direct
    /// vtable, so the member order below fixes the vtable layout seen by early-bound clients.
    /// </summary>
    [Guid("AE32C093-EF14-4252-A718-DEF7F6E21F53")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true)]
    public interface IRKSVCom
    {
        string GetVersion(string readername);
        string GetLibraryVersion();
        bool IsLicenseValid();
        /// <summary>
        /// machinecode is filled only when the call returns true.
        /// </summary>
        bool GetMachineCode(ref string machinecode);

        bool IsCardReaderPresent(string readername);
        bool IsCardNumberPresent(string cardnumber);

        string[] GetCardReaders();
        string GetCardInReader(string reader);
        /// <summary>
        /// Together with GetReaderAt this offers index-based access to the same reader list that
        /// GetCardReaders returns as an array.
        /// </summary>
        int GetReadersCount();
        string GetReaderAt(int position);
        
        bool GetCardCertificate(string readerName, ref string certificateBase64, ref string certificateChainBase64);
        bool RKSVJwsToImage(string jws, ref string qrCode, ref string ocraCode);
        bool SaveImageToFile(string base64image, string path, string mimetype);

		bool VerifyJWS(string jwsCompact, string certificateBase64);
        bool ExportJWS(string certificate, string certificateChain, string[] jwsCompactReceipts, ref string exportResult);
        bool ExportJWSToFile(string certificate, string certificateChain, string[] jwsCompactReceipts, string path);
        bool ExportJWSDelimitedString(string certificate, string certificateChain, string delimitedReceipts, ref string exportResult);
        bool ExportJWSDelimitedStringToFile(string certificate, string certificateChain, string delimitedReceipts, string path);


		/// <summary>
		/// The Base64 key written to result decodes to 32 bytes, the size SignReceipt demands for
		/// sAesKey.
		/// </summary>
		bool GenerateAes256Key(string initialvalue, ref string result, ref string errorMessage);
        bool ConvertJWSCompactToText(string jwsCompact, ref string text, ref string errorMessage);

		bool VerifyPin(string readerName, string pin);
        
        /// <summary>
        /// Amounts and the turnover counter arrive as text and are parsed in the current culture;
        /// sAesKey must be Base64 that decodes to exactly 32 bytes.
        /// </summary>
        bool SignReceipt(
                    string sKassenID,
                    string sReaderName, string sCardPIN,
                    string sReNummer,
                    string sReBelegDatumUhrzeit,
                    string sReBetragSatzNormal,
                    string sReBetragSatzErmaessigt1,
                    string sReBetragSatzErmaessigt2,
                    string sReBetragSatzBesonders,
                    string sReBetragSatzNull,
                    string sReStandUmsatzzaehler,
                    string sReSigVorigerBeleg,
                    string sAesKey,
                    ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort);

		/// <summary>
		/// Unlike SignReceipt, this and SignStornoReceipt take neither a turnover counter nor an
		/// AES key.
		/// </summary>
		bool SignTrainReceipt(string sKassenID,
                                    string sReaderName, string sCardPIN, string sReNummer,
                                    string sReBelegDatumUhrzeit, string sReBetragSatzNormal,
                                    string sReBetragSatzErmaessigt1, string sReBetragSatzErmaessigt2,
                                    string sReBetragSatzBesonders, string sReBetragSatzNull, string sReSigVorigerBeleg,
                                    ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort);

        bool SignStornoReceipt(string sKassenID,
                                    string sReaderName, string sCardPIN,
                                    string sReNummer,
                                    string sReBelegDatumUhrzeit,
                                    string sReBetragSatzNormal,
                                    string sReBetragSatzErmaessigt1,
                                    string sReBetragSatzErmaessigt2,
                                    string sReBetragSatzBesonders,
                                    string sReBetragSatzNull,
                                    string sReSigVorigerBeleg,
                                    ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort);
    }
}
