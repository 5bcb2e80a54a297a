using System;

public abstract class NativeBuffer : BufferBase, IDisposable
{
	protected string fileName;
	protected bool IsDisposed;
	protected int capacity;

	public abstract void Close();

	protected HandleHolder file = new HandleHolder();

	protected NativeBuffer()
	{
	}

	public string ReadText()
	{
		ThrowIfDisposed();
		// Reads at most capacity bytes from the file.
		return BufferIo.ReadText( file, capacity );
	}
	public byte[] ReadBytes()
	{
		ThrowIfDisposed();
		return BufferIo.ReadBytes( file, capacity );
	}
	public void WriteText( string s )
	{
		ThrowIfDisposed();
		BufferIo.WriteText( file, s );
	}
	public void WriteBytes( byte[] s )
	{
		ThrowIfDisposed();
		BufferIo.WriteBytes( file, s );
	}
	public void Dispose()
	{
		// ReleaseResources marks the object disposed, so every later member that calls
		// ThrowIfDisposed throws instead of touching freed memory.
		ReleaseResources( true );
		System.GC.SuppressFinalize( this );
	}

	protected void ReleaseResources( bool disposing )
	{
		// The guard makes repeated Dispose calls free the memory only once.
		if ( !IsDisposed )
			BufferIo.Close( file );
		IsDisposed = true;
	}
	public void ThrowIfDisposed()
	{
		if ( IsDisposed )
			throw new System.ObjectDisposedException( ResourceStrings.GetString( -1150846216 ) );
	}
	public BufferSnapshot GetOpenMode()
	{
		ThrowIfDisposed();
		return file.Flags;
	}
	public int HandleValue
	{
		get
		{
			ThrowIfDisposed();
			// The cast to int truncates handles above 32 bits on a 64-bit process.
			return (int)file.Handle;
		}
	}
}
