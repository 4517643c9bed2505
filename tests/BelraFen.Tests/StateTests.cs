using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;
using BelraFen.Core.State;

namespace BelraFen.Tests;

/// <summary>
/// The release ladder, the state store and listener setup against a machine that only records
/// calls.
/// </summary>
public sealed class StateTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("belrafen-state-");

    public void Dispose() => _folder.Delete(recursive: true);

    private FileServiceStateStore Store() => new(Path.Combine(_folder.FullName, "state.json"));

    /// <summary>
    /// A state recording every rung, so release has something to undo at each.
    /// </summary>
    private static readonly ServiceState Everything = new("robot-1", "v1", AccountCreated: true, AddedToRemoteDesktopUsers: true,
        ListenerPort: 38389, PriorRemoteDesktopRecorded: true, PriorRemoteDesktopEnabled: false);

    [Fact]
    public void Release_climbs_every_recorded_rung_in_order()
    {
        var machine = new RecordingMachine();

        var left = new ReleaseExecutor(machine, machine, machine).Run(Everything);

        Assert.Empty(left);
        // Release undoes in this fixed order, ending with deleting the account and profile.
        Assert.Equal(["CloseSession robot-1", "RemoveFromRemoteDesktopUsers robot-1", "DisableAccount robot-1",
            "RemoveListener 38389", "SetMachineRemoteDesktop False", "DeleteAccountAndProfile robot-1"], machine.Calls);
    }

    [Fact]
    public void Release_skips_what_the_state_does_not_record()
    {
        var machine = new RecordingMachine();

        // Only the listener port is recorded, so only RemoveListener runs.
        new ReleaseExecutor(machine, machine, machine).Run(new ServiceState(ListenerPort: 38390));
        var nothing = new ReleaseExecutor(machine, machine, machine).Run(ServiceState.Empty);

        // Both runs share one machine, so a single call proves the empty state made none.
        Assert.Equal(["RemoveListener 38390"], machine.Calls);
        Assert.Empty(nothing);
    }

    [Fact]
    public void A_failing_rung_becomes_a_leftover_and_the_climb_goes_on()
    {
        // The named call throws after being recorded.
        var machine = new RecordingMachine { Failing = "DisableAccount" };
        var heard = new List<string>();

        var left = new ReleaseExecutor(machine, machine, machine).Run(Everything, heard.Add);

        // A leftover reads as the rung's name, then the error's code and message.
        Assert.Equal(["DisableAccount: account_disable: refused"], left);
        // Each leftover is also passed to the callback as it happens.
        Assert.Equal(left, heard);
        // The failure does not stop the climb: the last rung still runs.
        Assert.Equal("DeleteAccountAndProfile robot-1", machine.Calls[^1]);
    }

    [Fact]
    public void The_store_round_trips_and_a_missing_file_loads_as_empty()
    {
        var store = Store();
        var missing = store.Load();

        store.Save(Everything);

        // A missing file loads as a state that records nothing, and never as an error.
        Assert.True(missing.RecordsNothing);
        Assert.Equal(Everything, Store().Load());
        Assert.False(Everything.RecordsNothing);
        // Saving leaves only state.json behind, with no temporary file beside it.
        Assert.Equal(["state.json"], _folder.GetFiles().Select(file => file.Name));
    }

    [Fact]
    public void The_listener_setup_records_the_prior_setting_once_and_reuses_a_recorded_port()
    {
        var store = Store();
        // Remote Desktop starts off, and the first alternate port is refused.
        var machine = new RecordingMachine { RemoteDesktopOn = false, RefusedPorts = [RemoteDesktop.AlternatePorts[0]] };

        // Records that Remote Desktop was off, turns it on, then moves past the refused 38389 to
        // 38390.
        var first = ListenerSetup.Ensure(machine, store);
        machine.RemoteDesktopOn = true;
        // Remote Desktop is now on, yet the recorded prior value stays false and the recorded port
        // is tried first.
        var second = ListenerSetup.Ensure(machine, store);

        Assert.Equal(RemoteDesktop.AlternatePorts[1], first.Port);
        Assert.Equal(first, second);
        // Only the listener fields are recorded; the account fields stay at their defaults.
        Assert.Equal(new ServiceState(ListenerPort: first.Port, PriorRemoteDesktopRecorded: true, PriorRemoteDesktopEnabled: false), store.Load());
        Assert.Equal(["MachineRemoteDesktopEnabled ", "SetMachineRemoteDesktop True", "EnsureListener 38389", "EnsureListener 38390",
            "MachineRemoteDesktopEnabled ", "EnsureListener 38390"], machine.Calls);
    }

    [Fact]
    public void The_listener_setup_turns_Remote_Desktop_back_on_when_it_was_turned_off_after_recording()
    {
        var store = Store();
        store.Save(new ServiceState(ListenerPort: 38390, PriorRemoteDesktopRecorded: true, PriorRemoteDesktopEnabled: false));
        var machine = new RecordingMachine { RemoteDesktopOn = false };

        // Remote Desktop was turned off after recording, so setup turns it back on and reuses port
        // 38390.
        ListenerSetup.Ensure(machine, store);

        Assert.Equal(["MachineRemoteDesktopEnabled ", "SetMachineRemoteDesktop True", "EnsureListener 38390"], machine.Calls);
        // The recorded prior setting is kept and not re-recorded from the machine's current state.
        Assert.False(store.Load().PriorRemoteDesktopEnabled);
    }

    /// <summary>The accounts, sessions and listener of a machine that only records what it is asked.</summary>
    private sealed class RecordingMachine : IAccountManager, ISessionManager, IRdpListener
    {
        public List<string> Calls { get; } = [];

        public string? Failing { get; init; }

        public bool RemoteDesktopOn { get; set; }

        public int[] RefusedPorts { get; init; } = [];

        /// <summary>
        /// The call is recorded before any throw, so a failing call still appears in Calls.
        /// </summary>
        private void Record(string call, string argument)
        {
            Calls.Add(call + " " + argument);
            if (call == Failing)
                throw new AccountOperationException("account_disable", "refused");
        }

        public void CloseSession(string account) => Record("CloseSession", account);

        public void RemoveFromRemoteDesktopUsers(string account) => Record("RemoveFromRemoteDesktopUsers", account);

        public void DisableAccount(string account) => Record("DisableAccount", account);

        public void DeleteAccountAndProfile(string account) => Record("DeleteAccountAndProfile", account);

        public void RemoveListener(int port) => Record("RemoveListener", port.ToString());

        public void SetMachineRemoteDesktop(bool enabled) => Record("SetMachineRemoteDesktop", enabled.ToString());

        public bool MachineRemoteDesktopEnabled()
        {
            Record("MachineRemoteDesktopEnabled", "");
            return RemoteDesktopOn;
        }

        /// <summary>
        /// Refused ports report false, and the thumbprint is set either way.
        /// </summary>
        public bool EnsureListener(int port, out string certificateThumbprint)
        {
            Record("EnsureListener", port.ToString());
            certificateThumbprint = "AB12";
            return !RefusedPorts.Contains(port);
        }

        /// <summary>
        /// Members the tests never reach throw, so a test that reached one would fail.
        /// </summary>
        public AccountFacts Inspect(string account) => throw new NotSupportedException();
        public void CreateStandardAccount(string account, string password) => throw new NotSupportedException();
        public void ChangePassword(string account, string oldPassword, string newPassword) => throw new NotSupportedException();
        public void ResetPassword(string account, string newPassword) => throw new NotSupportedException();
        public void AddToRemoteDesktopUsers(string account) => throw new NotSupportedException();
        public void DenyNetworkLogon(string account) => throw new NotSupportedException();
        public void ApplyMachinePolicy(IReadOnlyList<PolicyValue> values) => throw new NotSupportedException();
        public string ResolveSid(string account) => throw new NotSupportedException();
        public SessionSnapshot Snapshot(string account) => throw new NotSupportedException();
        public int? WaitForReadySession(string account, TimeSpan within) => throw new NotSupportedException();
        public int OpenSession(string account, string password, int listenerPort, string certificateThumbprint) => throw new NotSupportedException();
        public PerUserPolicyOutcome ApplyPerUserPolicy(int sessionId, string account) => throw new NotSupportedException();
    }
}
