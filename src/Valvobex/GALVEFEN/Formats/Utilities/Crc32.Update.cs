using System;

namespace Valvobex.GALVEFEN.Formats.Utilities
{
	public	partial class	Crc32
	{
		/// <summary>
		/// Table of the reflected polynomial 0xEDB88320, one entry per byte value.
		/// </summary>
		private	static readonly UInt32[]	sTable = MakeTable();

		private	static UInt32[]	MakeTable()
		{
			UInt32[]	table = new UInt32[256];
			for (UInt32 n = 0; n < 256; n++)
			{
				UInt32	c = n;
				for (int k = 0; k < 8; k++)
				{
					c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
				}
				table[n] = c;
			}
			return(table);
		}

		/// Update value with count bytes of data from offset.
		public	UInt32	Update(Byte[] data, Int32 offset, Int32 count)
		{
			for (Int32 i = offset; i < offset + count; i++)
			{
				mValue = sTable[(mValue ^ data[i]) & 0xFF] ^ (mValue >> 8);
			}
			return(Value);
		}
	}
}
