namespace Seltalia.Audio.Vorbis
{
    using global::System;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Zasobnik pamiêci na dane dŸwiêkowe.
    /// </summary>
    /// <remarks>
    /// Dane w zasobniku s¹ trzymane w formacie PCM. Na ka¿dy stream mo¿e byæ zarezerwowany jeden obszar pamiêci.
    /// </remarks>
    public class AudioCache : IDisposable
    {
        /// <exclude/>
        private unsafe byte* m_pCache;

        /// <exclude/>
        private unsafe byte* m_pCurrentPosition;

        /// <exclude/>
        private Int32 m_Size;

        /// <summary>
        /// Inicjalizuj obiekt klasy <see cref="AudioCache"/>.
        /// </summary>
        public unsafe AudioCache()
        {
            m_pCache = null;
            m_pCurrentPosition = null;
            m_Size = 0;
        }

        /// <exclude/>
        ~AudioCache()
        {
            // Finalizer path: frees the unmanaged buffer when Dispose was never called.
            Dispose(false);
        }

        /// <exclude/>
        private unsafe void ReleaseCache()
        {
            NativeMethods.FreeBuffer(m_pCache);
            // Pointers are nulled after freeing so a later ClearCache, Dispose or finalizer run
            // passes null instead of an address already freed.
            m_pCurrentPosition = null;
            m_pCache = null;
        }

        /// <summary>
        /// Rezerwowanie pamiêci na zasobnik
        /// </summary>
        /// <param name="size">Rozmiar zasobnika w bajtach.</param>
        public unsafe void Preallocate(Int32 size)
        {
            // Any earlier block is freed first, so calling Preallocate again does not leak it; the
            // pointers are cleared before allocating so none is left pointing at freed memory.
            NativeMethods.FreeBuffer(m_pCache);
            m_pCurrentPosition = null;
            m_pCache = null;
            m_Size = size;
            byte* buffer = (byte*)NativeMethods.AllocateBuffer((uint)size);
            // The current position starts at the beginning of the new block.
            m_pCurrentPosition = buffer;
            m_pCache = buffer;
        }

        /// <summary>
        /// Czyœci zasobnik
        /// </summary>
        public unsafe void ClearCache()
        {
            NativeMethods.FreeBuffer(m_pCache);
            m_pCurrentPosition = null;
            m_pCache = null;
        }

        /// <exclude/>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            if (disposing)
            {
                NativeMethods.FreeBuffer(m_pCache);
                m_pCurrentPosition = null;
                m_pCache = null;
            }
            else
            {
                ReleaseCache();
            }
        }

        /// <summary>
        /// Zwolnij wszystkie zasoby zajête przez obiekt
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The buffer is already freed, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
