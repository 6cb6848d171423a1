/* A stand-in for the native SunVox library, which can't be had here: not the real engine or renderer,
 * only a plain one that lets SunVoxSharp run. It exports the 20 functions that src/SunVoxSharp.cs imports,
 * reads its own plain song layout (see README.md), and plays each module's notes as one sine tone.
 * stubs/sunvox.targets builds it as sunvox.dll.so, the name .NET tries on Linux for DllImport("sunvox.dll"). */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define VERSION 0x010203 /* this stand-in's own version, 1.2.3 */
#define SLOTS 16
#define MODULES 16
#define SCOPE 1024 /* scope ring buffer size, a power of two */

/* The sv_init flags that SunVoxCore names. ONE_THREAD changes nothing here: the stand-in mixes on one thread. */
enum { NO_DEBUG_OUTPUT = 1, USER_AUDIO_CALLBACK = 2, AUDIO_INT16 = 4, AUDIO_FLOAT32 = 8 };

typedef struct { int line, module, note, velocity; } note_t;

typedef struct {
	int open, playing, bpm, tpl, lines, volume, count, applied; /* applied: the last line whose notes sound */
	int64_t pos; /* frames from the song's start */
	note_t *notes;
	double freq[MODULES], amp[MODULES], phase[MODULES];
	float scope[MODULES][SCOPE];
} slot_t;

static slot_t slots[SLOTS];
static const float silence[SCOPE];
static int flags, freq = 44100, channels = 2, scope_pos, running;
static pthread_t card;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

#define DEBUG(...) do { if (!(flags & NO_DEBUG_OUTPUT)) printf ("sunvox stand-in: " __VA_ARGS__); } while (0)

static slot_t *get (int slot) { return slot >= 0 && slot < SLOTS && slots[slot].open ? &slots[slot] : NULL; }
static int int16 (void) { return (flags & AUDIO_INT16) && !(flags & AUDIO_FLOAT32); }
static int line_at (slot_t *s, int64_t frame) { return (int) (frame * s->bpm * 4 / ((int64_t) freq * 60)); }
static int64_t length (slot_t *s) { return (int64_t) s->lines * freq * 60 / (s->bpm * 4); }
static int32_t le32 (const unsigned char *p) { return (int32_t) (p[0] | p[1] << 8 | p[2] << 16 | (uint32_t) p[3] << 24); }

static void reset (slot_t *s, int open)
{
	free (s->notes);
	memset (s, 0, sizeof *s);
	s->open = open;
	s->bpm = 125;
	s->tpl = 6;
	s->volume = 256;
	s->applied = -1;
}

/* Moves the slot to the first frame of a line, with no tone sounding. */
static void seek (slot_t *s, int line)
{
	s->pos = ((int64_t) line * freq * 60 + s->bpm * 4 - 1) / (s->bpm * 4);
	s->applied = line - 1;
	memset (s->amp, 0, sizeof s->amp);
}

/* Starts or stops the tones that the song's notes on this line ask for. */
static void apply (slot_t *s, int line)
{
	for (int i = 0; i < s->count; i++) {
		note_t *n = &s->notes[i];
		if (n->line != line || n->module >= MODULES) continue;
		if (n->note == 128) s->amp[n->module] = 0;
		else if (n->note >= 1 && n->note <= 127) {
			s->freq[n->module] = 440 * pow (2, (n->note - 69) / 12.0); /* note 69 is A at 440 Hz */
			s->amp[n->module] = n->velocity / 128.0;
			s->phase[n->module] = 0;
		}
	}
}

/* Mixes frames of every open slot into buf (NULL drops the sound) and moves them on. */
static void mix (void *buf, int frames)
{
	for (int f = 0; f < frames; f++) {
		float sum = 0;
		for (int i = 0; i < SLOTS; i++) {
			slot_t *s = &slots[i];
			if (!s->open) continue;
			if (s->playing) while (s->applied < line_at (s, s->pos)) apply (s, ++s->applied);
			for (int m = 0; m < MODULES; m++) {
				float v = 0;
				if (s->playing && s->amp[m] > 0) {
					v = (float) (s->amp[m] * sin (s->phase[m]) * s->volume / 256);
					s->phase[m] = fmod (s->phase[m] + 2 * M_PI * s->freq[m] / freq, 2 * M_PI);
				}
				s->scope[m][scope_pos] = v;
				sum += v;
			}
			if (s->playing && ++s->pos >= length (s)) s->playing = 0;
		}
		scope_pos = (scope_pos + 1) & (SCOPE - 1);
		for (int c = 0; buf && c < channels; c++)
			if (int16 ()) ((int16_t *) buf)[f * channels + c] = (int16_t) (fmaxf (-1, fminf (1, sum)) * 32767);
			else ((float *) buf)[f * channels + c] = sum;
	}
}

/* Plays the part of the sound card: mixes about 10 ms at a time in real time and drops the sound. */
static void *play_card (void *arg)
{
	struct timespec t;
	clock_gettime (CLOCK_MONOTONIC, &t);
	for (;;) {
		pthread_mutex_lock (&lock);
		if (!running) break;
		mix (NULL, freq / 100);
		pthread_mutex_unlock (&lock);
		t.tv_nsec += 10000000;
		if (t.tv_nsec >= 1000000000) { t.tv_nsec -= 1000000000; t.tv_sec++; }
		clock_nanosleep (CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL);
	}
	pthread_mutex_unlock (&lock);
	return arg;
}

int sv_init (const char *dev, int frequency, int channel_count, int init_flags)
{
	pthread_mutex_lock (&lock);
	flags = init_flags;
	freq = frequency;
	channels = channel_count;
	running = !(flags & USER_AUDIO_CALLBACK);
	if (running) pthread_create (&card, NULL, play_card, NULL);
	pthread_mutex_unlock (&lock);
	DEBUG ("init %d Hz, %d channels, flags %d\n", freq, channels, flags);
	return VERSION;
}

int sv_deinit (void)
{
	pthread_mutex_lock (&lock);
	int joined = running;
	running = 0;
	pthread_mutex_unlock (&lock);
	if (joined) pthread_join (card, NULL);
	pthread_mutex_lock (&lock);
	for (int i = 0; i < SLOTS; i++) reset (&slots[i], 0);
	pthread_mutex_unlock (&lock);
	DEBUG ("deinit\n");
	return 0;
}

int sv_get_sample_type (void) { return int16 () ? 0 : 2; }

int sv_audio_callback (void *buf, int frames, int latency, int out_time)
{
	if (!(flags & USER_AUDIO_CALLBACK)) return 0;
	pthread_mutex_lock (&lock);
	mix (buf, frames);
	pthread_mutex_unlock (&lock);
	return 1;
}

int sv_open_slot (int slot)
{
	if (slot < 0 || slot >= SLOTS) return -1;
	pthread_mutex_lock (&lock);
	reset (&slots[slot], 1);
	pthread_mutex_unlock (&lock);
	return 0;
}

int sv_close_slot (int slot)
{
	pthread_mutex_lock (&lock);
	slot_t *s = get (slot);
	if (s) reset (s, 0);
	pthread_mutex_unlock (&lock);
	return s ? 0 : -1;
}

int sv_load (int slot, const char *name)
{
	FILE *f = get (slot) ? fopen (name, "rb") : NULL;
	if (!f) return -1;
	fseek (f, 0, SEEK_END);
	long size = ftell (f);
	unsigned char *d = malloc (size > 0 ? size : 1);
	rewind (f);
	int ok = d && size >= 8 && fread (d, 1, size, f) == (size_t) size && !memcmp (d, "SVOX\0\0\0\0", 8);
	fclose (f);
	int bpm = 125, tpl = 6, lines = 0, volume = 256, count = 0;
	note_t *notes = NULL;
	for (long p = 8; ok && p < size; ) {
		if (p + 8 > size) { ok = 0; break; }
		const unsigned char *c = d + p + 8;
		uint32_t n = (uint32_t) le32 (d + p + 4);
		if (n > (uint64_t) (size - p - 8)) { ok = 0; break; }
		if (n >= 4 && !memcmp (d + p, "BPM ", 4)) bpm = le32 (c);
		else if (n >= 4 && !memcmp (d + p, "SPED", 4)) tpl = le32 (c);
		else if (n >= 4 && !memcmp (d + p, "LINS", 4)) lines = le32 (c);
		else if (n >= 4 && !memcmp (d + p, "GVOL", 4)) volume = le32 (c);
		else if (!memcmp (d + p, "NOTE", 4)) {
			notes = realloc (notes, (count + n / 8) * sizeof *notes);
			for (uint32_t i = 0; i + 8 <= n; i += 8)
				notes[count++] = (note_t) { le32 (c + i), c[i + 4], c[i + 5], c[i + 6] };
		}
		p += 8 + n;
	}
	free (d);
	ok = ok && bpm > 0;
	pthread_mutex_lock (&lock);
	slot_t *s = get (slot);
	if (ok && s) {
		reset (s, 1);
		s->bpm = bpm;
		s->tpl = tpl;
		s->lines = lines;
		s->volume = volume;
		s->count = count;
		s->notes = notes;
	} else free (notes);
	pthread_mutex_unlock (&lock);
	DEBUG ("load %s: %s\n", name, ok && s ? "done" : "failed");
	return ok && s ? 0 : -1;
}

int sv_volume (int slot, int vol)
{
	pthread_mutex_lock (&lock);
	slot_t *s = get (slot);
	int old = s ? s->volume : -1;
	if (s) s->volume = vol;
	pthread_mutex_unlock (&lock);
	return old;
}

/* Starts (1), stops (0) or keeps (-1) a slot playing; line >= 0 moves it to that line first. */
static int set_playing (int slot, int playing, int line)
{
	pthread_mutex_lock (&lock);
	slot_t *s = get (slot);
	if (s && line >= 0) seek (s, line);
	if (s) s->playing = (playing < 0 ? s->playing : playing) && s->pos < length (s);
	pthread_mutex_unlock (&lock);
	return s ? 0 : -1;
}

int sv_play (int slot) { return set_playing (slot, 1, -1); }
int sv_play_from_beginning (int slot) { return set_playing (slot, 1, 0); }
int sv_stop (int slot) { return set_playing (slot, 0, -1); }

int sv_rewind (int slot, int line) { return set_playing (slot, -1, line < 0 ? 0 : line); }

int sv_get_current_line (int slot)
{
	pthread_mutex_lock (&lock);
	slot_t *s = get (slot);
	int line = s ? line_at (s, s->pos) : 0;
	pthread_mutex_unlock (&lock);
	return line;
}

int sv_get_song_bpm (int slot) { slot_t *s = get (slot); return s ? s->bpm : 0; }
int sv_get_song_tpl (int slot) { slot_t *s = get (slot); return s ? s->tpl : 0; }
int sv_get_song_length_lines (int slot) { slot_t *s = get (slot); return s ? s->lines : 0; }
int sv_get_song_length_frames (int slot) { slot_t *s = get (slot); return s ? (int) length (s) : 0; }

/* A monotonic clock in milliseconds. */
unsigned int sv_get_ticks (void)
{
	struct timespec t;
	clock_gettime (CLOCK_MONOTONIC, &t);
	return (unsigned int) (t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

int sv_get_ticks_per_second (void) { return 1000; }

/* The module's latest output, after its slot's volume: the 256 samples from *offset on, wrapping, are the newest. */
const float *sv_get_module_scope (int slot, int module, int channel, int *offset, int *size)
{
	slot_t *s = get (slot);
	*offset = (scope_pos - 256) & (SCOPE - 1);
	*size = SCOPE;
	return s && module >= 0 && module < MODULES ? s->scope[module] : silence;
}
