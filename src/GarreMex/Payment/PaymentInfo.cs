/*
 * The amount, currency and language of one payment, as taken from the start query.
 */
namespace GarreMex.Payment;

public class PaymentInfo
{
    public decimal Amount;
    public string Currency;
    public Languages Language;
}
