namespace Monitor.Abstraction.Models;

/// <summary>
/// One interactive logon session on the host, with its owner's resolved
/// account details. The (Name, Domain, SidString) tuple is the audit
/// identity for any file activity that session triggers — it's what
/// the server-side report attributes a file event to.
/// </summary>
/// <param name="Name">Short account name (e.g. <c>alice</c>); no domain prefix.</param>
/// <param name="Domain">Domain or computer name (e.g. <c>CORP</c> or the local hostname).</param>
/// <param name="SidString">The account's raw SID in canonical S-X-Y-Z form.</param>
public sealed record ResolvedUser(string Name, string Domain, string SidString);
