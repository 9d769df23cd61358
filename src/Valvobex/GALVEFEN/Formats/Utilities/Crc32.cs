using System;

namespace Valvobex.GALVEFEN.Formats.Utilities
{
	/// <summary>
	/// class Crc32 computes a cyclic redundancy code of 32 bits
	/// out of an array of bytes.
	/// </summary>
	public	partial class	Crc32
	{
		/// <summary>
		/// Starts with all bits set and is complemented on output, which is the usual CRC-32
		/// convention.
		/// </summary>
		private	UInt32	mValue = 0xFFFFFFFF;

		/// Update value with given data.
		public	UInt32	Update(Byte[] data)
		{
			return(Update(data, 0, data.Length));
		}

		/// <summary>
		/// Accessor for the complemented value of this.mValue of type UInt32.
		/// </summary>
		public	UInt32	Value
		{
			get
			{
				// An instance accumulates across Update calls; use a new instance for each
				// checksum.
				return(~mValue);
			}
		}
	}
}
