/*
 * Declares the native side of Vorbis decoding: helpers for unmovable unmanaged memory and the
 * vorbisfile entry points. VorbisFile allocates an OggVorbis_File block and a ResourceReader with
 * AllocateBuffer, then passes both to ov_open_callbacks with the callback delegates. It decodes
 * with ov_read and queries the streams through ov_info and the ov_pcm and ov_time calls. On
 * release, ov_clear must run before FreeBuffer frees the block.
 */
namespace Seltalia.Audio.Vorbis
{
    using global::System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native memory and the vorbisfile library (under Mono, Seltalia.Audio.Vorbis.dll.config maps
    /// its name to libvorbisfile.so.3).
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Every DllImport below binds to this one name, so changing it retargets them all.
        /// </summary>
        private const String vorbisfile = "vorbisfile.dll";

        /// <summary>
        /// Cdecl matches the C function pointers held in vorbisfile's ov_callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate UIntPtr ReadFunc(void* buffer, UIntPtr size, UIntPtr count, ResourceReader* source);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate Int32 SeekFunc(ResourceReader* source, Int64 offset, Int32 whence);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate Int32 CloseFunc(ResourceReader* source);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr TellFunc(ResourceReader* source);

        /// <summary>
        /// How vorbisfile reads its data source; a null close_func leaves the source open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ov_callbacks
        {
            /// <summary>
            /// Keep the field order read, seek, close, tell: the sequential layout mirrors the C
            /// struct, and each delegate field is marshalled as a function pointer.
            /// </summary>
            public ReadFunc read_func;
            public SeekFunc seek_func;
            public CloseFunc close_func;
            public TellFunc tell_func;
        }

        internal static void* AllocateBuffer(UInt32 size)
        {
            // AllocHGlobal memory is never moved by the garbage collector, so native code can hold
            // the pointer. Its contents start uninitialised, so callers must set each field they
            // use.
            return (void*)Marshal.AllocHGlobal((IntPtr)size);
        }

        /// <summary>
        /// Frees a block from AllocateBuffer; null does nothing.
        /// </summary>
        internal static void FreeBuffer(void* buffer)
        {
            // The null check lets ReleaseResources and ResourceReader.Close run on objects that
            // were only partly built.
            if (buffer != null)
            {
                Marshal.FreeHGlobal((IntPtr)buffer);
            }
        }

        /// <summary>
        /// Returns 0 on success or a negative error, which VorbisFile's constructor turns into a
        /// VorbisException. Zero initial and ibytes mean no bytes were read ahead.
        /// </summary>
        [DllImport(vorbisfile)]
        internal static extern Int32 ov_open_callbacks(ResourceReader* datasource, OggVorbis_File* vf, IntPtr initial, IntPtr ibytes, ov_callbacks callbacks);

        [DllImport(vorbisfile)]
        internal static extern Int32 ov_clear(OggVorbis_File* vf);

        /// <summary>
        /// With bigendianp 0, word 2 and sgned 1, this gives little-endian signed 16-bit samples.
        /// It returns the bytes written, 0 at the end, or a negative error.
        /// </summary>
        [DllImport(vorbisfile)]
        internal static extern Int32 ov_read(OggVorbis_File* vf, Byte* buffer, Int32 length, Int32 bigendianp, Int32 word, Int32 sgned, Int32* bitstream);

        [DllImport(vorbisfile)]
        internal static extern Int32 ov_streams(OggVorbis_File* vf);

        /// <summary>
        /// i is a link index; -1 asks for the whole file.
        /// </summary>
        [DllImport(vorbisfile)]
        internal static extern Int64 ov_pcm_total(OggVorbis_File* vf, Int32 i);

        [DllImport(vorbisfile)]
        internal static extern Int64 ov_pcm_tell(OggVorbis_File* vf);

        [DllImport(vorbisfile)]
        internal static extern Int32 ov_pcm_seek(OggVorbis_File* vf, Int64 pos);

        [DllImport(vorbisfile)]
        internal static extern Double ov_time_total(OggVorbis_File* vf, Int32 i);

        /// <summary>
        /// The pointer refers to the decoder's own memory and stays valid until ov_clear.
        /// </summary>
        [DllImport(vorbisfile)]
        internal static extern vorbis_info* ov_info(OggVorbis_File* vf, Int32 link);
    }
}
