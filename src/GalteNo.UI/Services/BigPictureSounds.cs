// Unit: Big Picture controller sounds.
using System.Media;
using System.IO;

namespace GalteNo.UI.Services;


/// <summary>Big Picture interface sounds - tones computed here and played
/// from memory. Each sound is rendered once and cached. Mode entry has its own player, so the rapid
/// move taps cannot cut it off.</summary>
internal sealed class BigPictureSounds
{
	public bool Enabled { get; set; } = true;
	private SoundPlayer? _tapPlayer;
	private SoundPlayer? _enterPlayer;
	private readonly Dictionary<BpSound, byte[]> _wave = new();
	private const int Rate = 44_100;

	public void Play(BpSound sound)
	{
		// When disabled, nothing is rendered or cached, so the first play after re-enabling does
		// the rendering.
		if (!Enabled)
			return;
		try
		{
			// Each sound is its own set of notes, rendered on first use and kept.
			if (!_wave.TryGetValue(sound, out var w))
			{
				w = Make(sound);
				_wave[sound] = w;
			}

			// Mode entry gets its own player. MOVE is the
			// rapid fire- sharing a player with it would cut the entry sound short.
			if (sound == BpSound.Enter)
			{
				// The previous player on this channel is disposed before its replacement, so each
				// channel holds at most one player and one stream.
				_enterPlayer?.Dispose();
				_enterPlayer = new SoundPlayer(new MemoryStream(w));
				_enterPlayer.Play();
			}
			else
			{
				_tapPlayer?.Dispose();
				_tapPlayer = new SoundPlayer(new MemoryStream(w));
				_tapPlayer.Play();
			}
		}
		catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or TimeoutException) { }
	}

	private static byte[] Make(BpSound sound)
	{
		switch (sound)
		{
			// MOVE is a SHORT PLUCK, not a sine burst: a fundamental with a faint 2x body that decays in a
			// few milliseconds, with a click on top. Rapid fire makes
			// several of these a second, so each one has to be quiet and dry.
			case BpSound.Move:
				return Render(new[]
				{
					new Voice(460, 0, 40, 1, 1, 9, FallToHz: 300, FallMs: 14, Overtone: 0.18), // the pluck dies FAST
					new Voice(2600, 0, 8, 0.14, 0, 2), // the fret click
				}, 50, 0.12);

			case BpSound.Choose:
				return Render(new[]
				{
					new Voice(1040, 0, 150, 1, 1, 26, Overtone: 0.12), // a bright interval UP past the move tap
					new Voice(1560, 0, 110, 0.32, 1, 20), // the fifth above
					new Voice(1320, 38, 120, 0.5, 1, 24), // and a third above, a moment later
				}, 170, 0.16);

			// BACK falls in pitch.
			case BpSound.Back:
				return Render(new[]
				{
					new Voice(380, 0, 80, 1, 1, 16, FallToHz: 230, FallMs: 24, Overtone: 0.12), // down, not up
					new Voice(1500, 0, 8, 0.1, 0, 2), // the fret click
				}, 90, 0.13);

			// Mode entry: a low thud whose pitch drops away, an A major chord of tines with a faint
			// overtone that swells in and rings, then two soft high notes on top.
			default:
				return Render(new[]
				{
					new Voice(118, 0, 1_200, 1, 5, 280, FallToHz: 46, FallMs: 85, Overtone: 0.1), // the thud
					new Voice(110, 160, 2_600, 0.30, 700, 950, Overtone: 0.22), // A2
					new Voice(164.8, 200, 2_600, 0.26, 760, 950, Overtone: 0.22), // E3
					new Voice(220, 240, 2_600, 0.24, 820, 900, Overtone: 0.2), // A3
					new Voice(277.2, 300, 2_500, 0.15, 900, 860, Overtone: 0.18), // C#4
					new Voice(880, 650, 1_700, 0.05, 450, 720), // A5: the landing
					new Voice(1318.5, 760, 1_500, 0.035, 450, 680) // E6
				}, 2_900, 0.5);
		}
	}

	/// <summary>One voice of a sound, as plain data.</summary>
	private sealed record Voice(
		double Hz, double StartMs, double LengthMs, double Amplitude,
		double AttackMs, double DecayMs, double FallToHz = 0, double FallMs = 1, double Overtone = 0);

	/// <summary>Render voices to a mono 16-bit WAV: sine (+ optional 2x overtone), exponential attack and
	/// decay, optional pitch fall, a 40-sample fade-in and a 120 ms end fade to zero so there is no click.</summary>
	private static byte[] Render(Voice[] voices, double totalMs, double peak)
	{
		// For example, Move's 50 ms at 44,100 Hz gives 2,205 samples.
		int n = (int)(Rate * totalMs / 1000.0);
		var raw = new double[n];
		foreach (var v in voices)
		{
			int start = (int)(Rate * v.StartMs / 1000.0);
			int len = (int)(Rate * v.LengthMs / 1000.0);
			double phase = 0;
			// Voices are mixed by addition, and any part past the end of the sound is cut off.
			for (int i = 0; i < len && start + i < n; i++)
			{
				double ms = i * 1000.0 / Rate;
				// With no fall, FallToHz is 0. Otherwise pitch glides from Hz toward FallToHz with
				// time constant FallMs. For Move, 14 ms in, that is 300 + 160·e⁻¹ ≈ 359 Hz.
				double hz = v.FallToHz > 0 ? v.FallToHz + (v.Hz - v.FallToHz) * Math.Exp(-ms / v.FallMs) : v.Hz;
				// Phase is summed step by step, not taken as 2π·hz·t, so a changing pitch stays
				// continuous.
				phase += 2 * Math.PI * hz / Rate;
				// 3/Attack: the exponential approach reaches 95% at the attack time.
				double attack = v.AttackMs <= 1 ? 1 : 1 - Math.Exp(-3 * ms / v.AttackMs);
				double decay = Math.Exp(-ms / v.DecayMs);
				double tone = Math.Sin(phase) + v.Overtone * Math.Sin(2 * phase);
				raw[start + i] += tone * attack * decay * v.Amplitude;
			}
		}

		double max = raw.Max(v => Math.Abs(v));
		// Normalising makes the loudest sample land exactly at peak. An all-silent mix gets scale
		// 0 rather than a division by zero.
		double scale = max > 0 ? peak / max : 0;
		// 120 ms is 5,292 samples, which is longer than Move's 2,205. In that case the fade covers
		// the whole sound.
		int fadeSamples = Math.Min(n, Rate * 120 / 1000);
		using var wav = new MemoryStream();
		using (var w = new BinaryWriter(wav))
		{
			int dataBytes = n * 2;
			w.Write("RIFF"u8.ToArray());
			// RIFF size counts everything after this field: the 44-byte header minus 8, plus the
			// data.
			w.Write(36 + dataBytes);
			w.Write("WAVEfmt "u8.ToArray());
			w.Write(16);
			w.Write((short)1);
			w.Write((short)1); // mono
			w.Write(Rate);
			// Byte rate and block align assume mono 16-bit: 2 bytes per sample.
			w.Write(Rate * 2);
			w.Write((short)2);
			w.Write((short)16);
			w.Write("data"u8.ToArray());
			w.Write(dataBytes);
			for (int i = 0; i < n; i++)
			{
				double fade = i >= n - fadeSamples ? (double)(n - i) / fadeSamples : 1.0;
				double edgeIn = i < 40 ? i / 40.0 : 1.0;
				// Since |raw·scale| ≤ peak and both fades are ≤ 1, the value stays within the
				// short range.
				w.Write((short)(raw[i] * scale * fade * edgeIn * 32767.0));
			}
			w.Flush();
		}

		return wav.ToArray();
	}
}
