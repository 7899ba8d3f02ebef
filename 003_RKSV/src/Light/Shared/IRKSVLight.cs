/*
 * WCF service contract for RKSV Light: login, registration and removal of cards, cash boxes, users
 * and companies, storing and signing receipts, exporting them and checking receipt codes. Every
 * operation except IsServiceAvailable and JwsToQrCode takes DBUserCredentials first; each one
 * returns a RetVal status and passes any other data through out or ref parameters, which WCF
 * carries back in the reply message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using RKSV.Light.Common;

namespace RKSV.Light.Shared
{
    [ServiceContract()]
    public interface IRKSVLight
    {
        /// <summary>
        /// The first receipt and later receipts use separate operations with the same company, cash
        /// box and receipt inputs and the same RKSVReceiptOutput result.
        /// </summary>
        [OperationContract()]
        RetVal CreateFirstReceipt(DBUserCredentials credencials, RKSVCompany company, RKSVCashBox cashbox, RKSVReceipt receipt, out RKSVReceiptOutput output);

        [OperationContract]
        RetVal StoreReceiptAndSign(DBUserCredentials credencials, RKSVCompany company, RKSVCashBox cashbox, RKSVReceipt rksv, out RKSVReceiptOutput output);

        /// <summary>
        /// The isUpdate default of true is a C# default that the compiler fills in at each call
        /// site that uses this interface; it is not part of the WCF message.
        /// </summary>
        [OperationContract]
        RetVal RegisterNewCard(DBUserCredentials credencials, ref RKSVCard card, bool isUpdate = true);

        [OperationContract]
        RetVal RegisterNewCashBox(DBUserCredentials credencials, ref RKSVCashBox cashbox, bool isUpdate = true);

        [OperationContract]
        RetVal RegisterNewUser(DBUserCredentials credencials, ref RKSVUser user, bool isUpdate = true);

        [OperationContract]
        RetVal RegisterNewCompany(DBUserCredentials credencials, RKSVCompany company, bool isUpdate = true);

        /// <summary>
        /// A ref parameter travels both ways, so on return the caller's variable holds the object
        /// deserialized from the reply, not the one it sent.
        /// </summary>
        [OperationContract]
        RetVal RemoveStoredCard(DBUserCredentials credencials, ref RKSVCard card);

        [OperationContract]
        RetVal RemoveStoredCashBox(DBUserCredentials credencials, ref RKSVCashBox cashbox);

        [OperationContract]
        RetVal RemoveStoredUser(DBUserCredentials credencials, ref RKSVUser user);

        [OperationContract]
        RetVal RemoveStoredCompany(DBUserCredentials credencials, ref RKSVCompany company);

        /// <summary>
        /// Two export forms for the same cash box and date range: a list of receipt objects, or a
        /// single string in ExportReceiptsJWS.
        /// </summary>
        [OperationContract]
        RetVal ExportReceipts(DBUserCredentials credencials, RKSVCashBox cashbox, DateTime from, DateTime to, out List<RKSVReceipt> receipts);

        [OperationContract()]
        RetVal ExportReceiptsJWS(DBUserCredentials credencials, RKSVCashBox cashbox, DateTime from, DateTime to, out string receipts);

        [OperationContract()]
        RetVal IsServiceAvailable();

        /// <summary>
        /// The ref credentials let the reply carry back fields the service sets, like the IVNRs and
        /// role flags that RKSVLightDB.MakeSqlConnection fills in.
        /// </summary>
        [OperationContract()]
        RetVal LoginUser(ref DBUserCredentials credentials);

        [OperationContract()]
        RetVal AssignNewUserPassword(DBUserCredentials credencials, RKSVUser user);

        [OperationContract()]
        RetVal GetUsers(DBUserCredentials credencials, out List<RKSVUser> users);

        [OperationContract()]
        RetVal GetCompanies(DBUserCredentials credencials, out List<RKSVCompany> companies);

        [OperationContract()]
        RetVal GetCards(DBUserCredentials credencials, out List<RKSVCard> cards);

        /// <summary>
        /// company is optional and defaults to null, under the same C# default rule as isUpdate.
        /// </summary>
        [OperationContract()]
        RetVal GetCashBoxes(DBUserCredentials credencials, out List<RKSVCashBox> cashboxes, RKSVCompany company = null);

        [OperationContract()]
        RetVal GetCardCurrentCards(DBUserCredentials credencials, out List<string> cards);

        [OperationContract()]
        RetVal GetCardCertificate(DBUserCredentials credencials, string cardNumber, out string certificate);

        [OperationContract()]
        RetVal GetSignaturePlugins(DBUserCredentials credencials, out List<string> plugins);

        [OperationContract()]
        RetVal GetCardInReader(DBUserCredentials credencials, string readernameout, out RKSVCard card);

        [OperationContract()]
        RetVal GetReceipts(DBUserCredentials credencials, RKSVCashBox cashbox, out List<RKSVReceipt> receipts);

        /// <summary>
        /// Checks a single JWS string against a card identified by a numeric ID.
        /// </summary>
        [OperationContract()]
        RetVal VerifyReceiptJWS(DBUserCredentials credencials, string JWSStringCurrent, long cardID);

        /// <summary>
        /// The QR and OCRA checks each take the current string together with the previous one.
        /// </summary>
        [OperationContract()]
        RetVal VerifyReceiptsQR(DBUserCredentials credencials, string QRStringCurrent, string QRStringPrevious);

        [OperationContract()]
        RetVal VerifyReceiptsOCRA(DBUserCredentials credencials, string OCRAStringCurrent, string OCRAStringPrevious);

        [OperationContract()]
        RetVal JwsToQrCode(string Jws, out string QrCode, out string OcraCode);
    }
}
