using BelraFen.Core.Policy;

namespace BelraFen.Tests;

public sealed class PolicyTests
{
    /// <summary>
    /// The first flag is whether the account exists, the second whether it is privileged, as the
    /// refusals below show.
    /// </summary>
    private static readonly AccountFacts Missing = new(false, false);
    private static readonly AccountFacts Owned = new(true, false);

    [Fact]
    public void The_account_planner_picks_each_password_method()
    {
        // The arguments are the facts, whether it is owned, the applied version, the wanted
        // version, and whether the previous password is known. A new version with the old password
        // is Changed; without it, Reset, which loses DPAPI data.
        var created = AccountPlanner.Plan(Missing, false, "", "v1", hasPreviousPassword: false);
        var unchanged = AccountPlanner.Plan(Owned, true, "v1", "v1", hasPreviousPassword: false);
        var changed = AccountPlanner.Plan(Owned, true, "v1", "v2", hasPreviousPassword: true);
        var reset = AccountPlanner.Plan(Owned, true, "v1", "v2", hasPreviousPassword: false);
        // With both versions empty, it still resets rather than counting as unchanged. It is also
        // left out of the Harden check below.
        var emptyVersion = AccountPlanner.Plan(Owned, true, "", "", hasPreviousPassword: false);

        Assert.Equal((PasswordMethod.Created, false, "v1"), (created.Method, created.DpapiLost, created.AppliedVersion));
        Assert.Equal((PasswordMethod.Unchanged, false, "v1"), (unchanged.Method, unchanged.DpapiLost, unchanged.AppliedVersion));
        Assert.Equal((PasswordMethod.Changed, false, "v2"), (changed.Method, changed.DpapiLost, changed.AppliedVersion));
        Assert.Equal((PasswordMethod.Reset, true, "v2"), (reset.Method, reset.DpapiLost, reset.AppliedVersion));
        Assert.Equal(PasswordMethod.Reset, emptyVersion.Method);
        Assert.All([created, unchanged, changed, reset], plan => Assert.True(plan.Harden));
    }

    [Fact]
    public void The_account_planner_refuses_an_account_it_does_not_own_or_a_privileged_one()
    {
        Assert.Equal("account_preexisting", AccountPlanner.Plan(Owned, false, "", "v1", false).RefusalCode);
        Assert.Equal("account_privileged", AccountPlanner.Plan(new AccountFacts(true, true), true, "v1", "v1", false).RefusalCode);
    }

    /// <summary>
    /// USERNAME and TEMP come from the account, matched without regard to case ("username"). Path
    /// and LANG stay the machine's, and the differing LANG is reported. EDITOR takes the override
    /// over the account. RUN exists only as an override. TORREMEX_TOKEN and OneDriveCommercial are
    /// dropped. The USERPROFILE override is ignored and reported.
    /// </summary>
    [Fact]
    public void The_launch_environment_takes_identity_from_the_account_and_the_rest_from_the_machine()
    {
        var machine = new Dictionary<string, string>
        {
            ["Path"] = @"C:\Windows", ["USERNAME"] = "SYSTEM", ["TEMP"] = @"C:\Windows\Temp", ["TORREMEX_TOKEN"] = "secret",
            ["OneDriveCommercial"] = @"C:\x", ["LANG"] = "en",
        };
        var account = new Dictionary<string, string>
        {
            ["username"] = "robot-1", ["TEMP"] = @"C:\Users\robot-1\Temp", ["Path"] = @"C:\mine", ["LANG"] = "de", ["EDITOR"] = "vi",
        };
        var overrides = new Dictionary<string, string> { ["USERPROFILE"] = @"C:\elsewhere", ["EDITOR"] = "nano", ["RUN"] = "1" };

        var plan = LaunchPlanner.Plan(["app.exe"], @"C:\runs", machine, account, overrides);

        Assert.Equal("robot-1", plan.Environment["USERNAME"]);
        Assert.Equal(@"C:\Users\robot-1\Temp", plan.Environment["TEMP"]);
        Assert.Equal(@"C:\Windows", plan.Environment["Path"]);
        Assert.Equal("en", plan.Environment["LANG"]);
        Assert.Equal("nano", plan.Environment["EDITOR"]);
        Assert.Equal("1", plan.Environment["RUN"]);
        Assert.False(plan.Environment.ContainsKey("TORREMEX_TOKEN"));
        Assert.False(plan.Environment.ContainsKey("OneDriveCommercial"));
        Assert.False(plan.Environment.ContainsKey("USERPROFILE"));
        Assert.Equal(["USERPROFILE"], plan.IgnoredOverrides);
        Assert.Equal(["LANG"], plan.AccountVariablesLeftOut);
    }

    [Fact]
    public void The_launch_planner_refuses_what_it_cannot_start()
    {
        var some = new Dictionary<string, string> { ["A"] = "1" };
        var none = new Dictionary<string, string>();

        // The refusals are for an empty argv, an empty argument, a relative working folder, and an
        // empty machine or account environment.
        Assert.Equal("launch_argv", LaunchPlanner.Plan([], @"C:\runs", some, some, none).RefusalCode);
        Assert.Equal("launch_argv", LaunchPlanner.Plan(["a", ""], @"C:\runs", some, some, none).RefusalCode);
        Assert.Equal("launch_cwd", LaunchPlanner.Plan(["a"], @"runs\here", some, some, none).RefusalCode);
        Assert.Equal("launch_environment", LaunchPlanner.Plan(["a"], @"C:\runs", none, some, none).RefusalCode);
        Assert.Equal("launch_environment", LaunchPlanner.Plan(["a"], @"C:\runs", some, none, none).RefusalCode);
    }

    [Fact]
    public void The_command_line_quotes_as_the_msvcrt_parser_reads_it_back()
    {
        // An empty argument becomes "", quotes inside become \". A trailing backslash is doubled
        // only when the argument is quoted, so C:\dir\ stays as it is.
        Assert.Equal(@"app.exe plain ""two words"" """" ""say \""hi\"""" ""C:\my dir\\"" C:\dir\",
            LaunchPlanner.CommandLine(["app.exe", "plain", "two words", "", "say \"hi\"", @"C:\my dir\", @"C:\dir\"]));
    }

    [Fact]
    public void Windows_logon_verdicts_name_what_is_wrong()
    {
        Assert.True(WindowsLogon.AccountVerdict("robot-1").Accepted);
        Assert.Equal("account_shape", WindowsLogon.AccountVerdict("Robot").Code);
        Assert.Equal("account_shape", WindowsLogon.AccountVerdict("r1").Code);
        Assert.Equal("account_shape", WindowsLogon.AccountVerdict(null).Code);
        Assert.Equal("account_reserved", WindowsLogon.AccountVerdict("guest").Code);
        Assert.True(WindowsLogon.PasswordVerdict("pa ss").Accepted);
        Assert.Equal("password_required", WindowsLogon.PasswordVerdict("").Code);
        Assert.Equal("password_nul", WindowsLogon.PasswordVerdict("pa\0ss").Code);
        Assert.Equal("password_line_break", WindowsLogon.PasswordVerdict("pa\nss").Code);
    }

    [Fact]
    public void The_policy_report_parses_what_the_helper_encodes_and_nothing_else()
    {
        var values = SessionPolicy.PerUserValues.Select(value =>
            new PolicyValueResult(value, true, RegistryReading.OfText(value.Data), "", RegistryReading.Missing)).ToArray();
        var outcome = PerUserPolicyOutcome.Of(values, new LiveScreenSaver(true, false, ""));
        var text = PerUserPolicyReport.Encode(outcome);

        var parsed = PerUserPolicyReport.Parse(text);
        // Renaming one value leaves it missing; renaming another duplicates ScreenSaveActive.
        // Both, like a wrong shape ("[]") or cut-off JSON ("{"), parse as unreadable.
        var missingOne = PerUserPolicyReport.Parse(text.Replace("DisableLockWorkstation", "SomethingElse", StringComparison.Ordinal));
        var duplicated = PerUserPolicyReport.Parse(text.Replace("ScreenSaverIsSecure", "ScreenSaveActive", StringComparison.Ordinal));

        // Encoding what was parsed gives back the same text byte for byte.
        Assert.Equal(PerUserPolicyReport.Encode(parsed), text);
        Assert.False(parsed.Values[3].InForce);
        Assert.Equal(PerUserPolicyOutcome.NotApplied, parsed.WireState);
        Assert.All([missingOne, duplicated, PerUserPolicyReport.Parse("[]"), PerUserPolicyReport.Parse("{")],
            unreadable => Assert.Equal("the policy could not be confirmed (" + PerUserPolicyReport.Unreadable + ")", unreadable.Detail));
    }

    [Fact]
    public void Bounded_text_is_one_printable_line_within_the_bound()
    {
        var emoji = "\U0001F600";

        // Line breaks, including U+2028, become "?".
        Assert.Equal("a?b?c", PerUserPolicyReport.Bounded("a\nb\u2028c"));
        // Longer text keeps MaxText characters plus "...", so 200 x's are cut. An emoji straddling
        // the bound is dropped whole, leaving MaxText - 1 characters. A lone surrogate becomes
        // "?".
        Assert.Equal(new string('x', PerUserPolicyReport.MaxText) + "...", PerUserPolicyReport.Bounded(new string('x', 200)));
        Assert.Equal(new string('x', PerUserPolicyReport.MaxText - 1) + "...",
            PerUserPolicyReport.Bounded(new string('x', PerUserPolicyReport.MaxText - 1) + emoji));
        Assert.Equal("?", PerUserPolicyReport.Bounded("\uD800"));
    }
}
