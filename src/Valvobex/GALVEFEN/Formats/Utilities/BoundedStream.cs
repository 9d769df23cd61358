using	System;
using	System.IO;
using	System.Runtime.InteropServices;

//---------------------------------------------------------------------
// class BoundedStream
// 
// base stream	Stream base - base on which this stream is built.  
// long offSet	base of our stream. will always start at 0 
// long Len		length of the stream. 
// ----------------------------------------------------------------------------

namespace Valvobex.GALVEFEN.Formats.Utilities
{
	/// <summary>
	/// A window of `length` bytes starting at `offset` in the base stream, with its own position
	/// starting at 0. The base stream's position is set on every access.
	/// </summary>
	public	class	BoundedStream : Stream
	{
		#region Constructors (1) 

		/// <summary>
		/// completely fills a bounded stream and defines base stream, offset, and length.
		/// </summary>
		/// <param name="base">base stram acts as a template for this stream.</param>
		/// <param name="offset">long starting point for this stram.</param>
		/// <param name="length">length of this stream. </param>
		public BoundedStream(Stream @base, Int64 offset, Int64 length)
		{
			mBase = @base;
			// The window's position is independent of the base stream's.
			mPosition = 0;
			mOffset = offset;
			mLength = length;
		}

		#endregion Constructors 

		#region Fields (4) 

		private	Stream	mBase;
		private	Int64	mLength, mOffset, mPosition;

		#endregion Fields 

		#region Properties (6) 

		public	override bool CanRead { get{ return mBase.CanRead; } }
		public	override bool CanSeek { get{ return mBase.CanSeek; } }
		public	override bool CanWrite { get{ return mBase.CanWrite; } }

		public	override long Length { get{ return  this.mLength; } }

		public	override long Position 
		{ 
			get
			{ 
				return this.mPosition;
			} 

			set
			{
				// The position is clamped to the range 0 to length rather than rejected, so
				// out-of-range seeks never throw.
				if( value< 0 )
					this.mPosition = 0;
				else 
				{
					Int64 n= this.mLength;
					if( value > n )
						this.mPosition = n;
					else
						this.mPosition = value;
				}
			}
		}

		#endregion Properties 

		#region Methods (6) 

		/// <summary>
		/// Closing the view must not close the shared base stream.
		/// </summary>
		public	override void	Close() { }
		public	override void Flush() { this.mBase.Flush(); }

		public override Int32 Read([In, Out] byte[] buffer, Int32 offset, Int32 count)
		{
			Int32	read;

			//	Recalculate read size
			{
				long pos	= mPosition;
				long len	= mLength;

				if (pos >= len)
					return (0);

				// Reads are clamped so they never cross the end of the window into the next block.
				if ((count + pos) > len)
					count = (Int32)(len - pos);

				if (count <= 0)
					return (0);
			}

			read = 0;
			// The lock lets several views share one base stream without clobbering each other's
			// position; other users of the base stream are not covered by it.
			lock (mBase)
			{
				mBase.Position = mOffset + mPosition;
				read = mBase.Read(buffer, offset, count);
				mPosition += read;
			}
			return (read);
		}


		public	override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			switch( origin ) 
			{
			case SeekOrigin.Begin:
				this.Position = offset;
				break;
			case SeekOrigin.Current:
				this.Position = this.Position + offset;
				break;
			case SeekOrigin.End:
				this.Position = this.mLength + offset;
				break;
			}
			return this.Position;
		}

		public	override void	SetLength(Int64 value)
		{
			if( value != mLength )
				throw new ApplicationException("can't set length in bounded stream");
		}

		public	override void	Write(byte[] buffer, Int32 offset, Int32 count)
		{
			long n= count;

			// Writes are bounded by the fixed window length; the window never grows.
			if( mPosition + n > mLength)
				throw new ApplicationException("can't grow bounded stream");

			lock(mBase)
			{
				mBase.Position = mOffset + mPosition;
				mBase.Write(buffer, offset, count);
				mPosition += n;
			}
		}
		#endregion Methods 
	}
}
