using System;

public abstract class NativeBuffer : BufferBase, IDisposable
{
	protected string tag;
	protected bool IsDisposed;
	protected int capacity;

	public abstract void Reset();

	protected HandleHolder buffer = new HandleHolder();

	protected NativeBuffer()
	{
	}

	public string LoadText()
	{
		ThrowIfDisposed();
		// Reads at most capacity bytes from the buffer.
		return BufferIo.mq( buffer, capacity );
	}
	public byte[] LoadBytes()
	{
		ThrowIfDisposed();
		return BufferIo.aht( buffer, capacity );
	}
	public void SetText( string s )
	{
		ThrowIfDisposed();
		BufferIo.mq( buffer, s );
	}
	public void SetBytes( byte[] s )
	{
		ThrowIfDisposed();
		BufferIo.mq( buffer, s );
	}
	public void Dispose()
	{
		// ReleaseResources marks the buffer disposed, so every later member that calls
		// ThrowIfDisposed throws instead of touching freed memory.
		ReleaseResources( true );
		System.GC.SuppressFinalize( this );
	}

	protected void ReleaseResources( bool disposing )
	{
		// The guard makes repeated Dispose calls free the memory only once.
		if ( !IsDisposed )
			BufferIo.mr( buffer );
		IsDisposed = true;
	}
	public void ThrowIfDisposed()
	{
		if ( IsDisposed )
			throw new System.ObjectDisposedException( ResourceStrings.GetString( -1150846216 ) );
	}
	public BufferSnapshot GetSnapshot()
	{
		ThrowIfDisposed();
		return buffer.Flags;
	}
	public int HandleValue
	{
		get
		{
			ThrowIfDisposed();
			// The cast to int truncates handles above 32 bits on a 64-bit process.
			return (int)(IntPtr)buffer.Handle;
		}
	}
}
