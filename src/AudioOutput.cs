/*
 * Streams 16-bit mono PCM from a byte buffer into a DynamicSoundEffectInstance, refilling whenever
 * the instance asks for more. Music data is unrolled so a full segment can be read from any point
 * in the loop, and the read offset steps back one loop length after passing the loop end; data set
 * without loop points plays once.
 */
using System;
using Microsoft.Xna.Framework.Audio;

namespace renbezo {
	internal class TQAudioOutput {
		private readonly DynamicSoundEffectInstance _Instance;
		private byte[] _Data;
		private readonly int _SegmentSize;
		private int _Offset;
		private int _LoopStart;
		private int _LoopLength;
		private int _LoopEnd;
		private bool Looped => _LoopStart >= 0;

		public TQAudioOutput(int sampleRate) {
			// One segment is 15 seconds of 16-bit samples in bytes: 240000 at 8000 Hz.
			_SegmentSize = sampleRate * 15 * 2;
			_Instance = new DynamicSoundEffectInstance(sampleRate, AudioChannels.Mono);
			_Instance.BufferNeeded += SubmitBuffer;
			_Data = new byte[2];
		}

		public void SetData(short[] musicData, int loopStart, int loopEnd) {
			Stop();
			_LoopStart = loopStart * 2;
			_LoopEnd = loopEnd * 2;
			_LoopLength = _LoopEnd - _LoopStart;
			// Room for intro and loop plus a full segment past the loop end, so any submit
			// starting before _LoopEnd reads continuous audio.
			_Data = new byte[loopEnd * 2 + _SegmentSize];
			BuildMusicData(musicData, loopStart, loopEnd);
		}
		public void SetData(short[] sfxData) {
			Stop();
			_LoopStart = -1;
			_LoopLength = -1;
			_LoopEnd = -1;
			_Data = new byte[sfxData.Length * 2];
			for(int i = 0; i < sfxData.Length; i++) {
				_Data[i * 2] = (byte)(sfxData[i] & 0xff);
				_Data[i * 2 + 1] = (byte)((sfxData[i] & 0xff00) >> 8);
			}
		}
		private void BuildMusicData(short[] sourceData, int loopStart, int loopEnd) {
			int loopLength = loopEnd - loopStart;
			int i = 0;
			for(int j = 0; j < _Data.Length / 2; j++) {
				int s = sourceData[i];
				_Data[j * 2] = (byte)(s & 0xff);
				_Data[j * 2 + 1] = (byte)((s & 0xff00) >> 8);
				i++;
				// Past the loop end the source index wraps to the loop start, unrolling the loop
				// into the spare space.
				if(i >= loopEnd)
					i -= loopLength;
			}
		}

		public void SetVolume(int volume) => _Instance.Volume = Math.Clamp(volume / (float)TQAudio.VOLUME_CAP, 0f, 1f);

		private void SubmitBuffer(object sender, EventArgs args) => DoSubmitBuffer();
		private void DoSubmitBuffer() {
			if(!Looped && _Offset >= _Data.Length)
				return;
			int run = 0;
			// Keeps two buffers queued; two empty reads in a row end the loop.
			while(_Instance.PendingBufferCount < 2) {
				int len = Math.Min(_Data.Length - _Offset, _SegmentSize);
				if(len > 0) {
					_Instance.SubmitBuffer(_Data, _Offset, len);
					run = 0;
				} else {
					run++;
					if(run >= 2) break;
				}
				_Offset += len;
				if(Looped) {
					// Every byte after the loop start repeats each _LoopLength bytes, so stepping
					// back one loop keeps the sound continuous.
					if(_Offset >= _LoopEnd)
						_Offset -= _LoopLength;
				} else {
					if(_Offset >= _Data.Length)
						break;
				}
			}
		}

		public void Play() {
			DoSubmitBuffer();
			_Instance.Play();
		}
		public void Stop() {
			_Instance.Stop();
			// Play after Stop starts from the beginning.
			_Offset = 0;
		}

		public bool IsPlaying => _Instance.State == Microsoft.Xna.Framework.Audio.SoundState.Playing;
	}
}
