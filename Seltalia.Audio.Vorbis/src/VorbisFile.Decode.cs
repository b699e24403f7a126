namespace Seltalia.Audio.Vorbis
{
    using global::System;

    /// <summary>
    /// Opening, decoding and releasing: the part of VorbisFile that holds vorbisfile's state.
    /// </summary>
    public partial class VorbisFile
    {
        /// <summary>
        /// Opens an Ogg Vorbis file, to be decoded to 16-bit signed PCM.
        /// </summary>
        /// <param name="filePath">The file's path.</param>
        /// <exception cref="VorbisException">The file is no Ogg Vorbis stream.</exception>
        public unsafe VorbisFile(String filePath)
        {
            this.filePath = filePath;
            this.samplingWord = 2;
            this.samplingSigned = 1;
            this.pReader = ResourceReader.Open(filePath);
            this.vorbisHandle = (OggVorbis_File*)NativeMethods.AllocateBuffer((UInt32)sizeof(OggVorbis_File));
            Int32 result = NativeMethods.ov_open_callbacks(this.pReader, this.vorbisHandle, IntPtr.Zero, IntPtr.Zero, ResourceReader.Callbacks);
            if (result != 0)
            {
                ReleaseResources();
                throw new VorbisException(result);
            }
        }

        /// <exclude/>
        ~VorbisFile()
        {
            Dispose(false);
        }

        /// <summary>
        /// Decodes into buffer from offset until count bytes are written or the file ends.
        /// </summary>
        /// <returns>The number of bytes written, whole sample frames only; fewer than count at the end
        /// of the file or when a read fails (see EndOfFile and HasError).</returns>
        public unsafe Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (offset < 0 || count < 0 || buffer.Length - offset < count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            Int32 written = 0;
            Int32 bitstream;
            fixed (Byte* start = buffer)
            {
                while (written < count)
                {
                    Int32 result = NativeMethods.ov_read(this.vorbisHandle, start + offset + written, count - written, 0, this.samplingWord, this.samplingSigned, &bitstream);
                    if (result == 0)
                    {
                        this.endOfFile = true;
                        break;
                    }
                    if (result == -(Int32)VorbisError.InvalidArgument && count - written < Channels(-1) * this.samplingWord)
                    {
                        // No whole sample frame of the current stream fits in what is left.
                        break;
                    }
                    if (result < 0)
                    {
                        this.hasError = true;
                        break;
                    }
                    written += result;
                }
            }
            return written;
        }

        /// <summary>
        /// Frees vorbisfile's state and the file's data; a second call finds nothing left to free.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            if (this.vorbisHandle != null)
            {
                NativeMethods.ov_clear(this.vorbisHandle);
                NativeMethods.FreeBuffer(this.vorbisHandle);
                this.vorbisHandle = null;
            }
            ResourceReader.Close(this.pReader);
            this.pReader = null;
        }
    }
}
