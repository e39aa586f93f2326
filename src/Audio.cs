/*
 * Synthesizes background music from note lists and plays short sound effects, both from data files
 * obtained through TQData. LoadMusicData parses every track header, renders each track's notes
 * sample by sample with a pool of reusable voices, scales the result to 16-bit and stores it by
 * name. LoadMusic and PlayMusic then hand a stored track and its loop points to one shared
 * TQAudioOutput channel. Sound effects are decoded on the first PlaySound, which queues a padded
 * name; PopSounds plays the queued names and empties the queue, so nothing is heard until it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace renbezo {
	static class TQAudio {
		/// <summary>
		/// Upper bound of the volume scale; volumes are divided by it and clamped to 0..1 before
		/// reaching the audio objects, so 3 means full volume.
		/// </summary>
		public const int VOLUME_CAP = 3;
		
		public static int SoundVolume = 3;
		private static int _MusicVolume = 3;
		/// <summary>
		/// Setting this also pushes the new level to the music channel at once.
		/// </summary>
		public static int MusicVolume {
			get => _MusicVolume;
			set {
				_MusicVolume = value;
				_MusicChannel.SetVolume(value);
			}
		}
		/// <summary>
		/// Rendered tracks keyed by header name with trailing spaces trimmed, filled by
		/// LoadMusicData.
		/// </summary>
		private readonly static Dictionary<string, Music> _MusicData = new();
		/// <summary>
		/// Name of the loaded track, cut to seven characters; empty until something is loaded.
		/// </summary>
		public static string CurrentMusic { get; private set; } = "";
		private const int MUSIC_SAMPLE_RATE = 8000;

		private const int REFERENCE_KEY_INDEX = 69;
		private const int REFERENCE_KEY_FREQUENCY = 440;
		/// <summary>
		/// Ratio between adjacent keys, one equal-tempered semitone.
		/// </summary>
		private const double FREQ_SHIFT_FACTOR = 1.0594630943592953;

		/// <summary>
		/// Builds a 128-key table with key 69 at 440 Hz, then turns each entry into a period in
		/// samples. Going up, each octave start is reset to exactly double the previous one, so
		/// repeated multiplication does not drift: key 81 is exactly 880. Going down from 68, key
		/// 57 is exactly 220. At the end key 69 holds 8000/440, about 18.18 samples per cycle.
		/// </summary>
		private static double[] MakeKeyFrequencies() {
			var frequencies = new double[128];
			double x = REFERENCE_KEY_FREQUENCY;
			double y = x;
			for(int i = REFERENCE_KEY_INDEX; i < 128; i++) {
				frequencies[i] = x;
				if((i - REFERENCE_KEY_INDEX) % 12 == 11) {
					x = y * 2;
					y = x;
				} else {
					x *= FREQ_SHIFT_FACTOR;
				}
			}
			x = REFERENCE_KEY_FREQUENCY;
			y = x;
			for(int i = 68; i >= 0; i--) {
				if((REFERENCE_KEY_INDEX - i) % 12 == 0) {
					x = y / 2;
					y = x;
				} else {
					x /= FREQ_SHIFT_FACTOR;
				}
				frequencies[i] = x;
			}
			for(int i = 0; i < 128; i++) {
				frequencies[i] = MUSIC_SAMPLE_RATE / frequencies[i];
			}
			return frequencies;
		}

		/// <summary>
		/// Holds periods in samples per cycle, not hertz; NoteInstance passes them to
		/// WaveGenerator.
		/// </summary>
		private static readonly double[] KeyFrequency = MakeKeyFrequencies();

		private const int MUSIC_FILE_SAMPLE_RATE = 8000;
		private static readonly TQAudioOutput _MusicChannel = new(MUSIC_SAMPLE_RATE);

		public static void LoadMusic(string name) {
			// Names are compared on their first seven characters only, the fixed width of names in
			// the music file.
			name = name[..Math.Min(name.Length, 7)];
			// Asking for the current name again leaves playback untouched.
			if(name == CurrentMusic)
				return;
			StopMusic();
			CurrentMusic = name;
			// An empty or unknown name loads one second of silence looped over its whole length,
			// so the channel still has looped data to play.
			if(name == "" || !_MusicData.ContainsKey(name)) {
				_MusicChannel.SetData(new short[MUSIC_SAMPLE_RATE], 0, MUSIC_SAMPLE_RATE);
				return;
			}
			var m = _MusicData[name];
			_MusicChannel.SetData(m.Data, m.LoopStart, m.LoopEnd);
		}
		public static void PlayMusic(string name) {
			// Reloads only if nothing is playing or a different track is asked for; asking for the
			// playing track does nothing.
			if(!MusicPlaying || name != CurrentMusic) {
				LoadMusic(name);
				PlayMusic();
			}
		}
		public static void PlayMusic() {
			if(!MusicPlaying)
				_MusicChannel.Play();
		}
		public static void StopMusic() {
			_MusicChannel.Stop();
		}
		public static bool MusicPlaying => _MusicChannel.IsPlaying;
		private static int FileToActualSamples(int fileSamples) => fileSamples;

		private const double VOLUME_FACTOR = 0.33;

		/// <summary>
		/// The music file header is a run of 23-byte entries: a seven-character name, data offset,
		/// data length, and loop start and end in samples. The first entry's data offset also marks
		/// where the header ends, so it is read first at byte 7 and used as the loop bound.
		/// </summary>
		public static void LoadMusicData() {
			using(var ms = TQData.GetFile("music")) {
				using(var r = new BinaryReader(ms, System.Text.Encoding.ASCII)) {
					ms.Position = 7;
					int totalLength = r.ReadInt32();
					ms.Position = 0;
					while(ms.Position < totalLength) {
						var m = new Music();
						var name = new string(r.ReadChars(7)).Trim();
						int musicDataOffset = r.ReadInt32();
						int musicDataLength = r.ReadInt32();
						m.LoopStart = FileToActualSamples(r.ReadInt32());
						m.LoopEnd = FileToActualSamples(r.ReadInt32());
						// Remember where the next header entry starts before jumping to this
						// track's notes.
						long mpos = ms.Position;
						ms.Position = musicDataOffset;
						var notes = new List<MusicNote>();
						// Each note record is eight bytes: 32-bit start time, key byte, 16-bit
						// duration and sound byte.
						for(int i = 0; i < musicDataLength / 8; i++) {
							notes.Add(new() {
								StartTime = FileToActualSamples(r.ReadInt32()),
								Note = r.ReadByte(),
								Duration = FileToActualSamples(r.ReadUInt16()),
								Sound = (MusicSound)r.ReadByte(),
							});
						}
						notes = notes.OrderBy((MusicNote note) => note.StartTime).ToList();
						// Track length is the latest note end, not the last start: notes at 0
						// lasting 100 and at 50 lasting 20 give 100 samples.
						var lastNote = notes.OrderByDescending((MusicNote note) => note.StartTime + note.Duration).First();
						int totalDuration = lastNote.StartTime + lastNote.Duration;
						var instances = new List<NoteInstance>();
						double[] samples = new double[totalDuration];
						double maxVolume = 0;
						//generate instances
						int time = 0;
						int checkingIndex = 0;
						// One sample per step; every note starting at this time is first given a
						// voice.
						while(time < totalDuration) {
							while(notes[checkingIndex].StartTime == time) {
								var currentNote = notes[checkingIndex];
								bool assigned = false;
								// Reuses the first voice whose note has ended and resets its
								// phase, so the pool grows only when more notes overlap than
								// before.
								for(int i = 0; i < instances.Count; i++) {
									if(instances[i].DieFrame <= time) {
										instances[i].Frames = 0;
										instances[i].Key = currentNote.Note;
										instances[i].Sound = currentNote.Sound;
										instances[i].DieFrame = time + currentNote.Duration;
										assigned = true;
										break;
									}
								}
								if(!assigned) {
									instances.Add(new() {
										Key = currentNote.Note,
										Sound = currentNote.Sound,
										DieFrame = time + currentNote.Duration,
									});
								}
								// Stops at the last note so the index never passes the end; the
								// outer loop keeps rendering until the track ends.
								if(checkingIndex == notes.Count - 1)
									break;
								checkingIndex++;
							}
							double waveValue = 0;
							// Only live voices contribute, and each call moves that voice forward
							// one frame.
							for(int i = 0; i < instances.Count; i++) {
								if(instances[i].DieFrame > time) {
									waveValue += instances[i].GetCurrentValue();
								}
							}
							samples[time] = waveValue;
							maxVolume = Math.Max(Math.Abs(waveValue), maxVolume);
							time++;
						}
						var data = new short[totalDuration];
						for(int i = 0; i < totalDuration; i++) {
							// If the mix ever exceeds magnitude 1, every sample is divided by the
							// peak first; then all are scaled to 33% of the 16-bit range. Peak 2
							// and sample 1 give round(0.5 * 32767 * 0.33) = 5407.
							data[i] = maxVolume > 1 ? (short)Math.Round(samples[i] / maxVolume * short.MaxValue * VOLUME_FACTOR) : (short)Math.Round(samples[i] * short.MaxValue * VOLUME_FACTOR);
						}
						m.Data = data;
						_MusicData.Add(name, m);
						// Return to the header for the next entry.
						ms.Position = mpos;
					}
				}
			}
		}

		private struct Music {
			public short[] Data;
			public int LoopStart;
			public int LoopEnd;
		}
		private struct MusicNote {
			public int StartTime;
			public int Duration;
			public int Note;
			public MusicSound Sound;
		}
		/// <summary>
		/// One voice; Frames counts samples since its note began and DieFrame is the first sample
		/// after the note ends.
		/// </summary>
		private class NoteInstance {
			public int Frames;
			public int Key;
			public MusicSound Sound;
			public int DieFrame;
			public double GetCurrentValue(bool incFrames = true) {
				double v = WaveGenerator.MakeWaveComponent(Sound, Frames, KeyFrequency[Key]);
				// After 300 samples the voice drops to 70% amplitude.
				if(Frames >= 300)
					v *= 0.7;
				if(incFrames)
					Frames++;
				return v;
			}
		}
		static class WaveGenerator {
			public static double MakeWaveComponent(MusicSound sound, double stage, double frequency) {
				// Maps the position within one cycle to -1..1: with a 20-sample period, stage 0
				// gives -1, stage 10 gives 0 and stage 19 gives 0.9.
				var stageFraction = (stage % frequency) * 2 / frequency - 1;
				return sound switch {
					MusicSound.Noise => MakeNoise(stageFraction),
					MusicSound.SineWave => MakeSineWave(stageFraction),
					MusicSound.SquareWave => MakeSquareWave(stageFraction),
					MusicSound.SawtoothWave => MakeSawtoothWave(stageFraction),
					MusicSound.TriangleWave => MakeTriangleWave(stageFraction),
					MusicSound.KeyWave => MakeKeyWave(stageFraction),
					MusicSound.CircleWave => MakeCircleWave(stageFraction),
					MusicSound.BugWave => MakeBugWave(stageFraction),
					_ => throw new ArgumentOutOfRangeException(nameof(sound)),
				};
			}
			static double MakeSineWave(double stageFraction) => Math.Sin(stageFraction * Math.PI);
			static double MakeSquareWave(double stageFraction) => stageFraction < 0 ? -1 : 1;
			static double MakeSawtoothWave(double stageFraction) => stageFraction;
			static double MakeTriangleWave(double stageFraction) => 1 - Math.Abs(stageFraction * 2);
			/// <summary>
			/// Sawtooth mirrored on its negative half: -0.25 becomes -0.75, positive values pass
			/// through.
			/// </summary>
			static double MakeKeyWave(double stageFraction) { double n = MakeSawtoothWave(stageFraction); return n <= 0 ? -1 - n : n; }
			/// <summary>
			/// Each half of the cycle is remapped to -1..1 and the arc height is returned, signed
			/// by the half: -0.5 gives -1.
			/// </summary>
			static double MakeCircleWave(double stageFraction) { double intermediate = stageFraction < 0 ? (stageFraction + 1) * 2 - 1 : 3 - (stageFraction + 1) * 2; return Math.Sqrt(1 - intermediate * intermediate) * Math.Sign(stageFraction); }
			static double MakeBugWave(double stageFraction) { stageFraction = stageFraction * 2 % 1; return Math.Sqrt(1 - stageFraction * stageFraction) * (stageFraction < 0.5 ? 1 : -1); }
			static double MakeNoise(double stageFraction) => _NoiseRNG.NextDouble() * 2 - 1;
			/// <summary>
			/// Fixed seed, so the same render order gives the same noise.
			/// </summary>
			static readonly Random _NoiseRNG = new(NOISE_SEED);
			const int NOISE_SEED = 1910613932;
		}

		enum MusicSound {
			Noise,
			SineWave,
			SquareWave,
			SawtoothWave,
			TriangleWave,
			KeyWave,
			CircleWave,
			BugWave,
		}


		private readonly static Dictionary<string, Microsoft.Xna.Framework.Audio.SoundEffect> _Sounds = new();
		private readonly static List<string> _SoundQueue = new();
		private const int SFX_SAMPLE_RATE = 8000;

		public static string[] SoundNames => _Sounds.Keys.ToArray();

		/// <summary>
		/// The sound file starts with 15-byte entries (seven-character name, data offset, sample
		/// count), read until the first entry's offset; each entry's data is then signed 8-bit
		/// samples.
		/// </summary>
		public static void LoadSounds() {
			var soundInfos = new List<TempSoundInfo>();
			using (var ms = TQData.GetFile("sound")) {
				using(var r = new BinaryReader(ms)) {
					do {
						soundInfos.Add(new() {
							Name = new string(r.ReadChars(7)),
							Offset = r.ReadInt32(),
							Length = r.ReadInt32(),
						});
					} while(ms.Position < soundInfos[0].Offset);

					for(int i = 0; i < soundInfos.Count; i++) {
						ms.Position = soundInfos[i].Offset;
						byte[] sampleBytes = new byte[soundInfos[i].Length * 2];
						for(int j = 0; j < soundInfos[i].Length; j++) {
							// Widens each signed 8-bit sample to little-endian 16-bit: byte 200 is
							// -56, times 256 is -14336, stored as 0x00, 0xC8.
							int k = r.ReadByte();
							if(k > 127)
								k = (-256) + k;
							k *= 256;
							sampleBytes[j * 2] = (byte)(k & 0xFF);
							sampleBytes[j * 2 + 1] = (byte)((k & 0xFF00) >> 8);
						}
						// Names are kept as read, trailing spaces included, which is why PlaySound
						// pads requests to seven characters.
						_Sounds.Add(soundInfos[i].Name, new Microsoft.Xna.Framework.Audio.SoundEffect(sampleBytes, SFX_SAMPLE_RATE, Microsoft.Xna.Framework.Audio.AudioChannels.Mono));
					}
				}
			}
		}
		public static void PlaySound(string soundIdentifier) {
			// Sounds are loaded on the first request.
			if(_Sounds.Count == 0)
				LoadSounds();
			soundIdentifier = soundIdentifier[..Math.Min(soundIdentifier.Length, 7)].PadRight(7);
			_SoundQueue.Add(soundIdentifier);
		}
		public static void PopSounds() {
			// Each distinct name queued since the last call plays once, however often it was
			// queued.
			foreach(var s in _SoundQueue.Distinct()) {
				_Sounds[s].Play(Math.Clamp(SoundVolume / (float)VOLUME_CAP, 0f, 1f), 0f, 0f);
				// The sound named nuke is started a second time.
				if(s.TrimEnd() == "nuke")
					_Sounds[s].Play(Math.Clamp(SoundVolume / (float)VOLUME_CAP, 0f, 1f), 0f, 0f);
			}
			_SoundQueue.Clear();
		}

		private struct TempSoundInfo {
			public string Name;
			public int Offset;
			public int Length;
		}
	}
}
