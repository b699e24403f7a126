namespace Seltalia.Audio.Vorbis
{
    using global::System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The start of vorbisfile's vorbis_info: int version, int channels, long rate. The C long's low
    /// 32 bits come first on little-endian x86-64 and arm64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct vorbis_info
    {
        [FieldOffset(4)]
        public Int32 channels;

        [FieldOffset(8)]
        public Int32 rate;
    }
}
