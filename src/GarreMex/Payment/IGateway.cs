/*
 * Contract for a payment provider: it starts payments, answers provider callbacks, and reports
 * resulting transactions through the OnTransaction callback it is given.
 */
using System;

using ACL.Net;

namespace GarreMex.Payment;

public interface IGateway
{
    bool Active { get; }

    PaymentMethod[] PaymentMethods { get; }

    string Name { get; }

    string ProviderCode { get; }

    Action<TransactionInfo> OnTransaction { set; }

    TransactionResult StartPayment(StartPaymentRequest request);

    HttpResponse HandleCallback(HttpRequest request);
}
