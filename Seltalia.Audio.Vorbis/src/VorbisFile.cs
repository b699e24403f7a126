namespace Seltalia.Audio.Vorbis
{
    using global::System;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Plik d¿wiêkowy w formacie Ogg Vorbis.
    /// </summary>
    public partial class VorbisFile : IDisposable
    {
        private String filePath;

        private Int32 samplingWord;

        private Int32 samplingSigned;

        private unsafe OggVorbis_File* vorbisHandle;

        private Boolean endOfFile;

        private Boolean hasError;

        private unsafe ResourceReader* pReader;

        /// <summary>
        /// Czy wyst¹pi³ b³¹d podczas odczytu.
        /// </summary>
        /// <value>Wartoœæ true, jeœli odczyt danych w obrêbie bie¿¹cego strumienia nie jest mo¿liwy; w przeciwnym wypadku false.</value>
        public Boolean HasError
        {
            get
            {
                return hasError;
            }
        }

        /// <summary>
        /// Odczytaj dekodowane dane i uzupe³nij bufor danymi.
        /// </summary>
        /// <param name="buffer">Bufor w którym zostan¹ zapisane odczytywane dane.</param>
        public Int32 Read(Byte[] buffer)
        {
            // Fills the whole array from offset 0; a null buffer throws NullReferenceException on
            // buffer.Length before any decoding.
            return Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Czy zosta³ osi¹gniêty koniec pliku.
        /// </summary>
        /// <value>True jeœli koniec pliku, false w przeciwnym razie.</value>
        public Boolean EndOfFile
        {
            get
            {
                return this.endOfFile;
            }
        }

        /// <summary>
        /// Liczba strumieni dŸwiêkowych.
        /// </summary>
        public unsafe Int32 StreamCount
        {
            get
            {
                return NativeMethods.ov_streams(this.vorbisHandle);
            }
        }

        /// <param name="bitstream">Numer strumienia dŸwiêkowego.</param>
        /// <remarks>
        ///  OV_EINVAL
        ///  the _bitstream__ argument was out of range for
        ///  the number of logical bitstreams in the file.
        ///  OV_PCM_LENGTH_ERROR
        ///  loss of the 64-bit number of samples
        ///  precludes totals that large;
        ///  the 32-bit number is available in the info structure.
        ///  OV_HOLE
        ///  Corrupted or unlinked pages.
        ///  OV_EBADLINK
        ///  Invalid stream section or unseekable stream.
        /// </remarks>
        public unsafe Int64 PcmTotal(Int32 bitstream)
        {
            // Errors come back as negative return values, not exceptions; a bitstream of -1 asks
            // for the total over all links.
            return NativeMethods.ov_pcm_total(vorbisHandle, bitstream);
        }

        public unsafe Int64 PcmTell()
        {
            return NativeMethods.ov_pcm_tell(vorbisHandle);
        }

        /// <param name="position">Pozycja ?.</param>
        /// <exception cref="VorbisException">Wyst¹pi³ b³¹d Vorbisa.</exception>
        public unsafe void PcmSeek(Int64 position)
        {
            // ov_pcm_seek returns 0 on success and a negative code on failure, which the exception
            // turns into a positive VorbisError.
            Int32 result = NativeMethods.ov_pcm_seek(this.vorbisHandle, position);
            if (result != 0)
            {
                throw new VorbisException(result);
            }
            this.endOfFile = false;
        }

        /// <param name="bitstream">Numer strumienia dŸwiêkowego.</param>
        /// <remarks>The time total of the entire file, either as a whole logical bitstream, or from a particular link in a chained bitstream</remarks>
        public unsafe Double TimeTotal(Int32 bitstream)
        {
            // The result is in seconds; like PcmTotal it signals errors by a negative value
            // instead of throwing.
            return NativeMethods.ov_time_total(this.vorbisHandle, bitstream);
        }

        /// <param name="bitstream">Numer strumienia dŸwiêkowego.</param>
        public unsafe Int32 Channels(Int32 bitstream)
        {
            vorbis_info* info = NativeMethods.ov_info(this.vorbisHandle, bitstream);
            // ov_info gives null when no info exists for that bitstream; -1 serves as the sentinel
            // since a real channel count is positive.
            if (info == null)
            {
                return -1;
            }

            return info->channels;
        }

        /// <param name="bitstream">Numer strumienia dŸwiêkowego.</param>
        public unsafe Int32 Rate(Int32 bitstream)
        {
            vorbis_info* info = NativeMethods.ov_info(this.vorbisHandle, bitstream);
            // Same null check as Channels; -1 cannot be a real sample rate.
            if (info == null)
            {
                return -1;
            }

            return info->rate;
        }

        /// <exclude/>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // Both branches release the same resources, so a finalized object frees its native
            // state as well as a disposed one.
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// Zwolnij wszystkie zasoby zajête przez obiekt.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Resources are already released, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}
