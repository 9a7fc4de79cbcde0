// Stand-in for the host panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the Arca plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A plugin that keeps payers' cards and charges them with the payer absent.</summary>
public interface IStoredCredentialPlugin
{
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}

/// <summary>A saved card as the host shows it.</summary>
public sealed record SavedMethod(string Token, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault);

/// <summary>The payer the host wants named at the gateway.</summary>
public sealed record CredentialCustomerContext(string ClientReference);

/// <summary>The payer's reference at the gateway.</summary>
public sealed record CredentialCustomerResult(string CustomerRef);

/// <summary>The host's request to save a card outside a payment.</summary>
public sealed record SaveMethodContext(string CustomerRef);

/// <summary>A started card-saving flow.</summary>
public sealed record SaveMethodSession(string SessionId);

/// <summary>Whether a card-saving flow saved a card, and which.</summary>
public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);

/// <summary>The host's request to charge a saved card with the payer absent.</summary>
public sealed record StoredChargeInstruction(
    string CustomerRef,
    string MethodRef,
    long AmountMinor,
    string Currency,
    string IdempotencyKey,
    string InvoiceReference,
    string? ReturnUrl);

/// <summary>What charging a saved card came to.</summary>
public sealed record StoredChargeResult(
    StoredChargeOutcome Outcome,
    string? TransactionId = null,
    long? AmountMinor = null,
    string? Currency = null,
    string? ActionUrl = null);

/// <summary>A charge found by its idempotency key, or none.</summary>
public sealed record StoredChargeLookup(
    bool Found,
    StoredChargeOutcome? Outcome = null,
    string? TransactionId = null,
    long? AmountMinor = null,
    string? Currency = null,
    string? ActionUrl = null);
