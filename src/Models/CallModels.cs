namespace PrireTra.Desktop.Models;

/// <summary>
/// A quick contact; Color is the badge colour as hex text, e.g. "#28D7B1".
/// </summary>
public sealed record ContactItem(string Name, string Number, string Department, string Initials, string Color);

public sealed record RecentCallEntry(Guid Id, string Name, string Number, DateTimeOffset EndedAt, int DurationSeconds, bool IsIncoming, bool WasAnswered);

/// <summary>
/// One row of "Recentes" as shown: Time is "Hoje, 14:02" and the like, Status the direction arrow
/// with the duration or "Perdida" / "Não atendida", Color its hex colour.
/// </summary>
public sealed record RecentCallItem(Guid Id, string Name, string Number, string Time, string Status, string Color);
