using System;
using Seltalia.Audio.Vorbis;

/// <summary>
/// Opens the Ogg Vorbis file given on the command line, prints its streams, then decodes it to the
/// end and prints how many bytes of 16-bit PCM that gave.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        using (VorbisFile file = new VorbisFile(args[0]))
        {
            Console.WriteLine("streams: " + file.StreamCount);
            for (int i = 0; i < file.StreamCount; i++)
            {
                Console.WriteLine("stream " + i + ": channels " + file.Channels(i) + ", rate " + file.Rate(i) + ", samples " + file.PcmTotal(i) + ", seconds " + file.TimeTotal(i));
            }
            Console.WriteLine("total: samples " + file.PcmTotal(-1) + ", seconds " + file.TimeTotal(-1));

            byte[] buffer = new byte[4096];
            long decoded = 0;
            while (!file.EndOfFile && !file.HasError)
            {
                decoded += file.Read(buffer);
            }
            Console.WriteLine("decoded: " + decoded + " bytes" + (file.HasError ? " (read error)" : ""));
        }
    }
}
