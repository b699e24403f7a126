namespace Seltalia.Audio.Vorbis
{
    using global::System;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The file a VorbisFile decodes, held in native memory. vorbisfile reads it through Callbacks,
    /// with a pointer to the reader as their data source.
    /// </summary>
    internal unsafe struct ResourceReader
    {
        private Byte* data;

        private Int64 length;

        private Int64 position;

        /// <summary>
        /// Held here, so that the delegates live as long as vorbisfile may call them.
        /// </summary>
        internal static readonly NativeMethods.ov_callbacks Callbacks = new NativeMethods.ov_callbacks
        {
            read_func = Read,
            seek_func = Seek,
            tell_func = Tell
        };

        internal static ResourceReader* Open(String filePath)
        {
            Byte[] bytes = File.ReadAllBytes(filePath);
            ResourceReader* reader = (ResourceReader*)NativeMethods.AllocateBuffer((UInt32)sizeof(ResourceReader));
            reader->data = (Byte*)NativeMethods.AllocateBuffer((UInt32)bytes.Length);
            Marshal.Copy(bytes, 0, (IntPtr)reader->data, bytes.Length);
            reader->length = bytes.Length;
            reader->position = 0;
            return reader;
        }

        /// <summary>
        /// Frees a reader from Open; null does nothing.
        /// </summary>
        internal static void Close(ResourceReader* reader)
        {
            if (reader != null)
            {
                NativeMethods.FreeBuffer(reader->data);
                NativeMethods.FreeBuffer(reader);
            }
        }

        // As fread: copies up to count items of size bytes and returns how many it copied.
        private static UIntPtr Read(void* buffer, UIntPtr size, UIntPtr count, ResourceReader* reader)
        {
            UInt64 items = Math.Min(count.ToUInt64(), (UInt64)(reader->length - reader->position) / size.ToUInt64());
            Int64 bytes = (Int64)(items * size.ToUInt64());
            Buffer.MemoryCopy(reader->data + reader->position, buffer, bytes, bytes);
            reader->position += bytes;
            return (UIntPtr)items;
        }

        // As fseek: whence 0 counts from the start, 1 from the position, 2 from the end.
        private static Int32 Seek(ResourceReader* reader, Int64 offset, Int32 whence)
        {
            Int64 position = offset + (whence == 1 ? reader->position : whence == 2 ? reader->length : 0);
            if (position < 0 || position > reader->length)
            {
                return -1;
            }
            reader->position = position;
            return 0;
        }

        private static IntPtr Tell(ResourceReader* reader)
        {
            return (IntPtr)reader->position;
        }
    }
}
