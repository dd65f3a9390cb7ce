/*
 * Keeps one report state per AuthorityGameNetwork, holding the end-of-run report and a summary
 * gate for both host and guest. On the host, Bind attaches a recorder to the simulation loop and
 * each step calls Seal. Once the run is over, Seal stores the report, encodes it with the
 * configured codec and publishes it, sending a one-byte zero marker if that fails. On a guest,
 * Latest decodes each newer received report and turns that marker or a null decode into
 * DeliveryFailure. Both report getters first run ObserveLocal, which wipes all state when the
 * session, seat or occupant changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Conflux.Net;
using Conflux.Sim;
using Conflux.UI;

namespace Conflux.Game
{
	public sealed class AuthorityRunReports : IDisposable
	{
		public static AuthorityRunReports For(AuthorityGameNetwork network)
		{
			// GetValue builds the instance on the first request and returns that same instance for
			// later calls with this network; the weak table does not keep the network alive.
			return Sessions.GetValue(network, key => new AuthorityRunReports { _network = key });
		}

		/// <summary>Copies admission knowledge without letting an older link overrule the new welcome.</summary>
		public void AdoptGuestState(AuthorityRunReports previous)
		{
			// Only a guest instance that has a network but no host session or client yet may
			// adopt, and only from a previous instance that was not a host; any other case throws.
			if (previous == null || _network == null || _network.HostSession != null || _network.Client != null ||
				previous._network?.HostSession != null) throw new InvalidOperationException("Adopt guest reports before admission.");
			// A zero known value means the previous instance never observed, so its network's
			// welcome is used instead, or 0 when it had no network.
			_knownSession = previous._knownSession == 0 ? previous._network?.Admission.Welcome.Session ?? 0 : previous._knownSession;
			_knownSeat = previous._knownSeat == 0 ? previous._network?.Admission.Welcome.Seat ?? 0 : previous._knownSeat;
			_knownOccupant = previous._knownOccupant == 0 ? previous._network?.Admission.Welcome.Occupant ?? 0 : previous._knownOccupant;
			Summary.CopyFrom(previous.Summary);
			// Reports pass through RunReportRecorder.Copy rather than being shared by reference
			// between the two instances.
			_readingReport = previous._readingReport == null ? null : RunReportRecorder.Copy(previous._readingReport);
			_latest = previous._latest == null ? null : RunReportRecorder.Copy(previous._latest);
			LatestPhase = previous.LatestPhase;
			_retiredSummaryPhase = previous._retiredSummaryPhase;
			_encode = previous._encode;
			_decode = previous._decode;
			// An already dismissed summary is remembered by its phase so ObserveLocal can resend
			// the dismissal on this network; it is cleared once DismissReport returns true.
			_resumeDismissal = Summary.Dismissed ? Summary.RunPhase : 0;
		}

		/// <summary>
		/// Summary.Begin ignores a non-positive actor, a phase not above the current one, and a
		/// pending summary, so the cached reading report is dropped only when a new phase actually
		/// starts.
		/// </summary>
		public void BeginLocalRun(int phase, int actor)
		{
			int beforePhase = Summary.RunPhase;
			Summary.Begin(phase, actor);
			if (Summary.RunPhase != beforePhase) _readingReport = null;
		}

		public void ObserveLocal()
		{
			if (_network == null) return;
			int session = _network.HostSession?.SessionId ?? _network.Admission.Welcome.Session;
			// The host always counts as seat and occupant 1; a guest reads session, seat and
			// occupant from its welcome.
			int seat = _network.HostSession != null ? 1 : _network.Admission.Welcome.Seat;
			int occupant = _network.HostSession != null ? 1 : _network.Admission.Welcome.Occupant;
			// Before admission one of these is below 1, and nothing is observed.
			if (session < 1 || seat < 1 || occupant < 1) return;
			// A changed identity wipes all report state, e.g. known session 3 and a welcome for
			// session 4 reset the summary, both reports and every phase to zero.
			if (_knownSession != 0 &&
				(session != _knownSession || seat != _knownSeat || occupant != _knownOccupant))
			{
				Summary.Clear(); _readingReport = _latest = null; LatestPhase = _receivedPhase = _resumeDismissal = _retiredSummaryPhase = 0;
				DeliveryFailure = null;
			}
			_knownSession = session; _knownSeat = seat; _knownOccupant = occupant;
			// A guest that arrives while no summary is running starts one from the network's
			// received report phase, unless that phase was already retired.
			if (Summary.RunPhase == 0 && _network.ReceivedReportPhase > _retiredSummaryPhase)
				Summary.Begin(_network.ReceivedReportPhase, _network.ReceivedReportActor);
			int phase = _network.HostSession?.PhaseEpoch ?? _network.Admission.Welcome.Phase;
			// In a practice run, a dismissed summary whose phase has been passed is retired, and
			// its phase is kept so the received-report start above cannot revive it.
			if ((_network.HostSession != null || _network.Ready) && _network.World?.Run?.Practice is { } &&
				Summary.Dismissed && phase > Summary.RunPhase)
			{
				_retiredSummaryPhase = Math.Max(_retiredSummaryPhase, Summary.RunPhase);
				Summary.Clear(); _readingReport = null; _resumeDismissal = 0;
			}
			// This runs on every observe; Begin does nothing unless the phase is newer, so
			// repeated calls within one run are harmless.
			if ((_network.HostSession != null || _network.Ready) && RunReportRecorder.CanRecord(_network.World?.Run))
				BeginLocalRun(phase, _network.HostSession != null ? 1 : _network.Admission.Welcome.Actor);
			// With RunPhase 5, phase 6 ends the summary, while phase 5 ends it only once the run
			// is over.
			Summary.Observe(phase, _network.World?.Run?.Over == true);
			if (_resumeDismissal > 0 && _network.DismissReport(_resumeDismissal)) _resumeDismissal = 0;
		}

		public RunReport ReadingReport
		{
			get
			{
				ObserveLocal();
				if (_readingReport == null && Summary.Ended)
				{
					RunReport latest = Latest;
					// The latest report is pinned only when its phase matches the summary's run,
					// so a report from another run is never shown as this one.
					if (LatestPhase == Summary.RunPhase) _readingReport = latest;
				}
				return _readingReport == null ? null : RunReportRecorder.Copy(_readingReport);
			}
		}
		public int LatestPhase { get; private set; }
		public string DeliveryFailure { get; private set; }
		/// <summary>
		/// Without an encoder Seal records a delivery failure, and without a decoder a guest never
		/// reads received reports.
		/// </summary>
		public void ConfigureCodec(Func<RunReport, byte[]> encode, Func<byte[], RunReport> decode)
		{
			_encode = encode; _decode = decode;
		}

		public RunReport Latest
		{
			get
			{
				ObserveLocal();
				// Only guests decode, and only once per received phase: _receivedPhase advances
				// before decoding, so a failing report is not retried.
				if (_network != null && _network.HostSession == null && _decode != null && _network.ReceivedReportPhase > _receivedPhase)
				{
					_receivedPhase = _network.ReceivedReportPhase; _latest = null;
					try {
						byte[] bytes = _network.CopyReceivedReport();
						// A single zero byte is the UnavailableReport marker the host publishes
						// after its own delivery failure.
						if (bytes.Length == 1 && bytes[0] == 0)
							throw new InvalidOperationException("The host could not send this expedition report.");
						_latest = _decode(bytes) ??
							throw new InvalidOperationException("The expedition report could not be read.");
						// LatestPhase advances only on a successful decode, and a success clears
						// any earlier failure.
						LatestPhase = _receivedPhase; DeliveryFailure = null;
					}
					catch (Exception error) { DeliveryFailure = error.Message; }
				}
				return _latest == null ? null : RunReportRecorder.Copy(_latest);
			}
		}
		/// <summary>
		/// Live report of the bound recorder; null after Seal or Detach.
		/// </summary>
		public RunReport Current => _recorder?.Report;
		public void Bind(GameLoop loop, string runId, string version, Func<int, string> names = null)
		{
			// Rebinding the same loop does nothing, while a different loop first seals and
			// detaches the old one; if the new run cannot be recorded, the instance stays unbound.
			if (loop == null || !loop.OwnsSimulation) throw new ArgumentException("Only the host simulation can record reports.", nameof(loop));
			if (ReferenceEquals(_loop, loop)) return;
			Seal();
			Detach();
			if (!RunReportRecorder.CanRecord(loop.World.Run)) return;
			_loop = loop;
			DeliveryFailure = null;
			// The phase is fixed at bind time and is 0 when there is no host session.
			_phase = _network?.HostSession?.PhaseEpoch ?? 0;
			_recorder = new RunReportRecorder(loop, version, runId, names);
			loop.AfterStep += AfterStep;
		}

		private void AfterStep(IReadOnlyList<SimEvent> events) => Seal();

		public void Seal()
		{
			// Seal runs after every step but acts only once the run is over; Detach then clears
			// the recorder, so a run is sealed once.
			if (_recorder == null || _loop.World.Run?.Over != true) return;
			_latest = _recorder.Report; LatestPhase = _phase; Detach();
			if (_network != null) {
				// A missing encoder, a false PublishReport or an encoder exception all set
				// DeliveryFailure, and then the one-byte marker is published for the same phase so
				// guests learn of the failure.
				try { if (_encode == null || !_network.PublishReport(_phase, _encode(_latest))) DeliveryFailure = "Final report exceeds transfer bounds or its phase is unavailable."; }
				catch (Exception error) { DeliveryFailure = error.Message; }
				if (DeliveryFailure != null) _network.PublishReport(_phase, UnavailableReport);
			}
		}

		private void Detach()
		{
			// The handler is unsubscribed before the recorder is disposed, and repeat calls find
			// nothing bound.
			if (_loop != null) _loop.AfterStep -= AfterStep;
			_recorder?.Dispose();
			_recorder = null;
			_loop = null;
		}
		public void Dispose()
		{
			Detach();
			// Summary and the reading report survive disposal.
			_latest = null;
		}
		public AuthoritySummaryState Summary { get; } = new AuthoritySummaryState();
		private static readonly ConditionalWeakTable<AuthorityGameNetwork, AuthorityRunReports> Sessions = new();
		private AuthorityGameNetwork _network;
		private Func<RunReport, byte[]> _encode;
		private Func<byte[], RunReport> _decode;
		private int _phase, _receivedPhase, _retiredSummaryPhase, _knownSession, _knownSeat, _knownOccupant, _resumeDismissal;
		private RunReport _readingReport;
		private static readonly byte[] UnavailableReport = new byte[1];
		private GameLoop _loop;
		private RunReportRecorder _recorder;
		private RunReport _latest;
	}

	/// <summary>
	/// Gate for the end-of-run summary: it starts at a phase, ends when play moves on or the run is
	/// over, and must be dismissed before a later hub phase can be entered.
	/// </summary>
	public sealed class AuthoritySummaryState
	{
		public int RunPhase { get; private set; }
		public int Actor { get; private set; }
		public bool Ended { get; private set; }
		public bool Dismissed { get; private set; }
		/// <summary>
		/// A summary that has ended but has not been dismissed blocks Begin until Dismiss is
		/// called.
		/// </summary>
		public bool Pending => RunPhase > 0 && Ended && !Dismissed;
		public bool CanEnterHub(int phase, bool isHub, bool ready)
		{
			return Ended && Dismissed && phase > RunPhase && isHub && ready;
		}
		public void CopyFrom(AuthoritySummaryState other)
		{
			RunPhase = other.RunPhase; Actor = other.Actor; Ended = other.Ended; Dismissed = other.Dismissed;
		}
		public void Clear() { RunPhase = Actor = 0; Ended = Dismissed = false; }
		public void Begin(int phase, int actor)
		{
			// For example, with RunPhase 4 and the summary pending, Begin(5, 2) is ignored until
			// the summary is dismissed.
			if (actor <= 0 || phase <= RunPhase || Pending) return;
			RunPhase = phase; Actor = actor;
			Ended = Dismissed = false;
		}
		public void Observe(int phase, bool runOver)
		{
			// && binds tighter than ||, so the same phase counts only together with runOver.
			if (RunPhase > 0 && (phase > RunPhase || phase == RunPhase && runOver)) Ended = true;
		}
		public bool Dismiss()
		{
			if (!Pending) return false;
			Dismissed = true;
			return true;
		}
	}
}
