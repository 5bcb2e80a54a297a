/*
 * Opens a file from C-style mode text into a HandleHolder, reads and writes that holder's
 * FileStream as bytes or UTF-8 text, then disposes it. Open or TryOpen must come first, since the
 * other methods use holder.Stream directly. Close nulls the stream and resets Handle and Flags.
 * The read and write methods do not consult Flags, so the stream's own access decides what a call
 * may do.
 */
using System;
using System.IO;
using System.Text;

public abstract class BufferBase
{
    public abstract void Open();
}

// The open mode of a holder, as given by the C-style mode text.
[Flags]
public enum BufferSnapshot
{
    None = 0,
    Read = 1,
    Write = 2,
    Append = 4,
    Update = 8
}

// One open file: its handle, its mode and its stream. A new holder is not open.
public sealed class HandleHolder
{
    public IntPtr Handle = IntPtr.Zero;
    public BufferSnapshot Flags = BufferSnapshot.None;
    public FileStream Stream;
}

internal static class BufferIo
{
    // Opens a file with a C-style mode: "r" reads, "w" creates or truncates, "a" appends, "+" adds
    // the other direction. A mode with none of r, w, a reads.
    internal static HandleHolder Open(string name, string mode)
    {
        BufferSnapshot flags = BufferSnapshot.Read;
        FileMode fileMode = FileMode.Open;
        FileAccess access = FileAccess.Read;
        // 'w' is tested before 'a', so a mode such as "wa" truncates rather than appends.
        if (mode != null && mode.IndexOf('w') >= 0)
        {
            flags = BufferSnapshot.Write;
            fileMode = FileMode.Create;
            access = FileAccess.Write;
        }
        else if (mode != null && mode.IndexOf('a') >= 0)
        {
            flags = BufferSnapshot.Write | BufferSnapshot.Append;
            fileMode = FileMode.OpenOrCreate;
            access = FileAccess.Write;
        }
        // '+' adds to the choice made above: "r+" gives Read, Write and Update with FileMode.Open,
        // while "a+" gives all four flags with OpenOrCreate.
        if (mode != null && mode.IndexOf('+') >= 0)
        {
            flags |= BufferSnapshot.Read | BufferSnapshot.Write | BufferSnapshot.Update;
            access = FileAccess.ReadWrite;
        }

        HandleHolder holder = new HandleHolder();
        holder.Stream = new FileStream(name, fileMode, access, FileShare.ReadWrite | FileShare.Delete);
        if ((flags & BufferSnapshot.Append) != 0)
        {
            // Append mode seeks to the end only here, once; later writes go wherever the position
            // then is.
            holder.Stream.Seek(0, SeekOrigin.End);
        }
        holder.Handle = holder.Stream.SafeFileHandle.DangerousGetHandle();
        holder.Flags = flags;
        return holder;
    }

    /// <summary>
    /// Any exception from Open, such as a missing file with mode "r", gives false and a holder
    /// whose Stream is null.
    /// </summary>
    internal static bool TryOpen(string name, string mode, out HandleHolder holder)
    {
        try
        {
            holder = Open(name, mode);
            return true;
        }
        catch
        {
            holder = new HandleHolder();
            return false;
        }
    }

    internal static string ReadText(HandleHolder holder, int capacity)
    {
        return Encoding.UTF8.GetString(ReadBytes(holder, capacity));
    }

    internal static byte[] ReadBytes(HandleHolder holder, int capacity)
    {
        using (MemoryStream result = new MemoryStream())
        {
            byte[] chunk = new byte[4096];
            // Capacity 10000 reads 4096, 4096, then 1808 bytes. The loop also stops when the
            // stream ends, and a capacity of 0 or less returns an empty array.
            while (result.Length < capacity)
            {
                int read = holder.Stream.Read(chunk, 0, (int)Math.Min(chunk.Length, capacity - result.Length));
                if (read <= 0) break;
                result.Write(chunk, 0, read);
            }
            return result.ToArray();
        }
    }

    internal static void WriteText(HandleHolder holder, string text)
    {
        WriteBytes(holder, new UTF8Encoding(false).GetBytes(text ?? string.Empty));
    }

    internal static void WriteBytes(HandleHolder holder, byte[] bytes)
    {
        holder.Stream.Write(bytes, 0, bytes.Length);
        holder.Stream.Flush();
    }

    internal static void Close(HandleHolder holder)
    {
        // A null holder or one already closed is left alone, so a second Close does nothing.
        if (holder != null && holder.Stream != null)
        {
            holder.Stream.Dispose();
            holder.Stream = null;
            holder.Handle = IntPtr.Zero;
            holder.Flags = BufferSnapshot.None;
        }
    }
}
