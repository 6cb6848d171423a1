using System;
using System.IO;
using SunVoxSharp;

// Renders a song offline to a WAV file: dotnet run --project example -- stubs/demo.sunvox demo.wav
class Program
{
	static void Main (string[] args)
	{
		SunVoxCore core = new SunVoxCore (false, false);
		try {
			SunVoxTrack track = core.load (args [0]);
			Console.WriteLine ("lines: " + track.length + ", bpm: " + track.bpm + ", samples: " + track.totalSamples);
			byte[] wav = core.render (args [0]);
			File.WriteAllBytes (args [1], wav);
			Console.WriteLine ("wrote " + args [1] + ": " + wav.Length + " bytes");
		} finally {
			core.dispose ();
		}
	}
}
