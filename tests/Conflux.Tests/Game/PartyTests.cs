/*
 * Runs two relay transports in one process against each other: one hosts, one joins by the host's
 * code, and a shared pump polls both until a condition holds or twenty seconds pass. The authority
 * test adds host and guest networks, a host simulation with one seated player and both game loops,
 * and drives them tick by tick from that pump until the guest's input has moved its player on both
 * sides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Conflux.Game;
using Conflux.Net;
using Conflux.Net.Transport;
using Conflux.Sim;
using Xunit;

namespace Conflux.Tests.Game
{
    public class PartyTests
    {
        /// <summary>A host, and a guest that joined by its code, once each has seen the other.</summary>
        static async Task<(RelayTransport Host, RelayTransport Guest)> Party()
        {
            var hosted = await RelayTransport.HostAsync(4, null, GameVersion.Current);
            Assert.True(hosted.Succeeded, hosted.Reason);
            var host = hosted.Transport;
            int guestSeen = -1, hostSeen = -1;
            // Attached before the join starts, so a Joined raised while the host is polled below
            // is recorded.
            host.Joined += id => guestSeen = id;
            var joining = RelayTransport.JoinAsync(host.JoinCode, null, GameVersion.Current);
            // Only the host exists yet, so only it is polled, every 10 ms, until the join task
            // finishes.
            while (!joining.IsCompleted) { host.Poll(); await Task.Delay(10); }
            var joined = await joining;
            Assert.True(joined.Succeeded, joined.Reason);
            var guest = joined.Transport;
            guest.Joined += id => hostSeen = id;
            // Both ids start at -1, so this waits until each side has raised Joined with the
            // other's LocalId.
            await Pump(host, guest, () => guestSeen == guest.LocalId && hostSeen == host.LocalId, "the two never saw each other");
            return (host, guest);
        }

        /// <summary>
        /// Checks done before each poll, so an already-true condition returns at once; after 20
        /// seconds of wall time it throws TimeoutException carrying what.
        /// </summary>
        static async Task Pump(RelayTransport host, RelayTransport guest, Func<bool> done, string what, Action each = null)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
                host.Poll();
                guest.Poll();
                each?.Invoke();
                await Task.Delay(5);
            }
        }

        [Fact]
        public async Task OneHostsASecondJoinsByTheCodeAndTheyTradeFrames()
        {
            var (host, guest) = await Party();
            using (host)
            using (guest)
            {
                Assert.True(host.IsHost);
                Assert.False(guest.IsHost);
                Assert.Equal(host.JoinCode, guest.JoinCode);
                var heard = new List<string>();
                host.Received += (from, data, length) => heard.Add("host from " + from + ": " + Encoding.UTF8.GetString(data, 0, length));
                guest.Received += (from, data, length) => heard.Add("guest from " + from + ": " + Encoding.UTF8.GetString(data, 0, length));
                byte[] hello = Encoding.UTF8.GetBytes("hello"), back = Encoding.UTF8.GetBytes("back");
                host.Send(hello, hello.Length);
                guest.Send(back, back.Length);
                // Each handler adds one line per frame, so two lines mean both frames arrived; the
                // sender ids are checked below.
                await Pump(host, guest, () => heard.Count == 2, "the frames never arrived");
                Assert.Contains("guest from " + host.LocalId + ": hello", heard);
                Assert.Contains("host from " + guest.LocalId + ": back", heard);
            }
        }

        [Fact]
        public async Task AWrongCodeIsRefused()
        {
            var refused = await RelayTransport.JoinAsync("BCDFGH", null, GameVersion.Current);
            Assert.False(refused.Succeeded);
            Assert.Equal(PartyStage.Join, refused.FailedStage);
            Assert.False(string.IsNullOrWhiteSpace(refused.Reason));
        }

        [Fact]
        public async Task AHostAndAGuestAuthorityTradeInputAndState()
        {
            var (host, guest) = await Party();
            using (host)
            using (guest)
            {
                // As RunLaunch.SetActiveTransport makes them, and SimRunner binds the host's hub.
                using var hostNet = AuthorityGameNetwork.Host(host, 7, GameVersion.Current, AuthorityGameLimits.Default);
                byte[] claim = new byte[32];
                // Random 32-byte secrets are redrawn until AuthorityResumeKey accepts one as
                // valid, so the guest is only given a claim that passes that check.
                do Random.Shared.NextBytes(claim); while (!AuthorityResumeKey.FromSecret(claim).Valid);
                using var guestNet = AuthorityGameNetwork.Guest(guest, host.LocalId, GameVersion.Current, claim, AuthorityGameLimits.Default);
                var spawn = new Vec2((SimScalar)10, (SimScalar)5);
                var sim = new Simulation(RoomShape.Empty, 7);
                sim.World.StartHub(new Vec2((SimScalar)10, (SimScalar)30));
                var hostPlayer = sim.World.AddPlayer(spawn);
                // Seat 1 must already exist on the host session; its occupant generation and the
                // host player's id tie that player to the seat in the host loop.
                Assert.True(hostNet.HostSession.Seats.TryGetSeat(1, out var seat));
                using var hostLoop = AuthorityGameLoop.Host(hostNet, sim, new[] { new AuthoritySeatActor(1, seat.OccupantGeneration, hostPlayer.Id) });
                hostLoop.HubSpawn = spawn;

                AuthorityGameLoop guestLoop = null;
                // sequence numbers inputs from 1, target is the last input target sent, and actor
                // stays 0 until the guest loop exists.
                int sequence = 0, target = 0, actor = 0;
                var clock = Stopwatch.StartNew();
                double last = 0;
                // Spawn x is 10, so both the host's simulation and the guest's world must place
                // the guest's player past x 12; the ?. keeps this false while the guest has no
                // world.
                bool Moved() => actor > 0 && sim.World.FindPlayer(actor) is { } mover && mover.Position.X > spawn.X + (SimScalar)2
                    && guestNet.World?.FindPlayer(actor) is { } seen && seen.Position.X > spawn.X + (SimScalar)2;
                await Pump(host, guest, Moved, "the guest's input never moved it on both sides", () =>
                {
                    double now = clock.Elapsed.TotalSeconds;
                    float delta = (float)(now - last);
                    last = now;
                    hostNet.Pump(now);
                    guestNet.Pump(now);
                    hostLoop.Advance(delta, now);
                    // The host network is pumped a second time after the host loop advances,
                    // before the guest side runs in the same tick.
                    hostNet.Pump(now);
                    // The guest loop is built once, on the first tick where guestNet.Ready holds;
                    // before that the tick stops here.
                    if (guestLoop == null && guestNet.Ready) guestLoop = AuthorityGameLoop.Guest(guestNet);
                    if (guestLoop == null) return;
                    actor = guestNet.Admission.Welcome.Actor;
                    // One input per target the guest loop yields, each with the next sequence
                    // number and (1, 0) as the command's first vector.
                    while (guestLoop.TryInputTarget(now, target, out int next, out _))
                    {
                        target = next;
                        guestNet.SendInput(new AuthorityInput(++sequence, target,
                            new PlayerCommand(actor, new Vec2((SimScalar)1, SimScalar.Zero), Vec2.Zero, Buttons.None)));
                    }
                    guestLoop.Advance(delta, now);
                });
                Assert.NotNull(guestNet.World.FindPlayer(hostPlayer.Id));
                Assert.Equal(AuthorityGamePhase.Hub, guestNet.Admission.Welcome.Kind);
                // Not in a using; it is non-null here because Moved needs actor above 0, which is
                // set only after the guest loop exists.
                guestLoop.Dispose();
            }
        }
    }
}
