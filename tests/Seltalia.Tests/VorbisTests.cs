/*
 * These tests open the two sample files beside the test assembly with VorbisFile and check what
 * its counters, reads and seeks report. decodeAll calls Read until the file sets EndOfFile or
 * HasError and returns the sum of the bytes read. Positions and totals are counted in samples per
 * channel, and byte counts are these samples × channels × 2. The last test disposes AudioCache and
 * VorbisFile in unusual orders and leaves some objects to their finalizers.
 */
using System;
using System.IO;
using Seltalia.Audio.Vorbis;
using Xunit;

namespace Seltalia.Tests
{
	/// <summary>
	/// Seltalia.Audio.Vorbis on files made with oggenc: tone.ogg is 0.5 s of stereo at 22050 Hz;
	/// chained.ogg is 6 s of stereo at 22050 Hz followed by 0.25 s of mono at 11025 Hz.
	/// </summary>
	public class VorbisTests
	{
		static string data(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}

		static long decodeAll(VorbisFile file, int size = 4096)
		{
			byte[] buffer = new byte[size];
			long decoded = 0;
			while (!file.EndOfFile && !file.HasError)
				decoded += file.Read(buffer);
			return decoded;
		}

		[Fact]
		public void Open_tells_the_streams_of_a_file()
		{
			using (VorbisFile file = new VorbisFile(data("chained.ogg")))
			{
				Assert.Equal(2, file.StreamCount);
				Assert.Equal(new[] { 2, 1 }, new[] { file.Channels(0), file.Channels(1) });
				Assert.Equal(new[] { 22050, 11025 }, new[] { file.Rate(0), file.Rate(1) });
				// The first stream has 6 × 22050 = 132300 samples, and the second has 0.25 × 11025
				// = 2756 whole samples. Index -1 gives the total of both streams, 135056.
				Assert.Equal(new[] { 132300L, 2756L, 135056L }, new[] { file.PcmTotal(0), file.PcmTotal(1), file.PcmTotal(-1) });
				Assert.Equal(6.0, file.TimeTotal(0), 3);
				// For a stream index past the last stream, the file reports -1.
				Assert.Equal(-1, file.Channels(2));
			}
		}

		[Fact]
		public void A_file_that_is_no_Ogg_Vorbis_throws_its_error_code()
		{
			string text = Path.GetTempFileName();
			File.WriteAllText(text, "no Ogg Vorbis here");
			VorbisException error = Assert.Throws<VorbisException>(() => new VorbisFile(text));
			Assert.Equal(VorbisError.NotVorbis, error.ErrorCode);
			File.Delete(text);
		}

		[Fact]
		public void Read_decodes_16_bit_signed_pcm_to_the_end()
		{
			using (VorbisFile file = new VorbisFile(data("tone.ogg")))
			{
				byte[] buffer = new byte[50000];
				// The two 0x55 guard bytes sit before offset 2, where Read starts writing.
				buffer[0] = buffer[1] = 0x55;
				int decoded = file.Read(buffer, 2, 49998);
				// 0.5 s at 22050 Hz is 11025 frames × 2 channels × 2 bytes = 44100 bytes, which
				// fits within 49998, so a single read reaches the end.
				Assert.Equal(11025 * 2 * 2, decoded);
				Assert.True(file.EndOfFile);
				Assert.False(file.HasError);
				Assert.Equal(0x55, buffer[1]);
				short peak = 0, trough = 0;
				for (int i = 2; i < 2 + decoded; i += 2)
				{
					short sample = BitConverter.ToInt16(buffer, i);
					peak = Math.Max(peak, sample);
					trough = Math.Min(trough, sample);
				}
				// The tone was made with an amplitude of 8000.
				Assert.InRange(peak, 7000, 9000);
				Assert.InRange(trough, -9000, -7000);
				// A read after the end returns 0.
				Assert.Equal(0, file.Read(buffer));
			}
			// 4098 bytes hold no whole number of stereo frames: each read stops at the last that fits.
			using (VorbisFile file = new VorbisFile(data("chained.ogg")))
			{
				// 132300 × 4 = 529200 stereo bytes plus 2756 × 2 = 5512 mono bytes gives 534712
				// bytes.
				Assert.Equal(132300 * 2 * 2 + 2756 * 2, decodeAll(file, 4098));
				Assert.False(file.HasError);
			}
		}

		[Fact]
		public void Read_of_a_stream_with_a_missing_page_has_an_error()
		{
			byte[] bytes = File.ReadAllBytes(data("chained.ogg"));
			int page = -1;
			// The loop leaves page at the index of the fourth "OggS" capture pattern.
			for (int pages = 0; pages < 4; pages++)
				page = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("OggS", page + 1);
			// Spoils the second audio page of the first stream, so that the stream has a hole.
			bytes[page + 40] ^= 0xff;
			string damaged = Path.GetTempFileName();
			File.WriteAllBytes(damaged, bytes);
			using (VorbisFile file = new VorbisFile(damaged))
			{
				// Decoding yields some bytes but stops before the first stream's 529200 bytes are
				// done, and the file stays short of EndOfFile.
				Assert.InRange(decodeAll(file), 1, 132300 * 4 - 1);
				Assert.True(file.HasError);
				Assert.False(file.EndOfFile);
			}
			File.Delete(damaged);
		}

		[Fact]
		public void Seek_moves_the_position_even_back_from_the_end_and_refuses_one_past_it()
		{
			using (VorbisFile file = new VorbisFile(data("chained.ogg")))
			{
				file.PcmSeek(132000);
				// 132000 is a position within the first stream, which has 132300 samples.
				Assert.Equal(132000, file.PcmTell());
				// The 300 stereo samples left give 1200 bytes, and the mono stream adds 5512
				// bytes, for 6712 in all.
				Assert.Equal(300 * 2 * 2 + 2756 * 2, decodeAll(file));
				// Seeking back from the end clears EndOfFile, so the same bytes decode again.
				file.PcmSeek(132000);
				Assert.False(file.EndOfFile);
				Assert.Equal(300 * 2 * 2 + 2756 * 2, decodeAll(file));
				// 135057 is one past the total of 135056, so the seek throws InvalidArgument.
				VorbisException error = Assert.Throws<VorbisException>(() => file.PcmSeek(135057));
				Assert.Equal(VorbisError.InvalidArgument, error.ErrorCode);
			}
		}

		[Fact]
		public void Native_memory_is_freed_once_whatever_the_order_of_calls()
		{
			AudioCache cache = new AudioCache();
			cache.ClearCache();
			cache.Preallocate(1 << 20);
			cache.Preallocate(1 << 10);
			cache.ClearCache();
			cache.ClearCache();
			cache.Preallocate(64);
			cache.Dispose();
			cache.Dispose();
			// This cache is never disposed, so its finalizer frees its memory.
			new AudioCache().Preallocate(64);

			VorbisFile file = new VorbisFile(data("tone.ogg"));
			file.Dispose();
			file.Dispose();
			new VorbisFile(data("tone.ogg"));
			// The constructor throws on a file that is not Ogg Vorbis, but the object it built can
			// still be finalized.
			Assert.Throws<VorbisException>(() => new VorbisFile(data("Seltalia.Tests.dll")));
			// The finalizers of the objects left undisposed run here.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
	}
}
