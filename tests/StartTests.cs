/*
 * Tests drive the host start-up, identity regeneration, settings round-trips, tab duplication,
 * remote-id checks and log rotation against the simulated accounts that Sim provides. Tests that
 * start the host first write their settings with SettingsStore.Save, so the started host works
 * from that file. Dispose stops a running engine before the base cleanup runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;
using Xunit;

namespace SolsaVan.Tests
{
    public class StartTests : Sim
    {
        /// <summary>
        /// A websocket URL on a port taken from RelayServer.FreePort; no relay is started on it in
        /// these tests.
        /// </summary>
        private readonly string closedRelay = "ws://127.0.0.1:" + RelayServer.FreePort() + "/ws";

        public override void Dispose()
        {
            // Tests that never call Start leave Engine null, so Stop runs only after a start.
            if (ReplicadorHost.Engine != null) ReplicadorHost.Stop();
            base.Dispose();
        }

        [Fact]
        public void HostStartedOnASettingsFileWithoutRelayCopiesAndSaveAndApplyReappliesAnEdit()
        {
            Account leader = NewAccount(), follower = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(follower, OrderAction.Buy, 2);
            // RelayUrl is empty, so the host is expected to stay Pending with a message containing
            // "nenhum servidor" while local copying still works.
            SettingsStore.Save(new AppSettings { Tabs = { LocalTab(leader, Row(follower)) }, RelayUrl = "" });

            ReplicadorHost.Start();
            Assert.Equal(LicenseState.Pending, Licensing.Status.State);
            Assert.Contains("nenhum servidor", Licensing.Status.Message);
            // A sell limit of 1 at 5010 on the leader must produce exactly one copy on the
            // follower.
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010);
            WaitFor(() => Copies(follower).Count == 1, "the copy");

            // Disabling the row and calling SaveAndApply must both persist it, as Load shows, and
            // take effect live: the second leader order at 5020 adds no copy, so after Settle the
            // follower still has one.
            ReplicadorHost.Settings.Tabs[0].Followers[0].Enabled = false;
            ReplicadorHost.SaveAndApply();
            Assert.False(SettingsStore.Load().Tabs[0].Followers[0].Enabled);
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5020);
            Settle();
            Assert.Single(Copies(follower));
        }

        [Fact]
        public void RegenerateIdentityGivesTheEngineANewIdThatIsKept()
        {
            SettingsStore.Save(new AppSettings { RelayUrl = closedRelay });
            ReplicadorHost.Start();
            Identity identity = ReplicadorHost.Engine.Identity;
            string old = identity.RemoteId;

            ReplicadorHost.RegenerateIdentity();
            // Assert.Same shows the existing Identity object gets the new id rather than being
            // replaced. Its new value must be valid and must match what LoadIdentity reads back.
            Assert.Same(identity, ReplicadorHost.Engine.Identity);
            Assert.NotEqual(old, identity.RemoteId);
            Assert.True(Identity.IsValidId(identity.RemoteId));
            Assert.Equal(identity.RemoteId, SettingsStore.LoadIdentity().RemoteId);
        }

        [Fact]
        public void SettingsFileKeepsTabsRowsAndTargetsButNotLiveValues()
        {
            var tab = new InstrumentTab { Instrument = "NQ 03-27", Mode = TabMode.Remote, Method = CopyMethod.Ratio, ReceiveRemote = false, WindowId = "w1" };
            tab.Followers.Add(new FollowerRow { Account = "Sim7", Enabled = true, Ratio = 0.5, Cross = true, RiskEnabled = true, MaxDailyLoss = 250, Status = "OK", Divergent = true, PnL = 12 });
            tab.RemoteTargets.Add(new RemoteTarget { RemoteId = "@RK-AAAA-BBBB-CCCC", Enabled = true, Description = "mesa", Online = true });
            SettingsStore.Save(new AppSettings { Tabs = { tab }, AuditSeconds = 0, ConvertAfterSeconds = 7.5 });

            AppSettings loaded = SettingsStore.Load();
            InstrumentTab back = loaded.Tabs.Single();
            FollowerRow row = back.Followers.Single();
            RemoteTarget target = back.RemoteTargets.Single();
            // These fields survive the round trip, including AuditSeconds 0 and
            // ConvertAfterSeconds 7.5.
            Assert.Equal(new object[] { tab.Id, "w1", "NQ 03-27", TabMode.Remote, CopyMethod.Ratio, false, 0, 7.5 },
                new object[] { back.Id, back.WindowId, back.Instrument, back.Mode, back.Method, back.ReceiveRemote, loaded.AuditSeconds, loaded.ConvertAfterSeconds });
            // Status, Divergent and PnL are live values: "OK", true and 12 come back as "", false
            // and 0.0. MaxDailyLoss is expected as 250.0 because object equality compares the
            // double.
            Assert.Equal(new object[] { "Sim7", true, 0.5, true, true, 250.0, "", false, 0.0 },
                new object[] { row.Account, row.Enabled, row.Ratio, row.Cross, row.RiskEnabled, row.MaxDailyLoss, row.Status, row.Divergent, row.PnL });
            // Online is live too: it was saved as true and loads as false.
            Assert.Equal(new object[] { "@RK-AAAA-BBBB-CCCC", true, "mesa", false }, new object[] { target.RemoteId, target.Enabled, target.Description, target.Online });
        }

        [Fact]
        public void DuplicateIsANewTabOfThatWindowWithEverythingSwitchedOff()
        {
            var tab = new InstrumentTab { Instrument = "ES 03-27", LeaderAccount = "Sim1", Method = CopyMethod.Ratio, WindowId = "old" };
            tab.Followers.Add(new FollowerRow { Account = "Sim2", Enabled = true, Ratio = 2, Reverse = true });
            tab.RemoteTargets.Add(new RemoteTarget { RemoteId = "@RK-AAAA-BBBB-CCCC", Enabled = true });

            // Duplicate gives a new Id and the passed WindowId and keeps instrument, leader,
            // method and row settings. It turns off every follower and target in the copy. The
            // original row stays enabled and is a separate object.
            InstrumentTab copy = tab.Duplicate("new");
            Assert.NotEqual(tab.Id, copy.Id);
            Assert.Equal(new object[] { "new", "ES 03-27", "Sim1", CopyMethod.Ratio }, new object[] { copy.WindowId, copy.Instrument, copy.LeaderAccount, copy.Method });
            FollowerRow row = copy.Followers.Single();
            Assert.Equal(new object[] { "Sim2", false, 2.0, true }, new object[] { row.Account, row.Enabled, row.Ratio, row.Reverse });
            Assert.NotSame(tab.Followers[0], row);
            Assert.False(copy.RemoteTargets.Single().Enabled);
            Assert.True(tab.Followers[0].Enabled);
        }

        [Fact]
        public void RemoteIdsAreNormalizedAndOnlyTheExactFormatIsValid()
        {
            // Normalize trims, upper-cases and adds the leading @ when it is missing.
            Assert.Equal("@RK-AB12-CD34-EF56", Identity.Normalize("  rk-ab12-cd34-ef56 "));
            Assert.Equal("@RK-AB12-CD34-EF56", Identity.Normalize("@rk-ab12-cd34-ef56"));
            Assert.True(Identity.IsValidId("@RK-AB12-CD34-EF56"));
            // Each case breaks one rule: a missing group, a missing @, lowercase, a five-character
            // group, the wrong prefix, a bare @ or null. Passing bad as the message names the
            // failing input.
            foreach (string bad in new[] { "@RK-AB12-CD34", "RK-AB12-CD34-EF56", "@RK-ab12-CD34-EF56", "@RK-AB12-CD34-EF567", "@XX-AB12-CD34-EF56", "@", null })
                Assert.False(Identity.IsValidId(bad), bad);
        }

        [Fact]
        public void LogWritesOneStampedFileADayAndDropsFilesOlderThanSixtyDays()
        {
            Directory.CreateDirectory(Log.Folder);
            // Builds the file path for a day offset, using the invariant yyyy-MM-dd date.
            string Day(int daysAgo) { return Path.Combine(Log.Folder, "SolsaVan-" + DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"); }
            // Files 61 and 59 days old sit on either side of the sixty-day limit. After one Warn,
            // only the older file is gone.
            File.WriteAllText(Day(61), "");
            File.WriteAllText(Day(59), "");

            Log.Warn("ordem copiada");
            Assert.False(File.Exists(Day(61)));
            Assert.True(File.Exists(Day(59)));
            // Expects a time stamp with milliseconds, the level word AVISO and the message. \r?
            // allows CRLF line ends under the multiline anchor.
            Assert.Matches(@"(?m)^\d\d:\d\d:\d\d\.\d{3} AVISO ordem copiada\r?$", File.ReadAllText(Day(0)));
        }
    }
}
