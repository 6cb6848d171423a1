using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SunVoxSharp
{
	public class SunVoxDefaults {}

	/// <summary>
	/// a SignalEvent is raised from any SunVoxTrack listeners created when a module's amplitude passes a certain threshold
	/// </summary>
	public class SignalEvent : EventArgs
	{
		private int mod;
		private double vol;
		/// <summary>
		/// The module that raised the event
		/// </summary>
		public int module { get { return mod; } private set { mod = value; } }
		/// <summary>
		/// the peak volume of the module that raised the event
		/// </summary>
		public double volume { get { return vol; } set { vol = value; } }

		/// <summary>
		/// Creates a new SignalEvent for the given module and peak amplitude(internal use only)
		/// </summary>
		public SignalEvent (int mod, double vol)
		{
			module = mod; volume = vol;
		}
	}

	/// <summary>
	/// The core of sunvoxsharp, defines a handle to libsunvox's functions for loading and disposing, and provides the method to render audio to mem file
	/// </summary>
	public class SunVoxCore
	{
		//headers
		/// <summary>
		/// A flag to initialize audio playback in sunvox
		/// </summary>
		public static int SV_INIT_FLAG_NO_DEBUG_OUTPUT = 1 << 0;
		/// <summary>
		/// A flag to initialize audio rendering in sunvox
		/// </summary>
		public static int SV_INIT_FLAG_USER_AUDIO_CALLBACK = 1 << 1;
		/// <summary>
		/// A flag to use 16bit rendering in sunvox
		/// </summary>
		public static int SV_INIT_FLAG_AUDIO_INT16 = 1 << 2;
		/// <summary>
		/// A flag to use 32bit rendering in sunvox
		/// </summary>
		public static int SV_INIT_FLAG_AUDIO_FLOAT32 = 1 << 3;
		/// <summary>
		/// A flag to use a single thread in sunvox
		/// </summary>
		public static int SV_INIT_FLAG_ONE_THREAD = 1 << 4;
		/// <summary>
		/// A flag that checks if a module slot exists in sunvox
		/// </summary>
		public static int SV_MODULE_FLAG_EXISTS = 1;
		/// <summary>
		/// A flag that checks if a module slot is an effect in sunvox
		/// </summary>
		public static int SV_MODULE_FLAG_EFFECT = 2;
		/// <summary>
		/// offset of the set of int flags that defines the number of input channels in the module flags parameter
		/// </summary>
		public static int SV_MODULE_INPUTS_OFF = 16;
		/// <summary>
		/// offset of the set of int flags that defines the number of output channels in the module flags parameter
		/// </summary>
		public static int SV_MODULE_OUTPUTS_OFF = 24;
		/// <summary>
		/// A bitflag to remove non input channel flags from the module flags parameter
		/// </summary>
		public static int SV_MODULE_INPUTS_MASK = 0xff << SV_MODULE_INPUTS_OFF;
		/// <summary>
		/// A bitflag to remove non output channel flags from the module flags parameter
		/// </summary>
		public static int SV_MODULE_OUTPUTS_MASK = 0xff << SV_MODULE_OUTPUTS_OFF;
		/// <summary>
		/// Flag to get the sample type as int16
		/// </summary>
		public static int SV_STYPE_INT16 = 0;
		/// <summary>
		/// Flag to get the sample type as int32
		/// </summary>
		public static int SV_STYPE_INT32 = 1;
		/// <summary>
		/// Flag to get the sample type as float32
		/// </summary>
		public static int SV_STYPE_FLOAT32 = 2;
		/// <summary>
		/// Flag to get the sample type as float64
		/// </summary>
		public static int SV_STYPE_FLOAT64 = 3;
		/// <summary>
		/// A sunvox command to turn all notes off
		/// </summary>
		public static int NOTECMD_ALL_NOTES_OFF = 129;
		/// <summary>
		/// A sunvox command to stop sample playback
		/// </summary>
		public static int NOTECMD_CLEAN_SYNTHS = 130;
		/// <summary>
		/// A sunvox command to stop transport
		/// </summary>
		public static int NOTECMD_STOP = 131;
		/// <summary>
		/// A sunvox command to start transport
		/// </summary>
		public static int NOTECMD_PLAY = 132;

		//pinvoke
		[DllImport("sunvox.dll", EntryPoint = "sv_init")]
		private static extern int sv_init (String dev, int freq, int channels, int flags);
		[DllImport("sunvox.dll", EntryPoint = "sv_audio_callback")]
		private static extern int sv_audio_callback (byte[] audio_buf, int frames, int latency, int out_time);
		[DllImport("sunvox.dll", EntryPoint = "sv_deinit")]
		private static extern int sv_deinit ();

		//fields
		//(static)
		private static bool isInitialized = false;

		//(instance)
		private SunVoxTrack rendertrack;
		private int samplerate;
		private List<bool> freehandles;
		private bool renderingToSoundcard;
		private List<SunVoxTrack> tracks;
		/// <summary>
		/// the sunvox major version
		/// </summary>
		public int VER_MAJOR;
		/// <summary>
		/// the first minor sunvox version
		/// </summary>
		public int VER_MIN1;
		/// <summary>
		/// the second minor sunvox version
		/// </summary>
		public int VER_MIN2;

		/// <summary>
		/// returns a new SunVoxCore
		/// </summary>
		/// <param name="useDefaultSoundcard">if true, will initialize for soundcard output, otherwise use offline rendering</param>
		/// <param name="useLowQuality">if true, will initialize for 16bit mixing only, which is faster</param>
		public SunVoxCore (bool useDefaultSoundcard, bool useLowQuality)
		{
			// isInitialized is static, so only one SunVoxCore can exist at a time in the process.
			if (isInitialized) throw new Exception ("please dispose the old SunVoxCore before initializing another one");

			freehandles = new List<bool> ();

			int flags=SV_INIT_FLAG_NO_DEBUG_OUTPUT;//all SunVoxCores initialized by SunVoxSharp must have debug output disabled, since the library is not being used as a debug tool
			renderingToSoundcard = useDefaultSoundcard;
			if (!useDefaultSoundcard) {
				flags += SV_INIT_FLAG_USER_AUDIO_CALLBACK; //if not playing audio normally, this flag needs to be set up so the core can mix the audio offline
				useLowQuality = true; //offline output is written as int16
			}
			if (useLowQuality) {
				flags += SV_INIT_FLAG_AUDIO_INT16; //int16 is the same format as a wav
			}
			// The library is set to 44100 Hz stereo, which matches samplerate and the fixed WAV header.
			int returnVersion = sv_init (null, 44100, 2, flags);

			// The version comes back packed one byte per field, for example 0x020103 gives 2, 1, 3.
			VER_MAJOR = (returnVersion >> 16) & 0xff;
			VER_MIN1 = (returnVersion >> 8) & 0xff;
			VER_MIN2 = (returnVersion >> 0) & 0xff;

			isInitialized = true;
			samplerate = 44100;

			tracks = new List<SunVoxTrack> ();
		}
		/// <summary>
		/// loads a .sunvox file, making a new SunVoxTrack
		/// </summary>
		public SunVoxTrack load (string file)
		{
			SunVoxTrack track = new SunVoxTrack (freehandles, samplerate, file);
			tracks.Add (track);
			return track;
		}
		
		/// <summary>
		/// Disposes of SunVoxCore and any SunVoxTracks still loaded
		/// </summary>
		public int dispose ()
		{
			// Each track is disposed before sv_deinit so its slot is closed and its listener
			// thread stops while the library is still up.
			while (tracks.Count > 0) {
				tracks [0].dispose ();
				tracks.RemoveAt (0);
			}

			// The flag is cleared before deinit, so a new core may be created even if sv_deinit
			// returns an error.
			isInitialized = false; //allow a new SunVoxCore to be initialized

			return sv_deinit ();
		}

		/// <summary>
		/// Loads and renders a song in memory and returns it as a complete .wav file with silence trimmed from head and tail.
		/// WARNING -- This function blocks during rendering.
		/// </summary>
		public byte[] render (string filename)
		{
			if (renderingToSoundcard)
				throw new Exception ("SunVoxCore.render(filename) called after SunVoxCore was initialized for output to soundcard");
			rendertrack = load (filename);
			int outputbuffersize = rendertrack.totalSamples;
			double outputduration = outputbuffersize * 1.0 / samplerate;
			// Four bytes per frame: stereo, 16 bits per channel.
			byte[] rawrender = new byte[outputbuffersize * 4];
			rendertrack.play ();
			// The output time is given in engine ticks, worked out from the song length in seconds
			// times engine ticks per second.
			sv_audio_callback (rawrender, outputbuffersize, 0, (int)(rendertrack.engineTicksPerSecond * outputduration));
			// The render track is disposed right after mixing, which frees its slot handle for
			// reuse.
			rendertrack.dispose ();
			//trimming silence from the head and tail
			int headtrimindex = 0;
			int tailtrimindex = rawrender.Length;
			int scanindex = 0;
			// Finds the first nonzero byte; if every byte is zero the loop ends with headtrimindex
			// still 0, so nothing is trimmed from the head.
			while (scanindex < tailtrimindex)
			if (rawrender [scanindex] == 0) {
					scanindex++;
				continue;
			} else {
				headtrimindex = scanindex;
				break;
			}
			scanindex = tailtrimindex - 1;
			// Scans back from the end but never below headtrimindex; if nothing nonzero is found,
			// tailtrimindex stays at the full buffer length.
			while (scanindex > headtrimindex)
			if (rawrender [scanindex] == 0) {
					scanindex--;
				continue;
			} else {
				tailtrimindex = scanindex+1;
				break;
			}
			// Rounds both trim points to 4-byte frames (two int16 channels), so a cut never splits
			// a sample. Example: head 10 becomes 8, tail 21 becomes 24 after the plus-one step.
			headtrimindex /= 4;
			tailtrimindex /= 4;
			tailtrimindex++; //trim, plus one
			tailtrimindex *= 4;
			headtrimindex *= 4;
			// From here tailtrimindex holds the byte count to copy, not an end index, and it is
			// clamped so the copy cannot run past the raw buffer.
			tailtrimindex -= headtrimindex;
			tailtrimindex = Math.Min (rawrender.Length - headtrimindex, tailtrimindex);
			// 44 bytes at the front are left free for the RIFF/WAVE header written below.
			byte[] trimmedrender = new byte[tailtrimindex + 44];
			Array.Copy (rawrender, headtrimindex, trimmedrender, 44, tailtrimindex);
			rawrender = trimmedrender;
			//making a complete RIFF
			byte[] header = Convert.FromBase64String ("UklGRiQsqgJXQVZFZm10IBAAAAABAAIARKwAABCxAgAEABAAZGF0YQAsqgI=");
			// The fixed header holds placeholder sizes; the two size fields are overwritten next.
			Array.Copy (header, rawrender, header.Length);
			// RIFF chunk size at offset 4 is the file length minus 8. Example: 1000 data bytes
			// give 1044 - 8 = 1036.
			Array.Copy (BitConverter.GetBytes (rawrender.Length - 8), 0, rawrender, 4, 4);
			// Data chunk size at offset 40 is the length of the sample bytes after the 44-byte
			// header.
			Array.Copy (BitConverter.GetBytes (rawrender.Length - 44), 0, rawrender, 40, 4);
			return rawrender;
		}
	}
	/// <summary>
	/// Defines an instance of a loaded sunvox song, with simple playback controls, events for when a Module has a peak amplitude exceeding a threshold, and an optional limited real-time amplitude getter
	/// </summary>
	public class SunVoxTrack
	{
		//pinvoke
		[DllImport("sunvox.dll", EntryPoint = "sv_open_slot")]
		private static extern int sv_open_slot (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_load")]
		private static extern int sv_load (int handle, string filename);
		[DllImport("sunvox.dll", EntryPoint = "sv_volume")]
		private static extern int sv_volume (int handle, int vol);
		[DllImport("sunvox.dll", EntryPoint = "sv_play")]
		private static extern int sv_play (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_play_from_beginning")]
		private static extern int sv_play_from_beginning (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_rewind")]
		private static extern int sv_rewind (int handle, int t);
		[DllImport("sunvox.dll", EntryPoint = "sv_get_song_bpm")]
		private static extern int sv_get_song_bpm (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_get_song_tpl")]
		private static extern int sv_get_song_tpl (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_get_ticks")]
		private static extern int sv_get_ticks ();
		[DllImport("sunvox.dll", EntryPoint = "sv_get_ticks_per_second")]
		private static extern int sv_get_ticks_per_second ();
		[DllImport("sunvox.dll", EntryPoint = "sv_get_song_length_frames")]
		private static extern int sv_get_song_length_frames (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_get_song_length_lines")]
		private static extern int sv_get_song_length_lines (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_get_current_line")]
		private static extern int sv_get_current_line (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_stop")]
		private static extern int sv_stop (int handle);
		[DllImport("sunvox.dll", EntryPoint = "sv_close_slot")]
		private static extern int sv_close_slot (int handle);

		[DllImport("sunvox.dll", EntryPoint = "sv_get_sample_type")]
		private static extern int sv_get_sample_type ();
		[DllImport("sunvox.dll", EntryPoint = "sv_get_module_scope")]
		private static extern IntPtr sv_get_module_scope (int slot, int mod_num, int channel, int[] offset, int[] size);

		private int handle;
		
		private int _volume;
		private int _samplerate;
		private int _length_rows;
		private int _length_frames;
		private int _ticks_per_line;
		private List<bool> freeHandles;
		
		private List<int> listenModules;
		private List<double> listenLevels;
		private List<SignalEvent> listenEvents;
		private Object listenerLock;
		private Thread listenerThread;

		private bool disposed;
		/// <summary>
		/// an enum to define signalevent data handling approach
		/// </summary>
		public enum EventApproach
		{
			/// <summary>
			/// events are added to a queue only updated by the user with collectEvents
			/// </summary>
			CollectEventsQueue,
			/// <summary>
			/// events are fired directly from the thread that detects them
			/// </summary>
			FireDirectly,
			/// <summary>
			/// events are both queued and directly fired
			/// </summary>
			Both
		};
		/// <summary>
		/// defines how the class handles signalevents (default is queue AND raise events directly)
		/// </summary>
		public EventApproach eventApproach;

		/// <summary>
		/// raised when a module's peak amplitude exceeds a threshold
		/// </summary>
		public event EventHandler<SignalEvent> ModuleSignalPeak;

		/// <summary>
		/// (internal use only) returns a block of memory in sunvox for a song to be loaded in
		/// </summary>
		public SunVoxTrack (List<bool> freeHandles, int samplerate, string filepath)
		{
			this._samplerate = samplerate;
			this.freeHandles = freeHandles;
			handle = findFreeHandle ();
			sv_open_slot (handle);
			sv_load (handle, filepath);
			_ticks_per_line = sv_get_song_tpl (handle);
			_length_rows = sv_get_song_length_lines (handle);
			_length_frames = sv_get_song_length_frames (handle);
			// Reads the first 256 bytes of the song file and takes a 16-bit little-endian value at
			// offset 64 as the starting volume.
			using (FileStream FS = new FileStream(filepath, FileMode.Open, FileAccess.Read))
			{
				byte[] vol = new byte[256];
				FS.Read (vol, 0, vol.Length);
				_volume = (vol [64] | vol [65] << 8);
			}
			disposed = false;
			listenerLock = new Object ();
			listenModules = new List<int> ();
			listenLevels = new List<double> ();
			listenEvents = new List<SignalEvent> ();
			eventApproach = EventApproach.Both;
			// The listener thread runs until dispose sets disposed, so every track has to be
			// disposed or the thread keeps running.
			(listenerThread = new Thread (listenLoop)).Start ();
		}
		//returns an avalible handle in freehandles
		private int findFreeHandle ()
		{
			// Reuses the lowest freed slot index; if none is free, appends a new one, so handles
			// match indexes in the shared list.
			int handle = freeHandles.Count;
			for (int i = 0; i < handle; i++)
			if (freeHandles [i] == true) {
					freeHandles [i] = false;
					handle = i;
					break;
				}
			if (handle == freeHandles.Count)
				freeHandles.Add (false);
			return handle;
		}
		//listens for module amplitude thresholds by reading each listened module's scope buffer as float samples,
		//256 samples of the ring buffer are inspected at every 8th sample,
		//the loop runs every 1ms until the track is disposed
		private unsafe void listenLoop ()
		{
			int listenInterval = 1;
			int[] get_scope_size = new int[1];
			int[] get_scope_offset = new int[1];
			while (!disposed) {
				for (int listenModulesIndex = 0; listenModulesIndex < listenModules.Count; listenModulesIndex++) {
					int module = listenModules [listenModulesIndex];
					double lastamp = 0;
					float* scope = (float*)sv_get_module_scope (handle, module, 0, get_scope_offset, get_scope_size); 
					// Masking with size-1 wraps the index in the ring buffer, which assumes the
					// scope size is a power of two. Only every 8th of 256 samples is checked.
					for (int i = 0, offset=get_scope_offset[0], mask=get_scope_size[0]-1; i < 256; i+=8)
						lastamp = Math.Max (lastamp, Math.Abs (scope [(offset+i)&mask]));
					lock (listenerLock) {
						// An event fires only when the amplitude is more than 20% above the last
						// level; smaller rises just update the level.
						if (lastamp > listenLevels [listenModulesIndex]) {
							if (lastamp > listenLevels [listenModulesIndex] * 1.2) {
								if (eventApproach != EventApproach.CollectEventsQueue && ModuleSignalPeak != null)
									ModuleSignalPeak (this, new SignalEvent (module, lastamp));
								if (eventApproach != EventApproach.FireDirectly) {
									bool found=false;
									// At most one queued event per module is raised to the new
									// peak, but only when the new peak is higher; otherwise
									// another event is added.
									foreach (SignalEvent older in listenEvents) {
										if (older.module == module){
											if(older.volume<lastamp){
												older.volume=lastamp;
												found=true;
												break;
											}
										}
									}
									if(!found)
								listenEvents.Add(new SignalEvent(module,lastamp));
								}
							}
							listenLevels [listenModulesIndex] = lastamp;
						}else
							listenLevels [listenModulesIndex] = Math.Max (lastamp, listenLevels [listenModulesIndex] * 0.93);
					}
				}
				Thread.Sleep (listenInterval);
			}
		}

		/// <summary>
		/// activates module amplitude listening for the given module
		/// </summary>
		public void listen (int module)
		{
			//the scope buffer is read as float samples, so the internal renderer has to be FLOAT32
			if (sv_get_sample_type () != SunVoxCore.SV_STYPE_FLOAT32)
				throw new Exception ("libSunVox internal renderer is not FLOAT32!");
			// Levels and modules are kept at matching indexes; listenLoop and getAmplitude depend
			// on this pairing.
			lock (listenerLock) {
				listenLevels.Add (0);
				listenModules.Add (module);
			}
		}
		/// <summary>
		/// gets the current amplitude of a previously listened module
		/// </summary>
		public double getAmplitude (int module)
		{
			lock(listenerLock){
				module = listenModules.IndexOf (module);
				if (module < 0)
								throw new Exception ("Cound not find requested module (remember to listen(); first)");
				return listenLevels [module];
			}
		}
		/// <summary>
		/// gets events raised by peak module amplitude(s) passing a threshold since the last collectEvents()
		/// </summary>
		public SignalEvent[] collectEvents(){
			lock(listenerLock){
				if(listenModules.Count==0)
					throw new Exception("Not listen()ing any modules!");

				SignalEvent[] ret=listenEvents.ToArray();
				listenEvents.Clear();
				return ret;
			}
		}
		/// <summary>
		/// gets events raised by peak a module's amplitude passing a threshold since the last collectEvents()
		/// </summary>
		public SignalEvent[] collectEvents(int module){
			lock(listenerLock){
				if(listenModules.Count==0)
					throw new Exception("Not listen()ing any modules!");

				List<SignalEvent> ret=new List<SignalEvent>();
				for (int i=0;i<listenEvents.Count;i++)
				if(listenEvents[i].module==module){
					ret.Add(listenEvents[i]);
					// Going back one step after RemoveAt keeps the loop from skipping the element
					// that moved into the removed slot.
					listenEvents.RemoveAt(i--);
				}
				return ret.ToArray();
			}
		}
		/// <summary>
		/// starts playback from beginning of the track
		/// </summary>
		public int play ()
		{
			return sv_play_from_beginning (handle);
		}
		/// <summary>
		/// resumes from last paused position
		/// </summary>
		public int resume ()
		{
			return sv_play (handle);
		}
		/// <summary>
		/// Stops song
		/// </summary>
		public int stop ()
		{
			return sv_stop (handle);
		}
		/// <summary>
		/// Deinitializes song
		/// </summary>
		public int dispose ()
		{
			// A second call does nothing and returns 0, so the core's dispose loop is harmless for
			// tracks that were already disposed.
			if (disposed)
				return 0; else
				disposed = true;
			// Waits for the listener thread to stop reading this slot's scopes before the slot is
			// closed, unless dispose is called from that thread.
			if (Thread.CurrentThread != listenerThread)
				listenerThread.Join ();
			// Marks the slot reusable before it is closed; the shared list belongs to the
			// SunVoxCore that created this track.
			freeHandles [handle] = true;
			return sv_close_slot (handle);
		}
		/// <summary>
		/// returns the length in lines
		/// </summary>
		public int length {
			get {
				return _length_rows;
			}
		}
		/// <summary>
		/// total length of the track in samples
		/// </summary>
		public int totalSamples {
			get {
				return _length_frames;
			}
		}
		/// <summary>
		/// gets current line, and can also be used to seek positions
		/// </summary>
		public int position {
			get {
				return sv_get_current_line (handle);
			}
			set {
				// The value is passed as a line number, matching what the getter returns.
				sv_rewind (handle, value);
			}
		}
		/// <summary>
		/// gets and sets the amplitude of the track, between zero and 256
		/// </summary>
		public int volume {
			get {
				return _volume;
			}
			set {
				_volume = value;
				sv_volume (handle, _volume);
			}
		}
		/// <summary>
		/// current engine tick. returns sunvox sv_get_ticks
		/// </summary>
		public int tick {
			get {
				return sv_get_ticks ();
			}
		}
		/// <summary>
		/// engine ticks per seconds. returns sunvox sv_get_ticks_per_second
		/// </summary>
		public int engineTicksPerSecond {
			get {
				return sv_get_ticks_per_second ();
			}
		}
		/// <summary>
		/// event (pulse) ticks per seconds. calculates using bpm and tpl
		/// </summary>
		public int eventTicksPerSecond {
			get {
				// Assumes 4 lines per beat. Example: 120 bpm with 6 ticks per line gives
				// 120*4*6/60 = 48.
				return bpm * 4 * _ticks_per_line / 60;
			}
		}
		/// <summary>
		/// beats per minute; returns sunvox sv_get_song_bpm
		/// </summary>
		public int bpm {
			get {
				return sv_get_song_bpm (handle);
			}
		}
	}
}
