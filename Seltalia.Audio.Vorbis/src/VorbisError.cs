namespace Seltalia.Audio.Vorbis
{
    /// <summary>
    /// vorbisfile's error codes (vorbis/codec.h) negated: the library's OV_ENOTVORBIS (-132) is
    /// NotVorbis (132).
    /// </summary>
    public enum VorbisError
    {
        False = 1,
        EndOfFile = 2,
        Hole = 3,
        ReadError = 128,
        Fault = 129,
        NotImplemented = 130,
        InvalidArgument = 131,
        NotVorbis = 132,
        BadHeader = 133,
        BadVersion = 134,
        NotAudio = 135,
        BadPacket = 136,
        BadLink = 137,
        NotSeekable = 138
    }
}
