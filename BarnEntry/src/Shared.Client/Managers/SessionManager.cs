namespace Shared.Client.Managers;

/// <summary>The terminal's user session; DBSyncManager only holds it.</summary>
public class SessionManager;
