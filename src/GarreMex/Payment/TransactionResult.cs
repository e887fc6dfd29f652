namespace GarreMex.Payment;

public class TransactionResult
{
}

// The payment goes on at the provider, and the customer is forwarded.
public class TransactionDelegated : TransactionResult
{
}
