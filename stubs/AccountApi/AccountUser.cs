// Part of the stand-in for the external account API (see Program.cs).
namespace AccountApi;

/// <summary>
/// One account of users.json
/// </summary>
public record AccountUser(string Username, string Email, string Password, long PersonId, string Datacenter, bool Activated);
