/*
 * Gateway input. ForwardUrl is set only through Forward, and PaymentEngine redirects there on
 * delegation.
 */
namespace GarreMex.Payment;

public class StartPaymentRequest
{
    public PaymentInfo Info;
    public string IdPayment;
    public string ReturnUrl;

    public string ForwardUrl { get; private set; }

    public void Forward(string url)
    {
        ForwardUrl = url;
    }
}
