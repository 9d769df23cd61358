/*
 * Static helpers that move primitive arrays, strings and GUIDs through a BinaryReader or
 * BinaryWriter. Array helpers convert between typed arrays and raw bytes with ArrayConverter, and
 * strings are UTF-8 in one of three layouts: a variable-length prefix, a four-byte prefix, or a
 * fixed zero-padded width. The block header code reads and writes its 32-byte name and its type id
 * with the fixed-string and GUID helpers here, so each reader must stay in step with its matching
 * writer.
 */
using	System;
using	System.IO;
using	System.Text;

namespace Valvobex.GALVEFEN.Formats.Utilities
{
	/// <summary>
	/// Summary description for IOUtil
	/// </summary>
	public	class	IOUtil
	{
		public	static	SByte[]		ReadSBytes(BinaryReader reader, Int32 numItems)
		{
			return( ArrayConverter.ToSByte(reader.ReadBytes(numItems)) );
		}
		/// <summary>
		/// The item count is turned into a byte count by shifting by the element size: one bit for
		/// 2-byte types, two for 4-byte and three for 8-byte. For example, 10 Int32 values read 10
		/// &lt;&lt; 2 = 40 bytes.
		/// </summary>
		public	static	Int16[]		ReadInt16s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToInt16(reader.ReadBytes(numItems << 1)) );
		}
		public	static	UInt16[]	ReadUInt16s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToUInt16(reader.ReadBytes(numItems << 1)) );
		}
		public	static	Int32[]		ReadInt32s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToInt32(reader.ReadBytes(numItems << 2)) );
		}
		public	static	UInt32[]	ReadUInt32s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToUInt32(reader.ReadBytes(numItems << 2)) );
		}
		public	static	Int64[]		ReadInt64s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToInt64(reader.ReadBytes(numItems << 3)) );
		}
		public	static	UInt64[]	ReadUInt64s(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToUInt64(reader.ReadBytes(numItems << 3)) );
		}
		public	static	Single[]	ReadSingles(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToSingle(reader.ReadBytes(numItems << 2)) );
		}
		public	static	Double[]	ReadDoubles(BinaryReader reader, Int32 numItems)
		{
			return(  ArrayConverter.ToDouble(reader.ReadBytes(numItems << 3)) );
		}
		public	static	void	WriteSBytes(BinaryWriter writer, SByte[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteInt16s(BinaryWriter writer, Int16[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteUInt16s(BinaryWriter writer, UInt16[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteInt32s(BinaryWriter writer, Int32[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteUInt32s(BinaryWriter writer, UInt32[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteInt64s(BinaryWriter writer, Int64[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteUInt64s(BinaryWriter writer, UInt64[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteSingles(BinaryWriter writer, Single[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}
		public	static	void	WriteDoubles(BinaryWriter writer, Double[] ar)
		{
			writer.Write( ArrayConverter.GetBytes(ar) );
		}

		/// <summary>
		/// The guard matters because the do-while always writes once, so a count of zero or less
		/// would otherwise still write a byte.
		/// </summary>
		public	static	void	WriteZeros(BinaryWriter writer, Int32 count)
		{
			if (0 < count)
			{
				Int32	i = count;

				do
				{
					writer.Write((Byte)(0));

				} while (--i > 0);
			}
		}

		/// <summary>
		/// The length prefix grows in steps. A byte of 255 means a UInt16 follows, and a UInt16 of
		/// 65535 means a UInt32 follows. For example, a 300-byte string starts 0xFF, then 300 as
		/// UInt16.
		/// </summary>
		public	static	String	ReadArchiveString(BinaryReader reader)
		{
			var			encoding = new UTF8Encoding();
			UInt32		length = (UInt32)(reader.ReadByte());
			if( length == 255 )
			{
				length = (UInt32)(reader.ReadUInt16());
				if( length== 65535 )
					length = reader.ReadUInt32(); // long len
			}
			Byte[]	bytes = reader.ReadBytes((Int32)(length));
			return( encoding.GetString(bytes) );
		}

		/// <summary>
		/// The length is always a four-byte UInt32 prefix, counted in UTF-8 bytes, not characters.
		/// </summary>
		public	static	String	ReadTimString(BinaryReader reader)
		{
			var			encoding = new UTF8Encoding();
			UInt32		length;
			Byte[]		bytes;

			length = reader.ReadUInt32();
			bytes = reader.ReadBytes((Int32)(length));

			return( encoding.GetString(bytes) );
		}

		public	static	void	WriteArchiveString(BinaryWriter writer, String str)
		{
			var			encoding = new UTF8Encoding();
			Byte[]		bytes = encoding.GetBytes(str);
			Int32		length = bytes.Length;

			// These thresholds mirror ReadArchiveString. A length of exactly 255 or 65535 must
			// take the longer form, since the shorter value would be read as the escape marker.
			if (length < 255)
			{
				writer.Write((Byte)(length));
			}
			else
			{
				if (length < 65535)
				{
					writer.Write((Byte)(255));
					writer.Write((UInt16)(bytes.Length));
				}
				else
				{
					writer.Write((Byte)(255));
					writer.Write((UInt16)(65535));
					writer.Write((UInt32)(bytes.Length));
				}
			}
			writer.Write(bytes);
		}

		public	static	void	WriteTimString(BinaryWriter writer, String str)
		{
			var			encoding = new UTF8Encoding();
			Byte[]	bytes = encoding.GetBytes(str);

			writer.Write( (UInt32)(bytes.Length) );
			writer.Write(bytes);
		}

		/// <summary>
		/// The buffer holds length + 1 bytes, with a zero after the field. The whole buffer is
		/// decoded, so padding zeros become characters in the returned string.
		/// </summary>
		public	static	String	ReadFixedString(BinaryReader reader, Int32 length)
		{
			var			encoding = new UTF8Encoding();
			Byte[]		bytes = new Byte[length + 1];
	
			reader.Read(bytes, 0, length);
			bytes[length] = (Byte)(0);
			return encoding.GetString(bytes);
		}

		/// <summary>
		/// Always writes exactly length bytes: longer encodings are cut at length bytes, and
		/// shorter ones are zero-padded. For example, "RCal" in a 32-byte field is 4 bytes followed
		/// by 28 zeros.
		/// </summary>
		public	static	void	WriteFixedString(BinaryWriter writer, String value, Int32 length)
		{
			Int32		i;		
			var			encoding = new UTF8Encoding();
			Byte[]		bytes = encoding.GetBytes(value);

			for (i = 0; i < Math.Min(bytes.Length, length); i++)
			{
				writer.Write(bytes[i]);
			}
			// The check keeps n at least 1, so the do-while writes exactly n zeros.
			if (bytes.Length < length)
			{
				Int32	n = length - bytes.Length;
				do
				{
					writer.Write((Byte)(0));
				} while (--n > 0);
			}
		}
		/// <summary>
		/// Reads 16 bytes in the field order that Guid.ToByteArray produces: three little-endian
		/// integers, then eight single bytes. A GUID written by WriteGuid therefore reads back
		/// unchanged.
		/// </summary>
		public	static	Guid	ReadGuid(BinaryReader reader)
		{
			Guid		tmp;

			UInt32		data1 = reader.ReadUInt32();		//	Little-endian
			UInt16		data2 = reader.ReadUInt16();		//	Little-endian
			UInt16		data3 = reader.ReadUInt16();  	//	Little-endian
			Byte		b0 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b1 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b2 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b3 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b4 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b5 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte		b6 = reader.ReadByte();	  	//	Single-byte values are immune from endianness
			Byte 		b7 = reader.ReadByte();	  	//	Single-byte values are immune from endianness

			tmp = new Guid(data1, data2, data3, b0, b1, b2, b3, b4, b5, b6, b7);

			return (tmp);
		}

		public	static	void	WriteGuid(BinaryWriter writer, Guid value)
		{
			writer.Write(value.ToByteArray());
		}

	}
}
