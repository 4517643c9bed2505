using BelraFen.Core.Abstractions;

namespace BelraFen.Core.State;

/// <summary>
/// Undoes what a <see cref="ServiceState"/> records, climbing the <see cref="ReleaseStep"/> ladder in
/// its order. Shared by release_account, cleanup and the probe's own release.
/// </summary>
public sealed class ReleaseExecutor(IAccountManager accounts, ISessionManager sessions, IRdpListener listener)
{
    /// <summary>
    /// Runs every rung the state records something for. A rung that fails is reported and the climb
    /// goes on, so one refusal does not leave the rest undone.
    /// </summary>
    /// <returns>One line per rung that failed, naming the rung and why; empty when nothing is left.</returns>
    public IReadOnlyList<string> Run(ServiceState state, Action<string>? onLeftover = null)
    {
        var leftovers = new List<string>();
        void Climb(ReleaseStep step, bool recorded, Action undo)
        {
            if (!recorded)
                return;
            try
            {
                undo();
            }
            catch (SessionServiceException error)
            {
                var leftover = $"{step}: {error.Code}: {error.Message}";
                leftovers.Add(leftover);
                onLeftover?.Invoke(leftover);
            }
        }

        var account = state.Account ?? "";
        Climb(ReleaseStep.SignOut, state.Account is not null, () => sessions.CloseSession(account));
        Climb(ReleaseStep.RemoveFromRemoteDesktopUsers, state.AddedToRemoteDesktopUsers, () => accounts.RemoveFromRemoteDesktopUsers(account));
        Climb(ReleaseStep.DisableAccount, state.AccountCreated, () => accounts.DisableAccount(account));
        Climb(ReleaseStep.RemoveListener, state.ListenerPort != 0, () => listener.RemoveListener(state.ListenerPort));
        Climb(ReleaseStep.RestorePriorRemoteDesktop, state.PriorRemoteDesktopRecorded, () => listener.SetMachineRemoteDesktop(state.PriorRemoteDesktopEnabled));
        Climb(ReleaseStep.DeleteAccountAndProfile, state.AccountCreated, () => accounts.DeleteAccountAndProfile(account));
        return leftovers;
    }
}
