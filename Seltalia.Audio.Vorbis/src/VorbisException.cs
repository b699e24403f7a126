namespace Seltalia.Audio.Vorbis
{
    using global::System;

    /// <summary>
    /// Carries a vorbisfile error code as a VorbisError. The library reports errors as negative
    /// numbers, which the Int32 constructor negates: a return of -3 is stored as (VorbisError)3.
    /// </summary>
    public class VorbisException : ApplicationException
    {
        /// <summary>
        /// Kod b³êdu.
        /// </summary>
        private VorbisError vorbisError;

        /// <summary>
        /// Inicjalizuje obiekt klasy <see cref="VorbisException"/>, ustawiaj¹c kod b³êdu na podstawie wartoœci zwróconej z funkcji library vorbisfile.dll.
        /// </summary>
        /// <param name="ovErrorCode">Kod b³êdu zwrócony przez funkcjê.</param>
        public VorbisException(Int32 ovErrorCode)
            : this((VorbisError)(-ovErrorCode))
        {
        }

        /// <summary>
        /// Inicjalizuj obiekt klasy <see cref="VorbisException"/>.
        /// </summary>
        /// <param name="vorbisError">Kod b³êdu.</param>
        public VorbisException(VorbisError vorbisError)
        {
            this.vorbisError = vorbisError;
        }

        /// <summary>
        /// Kod b³êdu.
        /// </summary>
        public VorbisError ErrorCode
        {
            get { return this.vorbisError; }
        }
    }
}
