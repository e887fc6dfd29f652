/*
 * Outcome of a reported transaction: confirmed, still pending, or failed.
 */
namespace GarreMex.Payment;

public enum TransactionState
{
    ConfirmedSuccess,
    Pending,
    Failed,
}
