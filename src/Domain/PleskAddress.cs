namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

using Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;

/// <summary>
/// One remote address the panel records for an account.
/// </summary>
/// <param name="Address">The address, textual.</param>
/// <param name="Type">The kind of the recorded address.</param>
public sealed record PleskAddress(string Address, PleskAddressType Type);
