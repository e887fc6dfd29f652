/*
 * A transaction a gateway reports; PaymentEngine traces every one of its fields.
 */
using System;

namespace GarreMex.Payment;

public class TransactionInfo
{
    public string ID;
    public string TransactionID;
    public string ProviderCode;
    public TransactionState State;
    public decimal Amount;
    public DateTimeOffset Timestamp;
}
