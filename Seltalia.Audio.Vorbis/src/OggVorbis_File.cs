namespace Seltalia.Audio.Vorbis
{
    /// <summary>
    /// vorbisfile's decoder state. Only the library reads its fields; this block is larger than the
    /// library's struct (944 bytes on x86-64 and on arm64).
    /// </summary>
    internal unsafe struct OggVorbis_File
    {
        private fixed byte state[1024];
    }
}
