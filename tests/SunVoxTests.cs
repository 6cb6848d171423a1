/*
 * Exercises SunVoxCore and SunVoxTrack end to end. Song writes a small binary song file to a temp
 * path, and WithCore runs a body on a core with or without soundcard output. The tests load, play,
 * render and listen to songs, then check timing, amplitude, WAV bytes and how peak events are
 * delivered. Within polls instead of sleeping for fixed times, since playback runs on its own
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SunVoxSharp;
using Xunit;

// one SunVoxCore may live at a time, so the tests run one after another
[assembly: CollectionBehavior (DisableTestParallelization = true)]

public class SunVoxTests
{
	// writes a song in the stand-in's layout; each note is {line, module, note, velocity}
	static string Song (int bpm, int tpl, int lines, int vol, params int[][] notes)
	{
		// The file is an 8-byte header, then chunks that each hold a 4-char id, an int32 payload
		// size and the payload.
		MemoryStream song = new MemoryStream ();
		BinaryWriter w = new BinaryWriter (song);
		// Write(char[]) encodes these ASCII chars as one byte each, so the header is exactly 8
		// bytes.
		w.Write ("SVOX\0\0\0\0".ToCharArray ());
		foreach (var (id, value) in new[] { ("VERS", 1), ("BPM ", bpm), ("SPED", tpl), ("LINS", lines), ("GVOL", vol) }) {
			w.Write (id.ToCharArray ()); w.Write (4); w.Write (value);
		}
		// The NOTE size is 8 bytes per note: an int32 line, three bytes and one zero pad byte, so
		// two notes give 16.
		w.Write ("NOTE".ToCharArray ()); w.Write (notes.Length * 8);
		foreach (int[] n in notes) {
			w.Write (n [0]); w.Write ((byte)n [1]); w.Write ((byte)n [2]); w.Write ((byte)n [3]); w.Write ((byte)0);
		}
		string path = Path.GetTempFileName ();
		File.WriteAllBytes (path, song.ToArray ());
		return path;
	}

	// polls every millisecond until the condition holds, for at most five seconds
	static bool Within (Func<bool> condition)
	{
		Stopwatch clock = Stopwatch.StartNew ();
		while (!condition ()) {
			// Giving up after 5000 ms lets the caller's Assert.True fail instead of hanging the
			// run.
			if (clock.ElapsedMilliseconds > 5000) return false;
			Thread.Sleep (1);
		}
		return true;
	}

	// runs the body on a new core and disposes the core after it
	static void WithCore (bool soundcard, bool lowQuality, Action<SunVoxCore> body)
	{
		SunVoxCore core = new SunVoxCore (soundcard, lowQuality);
		// Disposing in finally, even when an assertion throws, lets the next test create its own
		// core.
		try { body (core); } finally { core.dispose (); }
	}

	// a tone on module 1 from line 1 to line 9, at 120 bpm: 125 ms a line
	static readonly string tone = Song (120, 6, 64, 256, new[] { 1, 1, 69, 128 }, new[] { 9, 1, 128, 0 });

	[Fact]
	public void EngineStartsOnceAndDisposesItsTracks ()
	{
		SunVoxCore core = new SunVoxCore (false, false);
		SunVoxTrack track;
		try {
			Assert.Equal ((1, 2, 3), (core.VER_MAJOR, core.VER_MIN1, core.VER_MIN2));
			// A second core throws while the first is still alive.
			Assert.Throws<Exception> (() => new SunVoxCore (true, false));
			track = core.load (tone);
		} finally {
			Assert.Equal (0, core.dispose ());
		}
		// the core closed the track's slot already, so disposing it again does nothing
		Assert.Equal (0, track.dispose ());
		// Once the first core is disposed, a new one can be made, here with soundcard output.
		WithCore (true, false, c => { });
	}

	[Fact]
	public void LoadReadsTheSong ()
	{
		WithCore (false, false, core => {
			SunVoxTrack track = core.load (Song (125, 3, 32, 200));
			Assert.Equal (32, track.length);
			Assert.Equal (125, track.bpm);
			// 32 lines * 44100 * 60 / (125 * 4) = 169344 samples.
			Assert.Equal (32 * 44100 * 60 / (125 * 4), track.totalSamples);
			Assert.Equal (25, track.eventTicksPerSecond);
			Assert.Equal (200, track.volume);
			Assert.ThrowsAny<IOException> (() => core.load (Path.Combine (Path.GetTempPath (), "missing.sunvox")));
		});
	}

	[Fact]
	public void PlaybackRunsOnTheSoundcard ()
	{
		WithCore (true, false, core => {
			SunVoxTrack track = core.load (tone);
			track.play ();
			Assert.True (Within (() => track.position >= 2));
			track.stop ();
			int stopped = track.position;
			int start = track.tick;
			// Waiting a quarter second of engine ticks after stop shows that the position no
			// longer advances.
			Assert.True (Within (() => track.tick - start >= track.engineTicksPerSecond / 4));
			Assert.Equal (stopped, track.position);
			track.position = 1;
			Assert.Equal (1, track.position);
			track.resume ();
			Assert.True (Within (() => track.position >= 3));

			track.listen (1);
			track.position = 1;
			Assert.True (Within (() => track.getAmplitude (1) > 0.9));
			track.volume = 64;
			// Volume 64 of the 256 the song was written with gives a quarter, about 0.25.
			Assert.True (Within (() => track.getAmplitude (1) is > 0.2 and < 0.3));
		});
	}

	[Fact]
	public void RenderGivesTheTrimmedSongAsWav ()
	{
		// module 1 from line 4, module 2 joins at line 8, both stop at line 12: 8 lines of 5512.5 frames
		string song = Song (120, 6, 16, 256, new[] { 4, 1, 69, 64 }, new[] { 8, 2, 76, 32 }, new[] { 12, 1, 128, 0 }, new[] { 12, 2, 128, 0 });
		WithCore (false, false, core => {
			byte[] wav = core.render (song);
			Assert.Equal ("RIFF", System.Text.Encoding.ASCII.GetString (wav, 0, 4));
			// The RIFF size field holds the file length minus 8, and the data size at offset 40
			// holds the length minus the 44-byte header.
			Assert.Equal (wav.Length - 8, BitConverter.ToInt32 (wav, 4));
			Assert.Equal (wav.Length - 44, BitConverter.ToInt32 (wav, 40));
			// Each frame is 4 bytes, two 16-bit channels, and the loop checks that the channels
			// are equal.
			int frames = (wav.Length - 44) / 4;
			Assert.Equal (0, (wav.Length - 44) % 4);
			// 8 lines * 5512.5 frames = 44100, and the range allows for rounding.
			Assert.InRange (frames, 44098, 44101);
			int peak = 0;
			for (int i = 44; i < wav.Length; i += 4) {
				Assert.Equal (BitConverter.ToInt16 (wav, i), BitConverter.ToInt16 (wav, i + 2));
				peak = Math.Max (peak, Math.Abs ((int)BitConverter.ToInt16 (wav, i)));
			}
			// int16 at (64 + 32) / 128 of full scale
			Assert.InRange (peak, 24500, 24576);
			Assert.NotEqual (0, BitConverter.ToInt16 (wav, 44));
		});
		// Rendering is refused on a core that outputs to the soundcard.
		WithCore (true, false, core => Assert.Throws<Exception> (() => core.render (song)));
	}

	[Fact]
	public void ListeningFollowsTheModule ()
	{
		WithCore (true, false, core => {
			SunVoxTrack track = core.load (tone);
			track.listen (2);
			track.listen (1);
			track.play ();
			Assert.True (Within (() => track.getAmplitude (1) > 0.9));
			// Only the last module passed to listen is measured, so module 2 reads 0.
			Assert.Equal (0, track.getAmplitude (2));
			Assert.True (Within (() => track.getAmplitude (1) < 0.01));
			Assert.Throws<Exception> (() => track.getAmplitude (3));
		});
		WithCore (true, true, core => {
			Exception e = Assert.Throws<Exception> (() => core.load (tone).listen (1));
			Assert.Equal ("libSunVox internal renderer is not FLOAT32!", e.Message);
		});
	}

	[Fact]
	public void PeakEventsFollowTheApproach ()
	{
		WithCore (true, false, core => {
			var raised = new Dictionary<SunVoxTrack, int> ();
			var tracks = new List<SunVoxTrack> ();
			foreach (var approach in new[] { SunVoxTrack.EventApproach.Both, SunVoxTrack.EventApproach.FireDirectly, SunVoxTrack.EventApproach.CollectEventsQueue }) {
				SunVoxTrack track = core.load (tone);
				// Both overloads of collectEvents throw before an approach is set.
				Assert.Throws<Exception> (() => track.collectEvents ());
				Assert.Throws<Exception> (() => track.collectEvents (1));
				track.eventApproach = approach;
				raised [track] = 0;
				track.ModuleSignalPeak += (sender, e) => { if (e.module == 1) lock (raised) raised [track]++; };
				track.listen (1);
				tracks.Add (track);
			}
			tracks.ForEach (t => t.play ());
			var queued = new Dictionary<SunVoxTrack, List<SignalEvent>> ();
			tracks.ForEach (t => queued [t] = new List<SignalEvent> ());
			Assert.True (Within (() => {
				// Each poll drains every track's queue into queued.
				tracks.ForEach (t => queued [t].AddRange (t.collectEvents (1)));
				// Both fires and queues, FireDirectly only fires, and CollectEventsQueue only
				// queues.
				lock (raised) return raised [tracks [0]] > 0 && raised [tracks [1]] > 0 && queued [tracks [0]].Count > 0 && queued [tracks [2]].Count > 0;
			}));
			Assert.All (queued [tracks [0]], e => Assert.True (e.module == 1 && e.volume > 0.5));
			// A FireDirectly track never queues, and a CollectEventsQueue track never raises the
			// handler.
			Assert.Empty (queued [tracks [1]]);
			Assert.Equal (0, raised [tracks [2]]);
			Assert.Empty (tracks [0].collectEvents ());
		});
	}

	[Fact]
	public void DisposedSlotsAreReused ()
	{
		WithCore (false, false, core => {
			// Loading and disposing twenty songs, each reading back its own length, shows that
			// freed slots are reused without stale data.
			for (int i = 1; i <= 20; i++) {
				SunVoxTrack track = core.load (Song (120, 6, i, 256));
				Assert.Equal (i, track.length);
				track.dispose ();
			}
		});
	}
}
