/*
 * Runs the Ogone gateway behind PaymentEngine.TestListen on a free loopback port and checks
 * starting payments, signed callbacks and first-run settings. The static constructor writes a
 * temporary settings file and points PAYMENT_OGONE_CONFIG at it. It then hooks Trace into a shared
 * StringWriter and waits for the engine to report that it is listening before any test runs.
 * Outcomes are read from HTTP responses, from direct HandleCallback calls, and from the
 * accumulated trace text, which also holds other tests' lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ACL.Net;
using GarreMex.Payment.Ogone;
using Xunit;

namespace GarreMex.Payment.Tests;

// Config.Default is loaded once in a process: every test here shares the settings file that
// PAYMENT_OGONE_CONFIG names and one listener started through PaymentEngine.TestListen.
public class OgoneTests
{
    /// <summary>
    /// SHAIn signs the fields of a start redirect, and SHAOut signs the fields of a provider
    /// callback.
    /// </summary>
    private const string SHAIn = "in-key";
    private const string SHAOut = "out-key";
    private const string URL = "https://pay.example/order";

    /// <summary>
    /// Never cleared, so it collects every Trace line of the process, including the engine thread's
    /// transaction lines.
    /// </summary>
    private static readonly StringWriter _Trace = new();
    /// <summary>
    /// Redirects are not followed, so the 302 from StartPayment comes back with its Location header
    /// intact for comparison.
    /// </summary>
    private static readonly HttpClient _Client = new(new HttpClientHandler { AllowAutoRedirect = false });
    private static readonly string _Listen;

    static OgoneTests()
    {
        var settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(settings, $$"""{ "PSPID": "shop", "SHAIn": "{{SHAIn}}", "SHAOut": "{{SHAOut}}", "URL": "{{URL}}", "Active": true }""");
        // Set before the engine thread creates the first Gateway, since the settings are loaded
        // only once per process.
        Environment.SetEnvironmentVariable("PAYMENT_OGONE_CONFIG", settings);
        // Added before the engine starts, so the "listens on" line below is captured.
        Trace.Listeners.Add(new TextWriterTraceListener(_Trace));

        var listen = $"http://127.0.0.1:{FreePort()}/";
        var engine = new Thread(() => PaymentEngine.TestListen(listen, new Gateway())) { IsBackground = true };
        engine.Start();
        // Polls every 10 ms until the listener is up, and stops if the thread dies, for example
        // when the gateway is inactive.
        while (engine.IsAlive && !_Trace.ToString().Contains("listens on " + listen))
            Thread.Sleep(10);
        _Listen = listen;
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released again so HttpListener can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Uppercase hex SHA-1, the form the gateway's signatures are compared in.
    /// </summary>
    private static string Sign(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The query and the signed text are passed separately, so a test can sign a text that does not
    /// match the query.
    /// </summary>
    private static string Callback(string query, string signedText) => $"callback?{query}&SHASIGN={Sign(signedText)}";

    /// <summary>
    /// Calls a fresh Gateway directly, without HTTP. It returns null when the gateway reports no
    /// transaction.
    /// </summary>
    private static TransactionInfo HandleCallback(string query, string signedText)
    {
        TransactionInfo info = null;
        new Gateway { OnTransaction = transaction => info = transaction }
            .HandleCallback(new HttpRequest("GET", "/" + Callback(query, signedText)));
        return info;
    }

    private static Task<HttpResponseMessage> Get(string path) => _Client.GetAsync(_Listen + path);

    [Fact]
    public async Task StartRedirectsToTheSignedPaymentPage()
    {
        var response = await Get("?id=A1&amount=12.34&currency=EUR&language=en_US");

        var callback = _Listen + "callback";
        // Expected fields are sorted by name, each followed by "&". The amount 12.34 appears as
        // 1234, and both result URLs point at the callback. The signature replaces every "&" with
        // SHAIn, giving "ACCEPTURL=...in-keyAMOUNT=1234in-key...PSPID=shopin-key".
        var fields = $"ACCEPTURL={callback}&AMOUNT=1234&CURRENCY=EUR&DECLINEURL={callback}&LANGUAGE=en_US&OPERATION=SAL&ORDERID=A1&PSPID=shop&";
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal($"{URL}?{fields}SHASIGN={Sign(fields.Replace("&", SHAIn))}", response.Headers.Location.OriginalString);
    }

    [Fact]
    public async Task SignedCallbackGivesATransaction()
    {
        // The query uses mixed-case names such as orderID and amount, while the signed text uses
        // uppercase names, sorted, each followed by SHAOut.
        var response = await Get(Callback("orderID=A1&PAYID=9001&STATUS=9&amount=12.34&TRXDATE=12/13/26",
            $"AMOUNT=12.34{SHAOut}ORDERID=A1{SHAOut}PAYID=9001{SHAOut}STATUS=9{SHAOut}TRXDATE=12/13/26{SHAOut}"));

        Assert.Equal("ok", await response.Content.ReadAsStringAsync());
        // Amount and Timestamp are formatted in the current culture, as the engine's trace formats
        // them; TRXDATE is read month first.
        Assert.Contains($"ID=A1 TransactionID=9001 ProviderCode=ogone State=ConfirmedSuccess Amount={12.34m} Timestamp={new DateTimeOffset(new DateTime(2026, 12, 13))}",
            _Trace.ToString());
    }

    [Fact]
    public async Task CallbackWithAWrongSignatureIsRefusedAndTheNextRequestServed()
    {
        var response = await Get(Callback("orderID=B1&PAYID=9002&STATUS=9&amount=1&TRXDATE=12/13/26", "wrong"));

        // A 500 can only come from the engine's catch, so the refusal surfaces as an exception.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.DoesNotContain("TransactionID=9002", _Trace.ToString());
        // The loop still serves requests after the failure; this start omits currency and language
        // yet still redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await Get("?id=B1&amount=1")).StatusCode);
    }

    [Fact]
    public void FirstStartWithoutSettingsWritesTheFileAndIsNotActive()
    {
        // The directory does not exist yet, so the file can only appear if the program creates it.
        var settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Ogone.json");
        var start = new ProcessStartInfo("dotnet", typeof(Gateway).Assembly.Location) { RedirectStandardOutput = true };
        start.Environment["PAYMENT_OGONE_CONFIG"] = settings;

        using var program = Process.Start(start);
        // Waits up to 30 seconds, then kills the program so a hang cannot block the run.
        if (!program.WaitForExit(30000))
            program.Kill();
        var output = program.StandardOutput.ReadToEnd();

        Assert.Contains("not active", output);
        // A first start writes default settings with Active false.
        Assert.Contains("\"Active\": false", File.ReadAllText(settings));
    }

    /// <summary>
    /// Status 9 confirms the payment, 51 and 52 leave it pending, and 0, 1 and 2 fail it.
    /// </summary>
    [Theory]
    [InlineData("9", TransactionState.ConfirmedSuccess)]
    [InlineData("51", TransactionState.Pending)]
    [InlineData("52", TransactionState.Pending)]
    [InlineData("1", TransactionState.Failed)]
    [InlineData("2", TransactionState.Failed)]
    [InlineData("0", TransactionState.Failed)]
    public void StatusCodesGiveTheirStates(string status, TransactionState state)
    {
        var info = HandleCallback($"orderID=C1&PAYID=1&STATUS={status}&amount=1&TRXDATE=12/13/26",
            $"AMOUNT=1{SHAOut}ORDERID=C1{SHAOut}PAYID=1{SHAOut}STATUS={status}{SHAOut}TRXDATE=12/13/26{SHAOut}");

        Assert.Equal(state, info.State);
    }

    [Fact]
    public void FieldWithoutAValueIsLeftOutOfTheSignedText()
    {
        // BRAND is present but empty, and the signed text leaves it out entirely.
        var info = HandleCallback("orderID=D1&BRAND=&PAYID=1&STATUS=9&amount=1&TRXDATE=12/13/26",
            $"AMOUNT=1{SHAOut}ORDERID=D1{SHAOut}PAYID=1{SHAOut}STATUS=9{SHAOut}TRXDATE=12/13/26{SHAOut}");

        // A non-null info with ID D1 shows the signature was accepted; a null would fail here with
        // a NullReferenceException.
        Assert.Equal("D1", info.ID);
    }
}
