/*
 * Connects the payment engine to Ogone by sending buyers away with a signed request and checking
 * signed callbacks. StartPayment builds the field list twice through GetRequestText: once joined
 * with "&" for the query string, and once joined with the SHAIn secret as input to the SHA-1
 * signature. HandleCallback builds the same kind of string from the returned parameters with
 * SHAOut and compares hashes. Only then does it pass a TransactionInfo to OnTransaction.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using ACL.Net;
using ACL.Sys;

namespace GarreMex.Payment.Ogone;

public class Gateway : IGateway
{
    /// <summary>
    /// Matched case-insensitively, so a shasign parameter in any casing is taken as the signature
    /// and kept out of the hash input.
    /// </summary>
    private const string SHASignFieldName = "shasign";

    public override string ToString()
    {
        return Name;
    }

    public bool Active => Config.Default.Active;

    public PaymentMethod[] PaymentMethods => [ PaymentMethod.CreditCard ];

    public string Name => "Ogone";

    public string ProviderCode => "ogone";

    /// <summary>
    /// Must be assigned before any callback arrives, since HandleCallback invokes it after
    /// verification without a check.
    /// </summary>
    public Action<TransactionInfo> OnTransaction { private get; set; }


    private string PSPID => Config.Default.PSPID;
    private string SHAIn => Config.Default.SHAIn;
    private string SHAOut => Config.Default.SHAOut;

    private string GatewayURL => Config.Default.URL;

    /// <summary>
    /// Fallbacks used when the payment has no currency or a language that GetLanguageString does
    /// not map.
    /// </summary>
    public string Currency = "EUR";
    public string Language = "de_DE";
    private string OperationType = "SAL";

    public TransactionResult StartPayment(StartPaymentRequest request)
    {
        // The unsigned query text is followed directly by SHASIGN. The result is
        // TransactionDelegated because the outcome arrives later through HandleCallback.
        request.Forward($"{GatewayURL}?{GetRequestText(request, "&")}SHASIGN={Tools.SHA1HashStringForString(GetRequestText(request, SHAIn))}");

        return new TransactionDelegated();
    }

    public HttpResponse HandleCallback(HttpRequest request)
    {
        var action = request.HeaderAction;

        var id = action["orderid"];

        var text = new StringBuilder();

        string shaSignature = null;

        // Parameters are sorted by key so the signature string has a stable order. Keys are
        // upper-cased and joined with SHAOut as the delimiter.
        foreach (var pair in action.GetParameters().OrderBy(pair => pair.Key))
        {
            if (string.Equals(pair.Key, SHASignFieldName, StringComparison.OrdinalIgnoreCase))
                shaSignature = pair.Value;
            else
                Tools.EncodeVal(text, pair.Key.ToUpper() + "=", pair.Value, SHAOut);
        }

        // On a mismatch this throws, so OnTransaction only receives callbacks whose hash matched.
        if (Tools.SHA1HashStringForString(text.ToString()) != shaSignature)
            throw new Exception("ogone *** SHA Verification failed!! orderid " + id + " " + request.FullRequestLine);


        // trxdate must match MM/dd/yy exactly, or ParseExact throws. Amount and status are
        // converted by helpers.
        var info = new TransactionInfo
        {
            ID = id,
            TransactionID = action["payid"],
            ProviderCode = this.ProviderCode,
            State = GetTransactionStatus(action["status"]),
            Amount = Tools.GetAmountFromString(action["amount"]),
            Timestamp = DateTimeOffset.ParseExact(action["trxdate"], "MM/dd/yy", CultureInfo.InvariantCulture),
        };

        OnTransaction(info);

        return new HttpResponse("ok");
    }

    private string GetRequestText(StartPaymentRequest request, string delimiter)
    {
        var payment = request.Info;
        // The amount is sent in hundredths and truncated, so 12.345 becomes 1234.
        var amount = ((int) (payment.Amount * 100)).ToString();

        var returnUrl = request.ReturnUrl;

        var text = new StringBuilder();
        Tools.EncodeVal(text, "ACCEPTURL=", returnUrl, delimiter);
        Tools.EncodeVal(text, "AMOUNT=", amount, delimiter);
        Tools.EncodeVal(text, "CURRENCY=", payment.Currency ?? this.Currency, delimiter);
        Tools.EncodeVal(text, "DECLINEURL=", returnUrl, delimiter);
        Tools.EncodeVal(text, "LANGUAGE=", GetLanguageString(payment.Language) ?? this.Language, delimiter);
        Tools.EncodeVal(text, "OPERATION=", this.OperationType, delimiter);
        Tools.EncodeVal(text, "ORDERID=", request.IdPayment, delimiter);
        Tools.EncodeVal(text, "PSPID=", PSPID, delimiter);

        return text.ToString();
    }

    private static TransactionState GetTransactionStatus(string status)
    {
        // Codes 9 and 5 count as success, and 91, 51, 92 and 52 as pending. Any other value,
        // including null, counts as failed.
        switch (status)
        {
            case "9":
            case "5":
                return TransactionState.ConfirmedSuccess;
            case "91":
            case "51":
                return TransactionState.Pending;
            case "92":
            case "52":
                return TransactionState.Pending;
            case "1":
                return TransactionState.Failed;
            case "2":
                return TransactionState.Failed;
            default:
                return TransactionState.Failed;
        }
    }

    /// <summary>
    /// Returns null for unlisted languages, so the caller falls back to the Language field.
    /// </summary>
    private static string GetLanguageString(Languages language)
    {
        switch (language)
        {
            case Languages.de_DE:
                return "de_DE";
            case Languages.en_US:
                return "en_US";
            case Languages.nl_NL:
                return "nl_NL";
            case Languages.es_ES:
                return "es_ES";
            case Languages.fr_FR:
                return "fr_FR";
            default:
                return null;
        }
    }
}
