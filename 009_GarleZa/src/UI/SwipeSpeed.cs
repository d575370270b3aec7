using Godot;

namespace GarleZa.UI;

// Recent horizontal drag speed: the movement between the oldest and the newest of the last few
// samples, divided by the time between them.
internal sealed class SwipeSpeed
{
	/// <summary>
	/// At most this many samples are kept, so the speed reflects only the last few moves.
	/// </summary>
	private const int Samples = 6;
	private readonly System.Collections.Generic.Queue<(ulong Ticks, float X)> _samples = new(Samples + 1);

	public void Clear()
	{
		_samples.Clear();
	}

	public void Add(float x)
	{
		_samples.Enqueue((Time.GetTicksUsec(), x));
		while (_samples.Count > Samples)
		{
			_samples.Dequeue();
		}
	}

	// Horizontal finger movement in pixels per second; 0 when there is not enough motion yet.
	public float PerSecond
	{
		get
		{
			if (_samples.Count < 2)
			{
				return 0f;
			}

			(ulong Ticks, float X) first = _samples.Peek();
			(ulong Ticks, float X) last = first;
			foreach ((ulong Ticks, float X) sample in _samples)
			{
				last = sample;
			}

			// Ticks are microseconds. With x = 100 at 0 µs and x = 400 at 100000 µs, that gives
			// 300 px / 0.1 s = 3000 px/s.
			float seconds = (float)(last.Ticks - first.Ticks) / 1_000_000f;
			// Intervals of 1 ms or less read as 0, so near-simultaneous samples cannot give an
			// absurd speed.
			return seconds > 0.001f ? (last.X - first.X) / seconds : 0f;
		}
	}
}
