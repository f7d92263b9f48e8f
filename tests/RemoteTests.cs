/*
 * Runs engines against the relay program, which RelayServer starts for each test. One engine
 * copies a local tab's leader to a second engine's remote tab through the relay. The licence check
 * is run once against the relay's /license and once against a port with no listener. xUnit builds
 * a new instance for each test, so each test gets its own relay and data folder.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;
using Xunit;

namespace SolsaVan.Tests
{
    public class RemoteTests : Sim
    {
        private readonly RelayServer relay = new RelayServer();

        /// <summary>
        /// base.Dispose disposes the engines and deletes the folder first. Licensing is stopped
        /// next, and the relay process is killed last.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Licensing.Stop();
            relay.Dispose();
        }

        [Fact]
        public void LeaderEventsReachTheRemoteFollowerThroughTheRelayUnlessReceivingIsOff()
        {
            Account leader = NewAccount(), local = NewAccount(), remote = NewAccount();
            Place(leader, OrderAction.Buy, 1);
            Place(local, OrderAction.Buy, 1);
            Place(remote, OrderAction.Buy, 2);
            // Engine B uses identity b, and A's tab targets b.RemoteId. B's remote tab names the
            // contract "es 03-27", which must still match A's ES tab.
            var b = new Identity();
            b.Regenerate();
            var target = new RemoteTarget { RemoteId = b.RemoteId, Enabled = true };
            var localTab = LocalTab(leader, Row(local));
            localTab.RemoteTargets.Add(target);
            FollowerRow remoteRow = Row(remote);
            var remoteTab = new InstrumentTab { Instrument = "es 03-27", Mode = TabMode.Remote, Followers = { remoteRow } };
            var engineB = Engine(new AppSettings { Tabs = { remoteTab }, AuditSeconds = 1, RelayUrl = relay.Url }, b);
            var engineA = Engine(new AppSettings { Tabs = { localTab }, AuditSeconds = 1, RelayUrl = relay.Url });

            WaitFor(() => engineA.RelayStatus == "Conectado" && engineB.RelayStatus == "Conectado", "both connected");
            WaitFor(() => target.Online, "B marked online", 10000);
            // B's follower is long 2 while A's leader is long 1, so once A's snapshot arrives B
            // marks the row divergent. The 10 s waits allow for the round trips through the relay.
            WaitFor(() => remoteRow.Divergent, "B's follower (2) judged against A's leader snapshot (1)", 10000);

            // The leader's sell limit 1 at 5010 must reach B unchanged.
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010);
            WaitFor(() => Copies(remote).Count == 1, "the closing order at B's follower");
            Assert.Equal(new object[] { OrderAction.Sell, OrderType.Limit, 1, 5010.0 }, new object[] { Copies(remote)[0].OrderAction, Copies(remote)[0].OrderType, Copies(remote)[0].Quantity, Copies(remote)[0].LimitPrice });

            // With receiving off on B, the stop still reaches A's local follower as its second
            // copy. After 1.5 s, B must still have only the first copy.
            remoteTab.ReceiveRemote = false;
            Place(leader, OrderAction.Sell, 1, OrderType.StopMarket, 4990);
            WaitFor(() => Copies(local).Count == 2, "the local copy of the second order");
            Settle(1500);
            Assert.Single(Copies(remote));

            remoteTab.ReceiveRemote = true;
            // With receiving back on, flattening on A takes B's follower from 2 to 0.
            engineA.FlattenTab(localTab);
            WaitFor(() => Net(remote) == 0 && Net(leader) == 0, "Zerar tudo on A flattens B's follower");
        }

        [Fact]
        public void RelayLicenceRefusesSoOpeningCopiesAreBlockedWithItsMessage()
        {
            var identity = new Identity();
            identity.Regenerate();
            // The relay's /license always answers Expired, with the requesting ID in its message.
            // Opening copies are therefore blocked, and the row status carries that message,
            // including this identity's RemoteId.
            Licensing.Start(identity, new AppSettings { RelayUrl = relay.Url });
            WaitFor(() => Licensing.Status.State == LicenseState.Expired, "the server's refusal");
            Assert.False(Licensing.CanOpen);

            Account leader = NewAccount(), follower = NewAccount();
            FollowerRow row = Row(follower);
            Engine(LocalTab(leader, row));
            Place(leader, OrderAction.Buy, 1);
            WaitFor(() => row.Status.StartsWith("Bloqueada: "), "the row blocked");
            Assert.Equal("Bloqueada: " + Licensing.Status.Message, row.Status);
            Assert.Contains(identity.RemoteId, row.Status);
            Assert.Empty(Copies(follower));
        }

        [Fact]
        public void UnreachableLicenceServerLeavesItPending()
        {
            var identity = new Identity();
            identity.Regenerate();
            // Nothing listens on a fresh free port, so the check fails and the state stays Pending
            // instead of Expired.
            Licensing.Start(identity, new AppSettings { RelayUrl = "ws://127.0.0.1:" + RelayServer.FreePort() + "/ws" });
            WaitFor(() => Licensing.Status.Message.Contains("inacessível"), "the failed check");
            Assert.Equal(LicenseState.Pending, Licensing.Status.State);
        }
    }
}
