namespace GarleZa.Net;

/// <summary>One frame's observations. Now is a real seconds clock.</summary>
public readonly record struct ConnectionSample(
	double Now,
	bool Joined,
	bool Reconnecting,
	bool HostAway,
	bool HasRtt,
	double RttSeconds,
	double JitterSeconds,
	double SecondsSinceHostMessage,
	double ServerClock,
	double ServerClockReceivedAt,
	double RouteDownSeconds = 0.0);

/// <summary>
/// A small finite-state classifier over the snapshots multiplayer already
/// samples. Fair is enough to explain that controls may feel slightly late;
/// Poor says craft may jump back; Stalled says the controls have stopped.
/// Nothing here slows motion, invents delay, or waits on a query.
/// </summary>
public sealed class ConnectionHealth
{
	/// <summary>
	/// Past this many seconds of host silence the controls read as stalled, whatever the ping says.
	/// </summary>
	public const double WaitingForServerSeconds = 1.5;
	public const double FairRttSeconds = 0.15;
	public const double PoorRttSeconds = 0.30;
	public const double FairJitterSeconds = 0.03;
	public const double PoorJitterSeconds = 0.06;
	public const double RecoverySeconds = 5.0;
	/// <summary>How long the route may be down before the controls are shown as
	/// waiting on its restoration.</summary>
	public const double RouteRestoringSeconds = 3.0;
	/// <summary>The window over which the server's rate is measured.</summary>
	public const double ServerRateWindowSeconds = 5.0;
	/// <summary>Measured over a full window and not one host tick of it.</summary>
	public const double SlowServerRate = 0.90;
	/// <summary>Above SlowServerRate, so the indicator does not toggle.</summary>
	public const double RecoveredServerRate = 0.97;

	/// <summary>
	/// Level and Cause are what callers show. The link's own level is kept apart, so a stall or a
	/// slow server never touches its recovery timer.
	/// </summary>
	public ConnectionLevel Level { get; private set; }
	public ConnectionCause Cause { get; private set; }
	/// <summary>A measured fact about the host, kept separate from the link:
	/// a slow server says nothing about your pings and must not hide a bad network.</summary>
	public bool ServerSlow { get; private set; }
	/// <summary>Server seconds advanced per real second over the last measured window; NaN until one exists.</summary>
	public double ServerRate { get; private set; } = double.NaN;
	private ConnectionLevel _linkLevel;
	private ConnectionCause _linkCause;
	private double _betterSince = double.NaN;
	private double _anchorClock = double.NaN;
	private double _anchorReal = double.NaN;
	private double _lastClockReceivedAt = double.NaN;

	public void Reset()
	{
		_linkLevel = ConnectionLevel.Good;
		_linkCause = ConnectionCause.None;
		_betterSince = double.NaN;
		ResetServerRate();
		Level = ConnectionLevel.Good;
		Cause = ConnectionCause.None;
	}

	private void ResetServerRate()
	{
		_anchorClock = double.NaN;
		_anchorReal = double.NaN;
		_lastClockReceivedAt = double.NaN;
		ServerRate = double.NaN;
		ServerSlow = false;
	}

	public void Update(in ConnectionSample sample)
	{
		// Reconnecting outranks host away. Each of these also drops the server-rate window, so
		// time spent away is not later measured as a slow server.
		if (sample.Reconnecting || sample.HostAway || !sample.Joined)
		{
			ResetServerRate();
			if (sample.Reconnecting)
			{
				Set(ConnectionLevel.Stalled, ConnectionCause.Reconnecting);
			}
			else if (sample.HostAway)
			{
				Set(ConnectionLevel.Stalled, ConnectionCause.HostAway);
			}
			else
			{
				Set(ConnectionLevel.Good, ConnectionCause.None);
			}
			return;
		}
		// The silent gap is likewise dropped from the rate window before the stall is shown.
		if (sample.SecondsSinceHostMessage > WaitingForServerSeconds)
		{
			ResetServerRate();
			Set(ConnectionLevel.Stalled, ConnectionCause.WaitingForServer);
			return;
		}
		ObserveServerClock(in sample);
		UpdateLink(in sample);
		// The order sets precedence: a downed route, then a Poor link, then a slow server, then
		// the link level. A Poor link keeps its own cause, so a slow server cannot hide a bad
		// network. A Fair link gives way to ServerSlow.
		if (sample.RouteDownSeconds >= RouteRestoringSeconds)
		{
			Set(ConnectionLevel.Stalled, ConnectionCause.RouteRestoring);
		}
		else if (_linkLevel == ConnectionLevel.Poor)
		{
			Set(ConnectionLevel.Poor, _linkCause);
		}
		else if (ServerSlow)
		{
			Set(ConnectionLevel.Poor, ConnectionCause.ServerSlow);
		}
		else
		{
			Set(_linkLevel, _linkCause);
		}
	}

	private void Set(ConnectionLevel level, ConnectionCause cause)
	{
		Level = level;
		Cause = cause;
	}

	private void UpdateLink(in ConnectionSample sample)
	{
		(ConnectionLevel level, ConnectionCause cause) = Classify(in sample);
		// Equal or worse takes effect at once and cancels any pending recovery. Better must hold
		// for RecoverySeconds: Poor at t=10 with Good samples from t=11 drops at the first sample
		// at or after t=16.
		if (level >= _linkLevel)
		{
			_linkLevel = level;
			_linkCause = level > ConnectionLevel.Good ? cause : ConnectionCause.None;
			_betterSince = double.NaN;
			return;
		}
		if (double.IsNaN(_betterSince))
		{
			_betterSince = sample.Now;
		}
		if (sample.Now - _betterSince < RecoverySeconds)
		{
			return;
		}
		// Recovery lands on the current sample's level, which may skip Fair.
		_linkLevel = level;
		_linkCause = cause;
		_betterSince = double.NaN;
	}

	private static (ConnectionLevel Level, ConnectionCause Cause) Classify(in ConnectionSample sample)
	{
		if (!sample.HasRtt)
		{
			// Joined and the host is speaking with no round trip yet: too early to judge.
			return (ConnectionLevel.Good, ConnectionCause.None);
		}
		double rtt = sample.RttSeconds;
		double jitter = double.IsFinite(sample.JitterSeconds) ? sample.JitterSeconds : 0.0;
		// Poor checks come first, so the worse of ping and jitter wins. At equal level, ping names
		// the cause.
		if (rtt > PoorRttSeconds)
		{
			return (ConnectionLevel.Poor, ConnectionCause.SlowLink);
		}
		if (jitter > PoorJitterSeconds)
		{
			return (ConnectionLevel.Poor, ConnectionCause.UnstableLink);
		}
		if (rtt > FairRttSeconds)
		{
			return (ConnectionLevel.Fair, ConnectionCause.SlowLink);
		}
		if (jitter > FairJitterSeconds)
		{
			return (ConnectionLevel.Fair, ConnectionCause.UnstableLink);
		}
		return (ConnectionLevel.Good, ConnectionCause.None);
	}

	private void ObserveServerClock(in ConnectionSample sample)
	{
		if (!double.IsFinite(sample.ServerClock) || !double.IsFinite(sample.ServerClockReceivedAt))
		{
			return;
		}
		// An unchanged receive time means no new clock message, so the same reading is not counted
		// twice.
		if (sample.ServerClockReceivedAt == _lastClockReceivedAt)
		{
			return;
		}
		_lastClockReceivedAt = sample.ServerClockReceivedAt;
		if (double.IsNaN(_anchorReal) || sample.ServerClock < _anchorClock)
		{
			// Unset, or the clock stepped back: that is not server lag,
			// so the window starts again here.
			_anchorClock = sample.ServerClock;
			_anchorReal = sample.ServerClockReceivedAt;
			return;
		}
		// Worked: an anchor of server 100 at real 50 and a reading of 104 at real 55 give 4/5 =
		// 0.8, which is slow. Rates from 0.90 up to 0.97 keep the previous flag.
		double span = sample.ServerClockReceivedAt - _anchorReal;
		if (span < ServerRateWindowSeconds)
		{
			return;
		}
		ServerRate = (sample.ServerClock - _anchorClock) / span;
		_anchorClock = sample.ServerClock;
		_anchorReal = sample.ServerClockReceivedAt;
		if (ServerRate < SlowServerRate)
		{
			ServerSlow = true;
		}
		else if (ServerRate >= RecoveredServerRate)
		{
			ServerSlow = false;
		}
	}
}
