using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Raised while an account is being removed, before its scope is invalidated and its refresh
/// token revoked. Handlers may add tasks that must finish (or time out) before that happens.
/// </summary>
public class AccountRemovingEventArgs : EventArgs
{
    private readonly List<Task> _preRevocationTasks;

    public AccountRemovingEventArgs(string email, bool isSoleAccount,
        IAccessTokenProvider accessTokenProvider, List<Task> preRevocationTasks)
    {
        Email = email;
        IsSoleAccount = isSoleAccount;
        AccessTokenProvider = accessTokenProvider;
        _preRevocationTasks = preRevocationTasks;
    }

    public string Email { get; }

    /// <summary>
    /// Whether the account is the only one the service holds.
    /// </summary>
    public bool IsSoleAccount { get; }

    /// <summary>
    /// The access token of the account, still valid while the handlers run.
    /// </summary>
    public IAccessTokenProvider AccessTokenProvider { get; }

    /// <summary>
    /// Adds a task that the removal awaits before the account's credentials are revoked.
    /// </summary>
    public void AddPreRevocationTask(Task task)
    {
        lock (_preRevocationTasks)
        {
            _preRevocationTasks.Add(task);
        }
    }
}
