/*
 * Immutable records for SIP accounts, a saved account list with an active account id, per-account
 * status with display text, device activation data and audio endpoints.
 */
using System.Text.Json.Serialization;
using PrireTra.Desktop.Services;

namespace PrireTra.Desktop.Models;

public sealed record SipAccountProfile(
    string Id,
    string Label,
    SipCredentials Credentials,
    IReadOnlyList<ContactItem>? QuickContacts = null)
{
    /// <summary>
    /// Excluded from JSON so only QuickContacts is stored; a null list reads as an empty one.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ContactItem> Contacts => QuickContacts ?? [];
}

public sealed record SipAccountVault(IReadOnlyList<SipAccountProfile> Accounts, string ActiveAccountId);

public sealed record SipAccountStatus(string Id, string Label, string Username, string Server, DesktopRegistrationState Registration, string Status, bool IsActive)
{
    public string DisplayText => $"{Label} · {Username}";
    /// <summary>
    /// Any state besides Online, Connecting and Failed, including unknown values, shows as
    /// "Offline".
    /// </summary>
    public string RegistrationText => Registration switch
    {
        DesktopRegistrationState.Online => "Online",
        DesktopRegistrationState.Connecting => "Conectando",
        DesktopRegistrationState.Failed => "Falha",
        _ => "Offline",
    };
}

public sealed record ActivationRequest(string Id, string DeviceToken, string Code, DateTimeOffset ExpiresAt);

public sealed record ActivationPoll(string State, string Message, SipCredentials? Credentials);

public sealed record AudioEndpoint(string Id, string Label, bool CanRecord, bool CanPlay);
