/*
 * Methods a gateway can list; CreditCard is the only one.
 */
namespace GarreMex.Payment;

public enum PaymentMethod
{
    CreditCard,
}
