/*
 * Immutable records that hold the login session and the decoded subscription state.
 */
namespace CysaLix;

public sealed record AccountSession(string Token, string Email, string Name);

public sealed record AccountAccess(bool Active, string Status, string Plan, int Sessions, string Title, string Detail);
