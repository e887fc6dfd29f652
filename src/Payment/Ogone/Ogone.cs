using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ACL.Sys;
using ACL.Net;
using System.Globalization;
using System.Security.Cryptography;

namespace Payment.Ogone
{
    /// <summary>
    /// Ogone.com Payment gateway
    /// </summary>
	public class Ogone : IGateway
	{
		/// <summary>
		/// This is compared case-insensitively, so the field is left out of the hash base whatever
		/// its casing.
		/// </summary>
		private const string SHASignFieldName = "shasign";

		#region IGateway Implementation

		/// <summary>
		/// Returns the IGateway.Name parameter
		/// </summary>
		/// <returns>IGateway.Name parameter value</returns>
		public override string ToString() => Name;

		/// <summary>
		/// Gets IGateway.Name parameter
		/// </summary>
		public string Name => "Ogone";

		/// <summary>
        /// Gets IGateway.ProviderCode parameter
        /// </summary>
		public string ProviderCode => "ogone";

		/// <summary>
		/// Sets the IGateway.OnTransaction property's value
		/// </summary>
		public Action<TransactionInfo> OnTransaction { private get; set; }

		/// <summary>
		/// Starts new Ogone payment
		/// </summary>
		/// <param name="request">Payment request</param>
		public void StartPayment(StartPaymentRequest request)
		{
			// The same field text is signed with the SHA In key and sent as the query, so the
			// signature matches exactly what is posted.
			request.Forward(
				ForwardMethod.Post,
				GatewayURL + "?"
				+ GetRequestText(request, "&")
				+ "SHASIGN=" + GetSHASign(request));
		}

		/// <summary>
		/// Handles the HTTP request from thge payment gateway
		/// </summary>
		/// <param name="request">HTTP request parameter (hash table extracted from URL parameters)</param>
		/// <returns>HTTP response, or null if the signature verification fails</returns>
		public HttpResponse HandleCallback(HttpRequest request)
		{
			// Read before verification so the order id can be logged when the signature check
			// fails.
			string orderid = request.HeaderAction["orderid"];

			// Call signature
			TransactionInfo info = CheckSignatureAndSetFields(request.HeaderAction);

			if (info == null)
			{
				Debug.WriteLine("ogone *** SHA Verification failed!! orderid " + orderid + " " + request.FullRequestLine);
				// A null response is the only signal that verification failed. OnTransaction is
				// not called.
				return null;
			}

			// The order id comes from the callback, not from the signed TransactionInfo fields.
			info.ID = orderid;

			//then make sure you update the order in your database.
			OnTransaction(info);

			return new HttpResponse("ok", HttpCompressionModes.None);
		}

		/// <summary>
		/// Generates SHA1 signature used in the payment request as parameter
		/// </summary>
		/// <param name="request">Request parameters to be signed. Only required request parameters are considered during signature generation</param>
		/// <returns>SHA1 signature as a string</returns>
		public string GetSHASign(StartPaymentRequest request) => Tools.SHA1HashStringForString(GetRequestHashBase(request));

		#endregion IGateway Implementation

        /// <summary>
        /// Gets PSPID (it is known as FROM too) - an identifier (string) for the Ogone account
        /// </summary>
		private string PSPID => Config.Default.PSPID;

        /// <summary>
        /// Gets the (applied) pre-shared-key string for SHA In
        /// </summary>
        private string SHAIn => Config.Default.SHAIn;

		/// <summary>
		/// Gets the (applied) key for SHA Out
		/// </summary>
		private string SHAOut => Config.Default.SHAOut;

		/// <summary>
		/// Gets the (applied) URL of the gateway
		/// </summary>
		private string GatewayURL => Config.Default.URL;

		/// <summary>
		/// The currency used in the transaction
		/// </summary>
		public string Currency = "EUR";

		/// <summary>
		/// The language used in the transaction
		/// </summary>
		public string Language = "de_DE";

		/// <summary>
		/// Sent as OPERATION and included in the signed hash base.
		/// </summary>
		private string OperationType = "SAL";

		/// <summary>
		/// Creates the strings which is hashed in the SHAIn algorithm
		/// </summary>
		/// <param name="request">Request parameters to be signed. Only required request parameters are considered during signature generation</param>
		/// <returns>The string to be signed with the SHA1 algorithm</returns>
		private string GetRequestHashBase(StartPaymentRequest request) => GetRequestText(request, SHAIn);

		/// <summary>
		/// Tool method gets the hashbase string (parameters in specific order used to generate sha sign)
		/// </summary>
		/// <param name="request">Request parameters</param>
		/// <param name="delimiter">Delimiter charachter</param>
		/// <returns>Response as a text</returns>
		private string GetRequestText(StartPaymentRequest request, string delimiter)
		{
			PaymentInfo info = request.Info;
			// The cast truncates toward zero, so an amount of 12.349 becomes 1234 cents.
			string centAmount = ((int) (info.Amount * 100)).ToString();
			string url = request.ReturnUrl;
			StringBuilder sb = new StringBuilder();

			// Fields are appended in this fixed order for both the query string and the hash base.
			// Only the delimiter differs, so reordering or adding a field changes the signature.
			Tools.EncodeVal(sb, "ACCEPTURL=", url, delimiter);
			Tools.EncodeVal(sb, "AMOUNT=", centAmount, delimiter);
			Tools.EncodeVal(sb, "CURRENCY=", info.Currency ?? this.Currency, delimiter);
			Tools.EncodeVal(sb, "DECLINEURL=", url, delimiter);
			Tools.EncodeVal(sb, "LANGUAGE=", GetLanguageString(info.Language) ?? this.Language, delimiter);
			Tools.EncodeVal(sb, "OPERATION=", this.OperationType, delimiter);
			Tools.EncodeVal(sb, "ORDERID=", info.ID, delimiter);
			Tools.EncodeVal(sb, "PSPID=", this.PSPID, delimiter);

			return sb.ToString();
		}

		/// <summary>
		/// Checks the hash signature of the callback from the payment gateway.
		/// The hash base is built from all received fields except for shasign, without any modification.
		/// </summary>
		/// <param name="action">HTTP action (all URL parameters + request method)</param>
		/// <returns>Returns the TransactionInfo object which reflects the parameters of the transaction if the hash signature verification is successful. Otherwise null.</returns>
		private TransactionInfo CheckSignatureAndSetFields(HttpAction action)
		{
			// IMPORTANT: hash signature generation is changed for ogone
			// Both incoming and outgoing hash strings are generated in the alphabetic order (by parameter name) in uppercase

			var orderedFields = action.GetParameters().OrderBy(pair => pair.Key);
			var hashBase = new StringBuilder();

			// The SHA Out key is the delimiter after every callback field, while outgoing requests
			// use the SHA In key.
			string shaField = this.SHAOut;

			// This stays null when the callback has no shasign field, and the check below then
			// rejects the callback.
			string hash = null;
			foreach (var pair in orderedFields)
			{
				// Remove SHA sign / hash from hashbase
				if (string.Equals(pair.Key, SHASignFieldName, StringComparison.OrdinalIgnoreCase)) hash = pair.Value;
				else Tools.EncodeVal(hashBase, pair.Key.ToUpper() + "=", pair.Value, shaField);
			}

			string signatureBase = hashBase.ToString();

			string signature = Tools.SHA1HashStringForString(signatureBase);

			// A fixed-time comparison means the time taken does not depend on how many leading
			// characters match.
			if (signature == null || hash == null
				|| !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(hash)))
				return null;

			// ParseExact throws if trxdate is missing or not in MM/dd/yy form. The exception
			// escapes HandleCallback after the signature has already passed.
			var info = new TransactionInfo
			{
				TransactionID = action["payid"],
				State = GetTransactionStatus(action["status"]),
				Amount = Tools.GetAmountFromString(action["amount"], Decimal.One),
				Timestamp = DateTimeOffset.ParseExact(action["trxdate"], "MM/dd/yy", CultureInfo.InvariantCulture)
			};

			return info;
		}

		/// <summary>
		/// Returns the value of the TransactionInfo.States enum by the Ogone status code.
		/// </summary>
		/// <param name="status">The Ogone status code</param>
		/// <returns>TransactionInfo.States enum alias</returns>
		private static TransactionInfo.States GetTransactionStatus(string status)
		{
			// Codes are matched as exact strings. Any unlisted value, including null, gives
			// Cancelled.
			switch (status)
			{
				// Authorized
				case "5":
				case "9":
					return TransactionInfo.States.Success;

				// Waiting
				case "51":
				case "91":
					return TransactionInfo.States.Pending;

				// Waiting
				case "52":
				case "92":
					return TransactionInfo.States.Pending;

				// Cancelled
				case "1":
					return TransactionInfo.States.Cancelled;

				// Invalid
				case "2":
					return TransactionInfo.States.Cancelled;

				default:
					return TransactionInfo.States.Cancelled;
			}
		}

		/// <summary>
		/// Gets the string value of the language
		/// </summary>
		/// <param name="language">Language enum value</param>
		/// <returns>OGONE language string value by the language enum parameter</returns>
		private static string GetLanguageString(Languages language)
		{
			// "fi_FI", "fr_FR", "nl_BE", "nl_NL", "it_IT", "SV_SV", "no_NO", "pl_PL", "pt_PT", "ru_RU" - more langs
			switch (language)
			{
				case Languages.German: return "de_DE";
				case Languages.English: return "en_US";
				case Languages.Dutch: return "nl_NL";
				case Languages.Spanish: return "es_ES";
				case Languages.French: return "fr_FR";
				// A null result lets the Language field's default be used instead.
				default: return null;
			}
		}
	}
}
