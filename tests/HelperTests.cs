/*
 * Tests the utility helpers: incremental CRC-32, parsing and renumbering FileName's numeric
 * suffix, BoundedStream's read, seek and write limits, the length prefixes of archive strings, and
 * fixed-width strings and GUIDs.
 */
using System;
using System.IO;
using System.Text;
using Valvobex.GALVEFEN.Formats.Utilities;
using Xunit;

public class HelperTests
{
	[Fact]
	public void Crc32OfTheCheckString_InOneOrTwoUpdates()
	{
		byte[] data = Encoding.ASCII.GetBytes("123456789");
		// The standard CRC-32 check value for "123456789".
		Assert.Equal(0xCBF43926u, new Crc32().Update(data));

		Crc32 crc = new Crc32();
		// Update returns the running value and keeps its state, so updates of 4 and 5 bytes match
		// a single one.
		crc.Update(data, 0, 4);
		Assert.Equal(0xCBF43926u, crc.Update(data, 4, 5));
	}

	[Fact]
	public void FileNameNumbers()
	{
		FileName name = new FileName(Path.Combine("shots", "img0042.raw"));
		string prefix = "";
		int digits = 0;
		uint number = 0;
		// "img0042" splits into prefix "img", 4 digits and number 42.
		name.GetBaseFileNamePrefix(ref prefix, ref digits, ref number);
		Assert.Equal(("img", 4, 42u), (prefix, digits, number));

		// The number becomes 7, padded to 6 digits, and the directory is kept.
		name.UpdateFileNameNumber(6, 7);
		Assert.Equal(Path.Combine("shots", "img000007.raw"), name.FullName);

		name = new FileName("img9999.raw");
		// 9999 + 1 widens the number to five digits instead of wrapping.
		name.IncrementFileNameNumber(ref number);
		Assert.Equal(("img10000.raw", 10000u), (name.NameFile, number));

		name = new FileName("img98.raw");
		// 98 + 5 = 103; false keeps two digits and wraps to 03, while true widens to 103.
		name.IncrementFileNameNumberEx(5, false, ref number);
		Assert.Equal(("img03.raw", 3u), (name.NameFile, number));
		name = new FileName("img98.raw");
		name.IncrementFileNameNumberEx(5, true, ref number);
		Assert.Equal(("img103.raw", 103u), (name.NameFile, number));
	}

	[Fact]
	public void BoundedStreamStaysInsideItsWindow()
	{
		byte[] bytes = new byte[100];
		for (int i = 0; i < bytes.Length; i++)
			bytes[i] = (byte)i;
		// A 20-byte window starting at offset 10 over bytes that equal their own index.
		BoundedStream window = new BoundedStream(new MemoryStream(bytes), 10, 20);
		byte[] buffer = new byte[30];

		// A 30-byte read stops at the window end; the last byte read is 10 + 19 = 29.
		Assert.Equal(20, window.Read(buffer, 0, 30));
		Assert.Equal((byte)29, buffer[19]);
		Assert.Equal(0, window.Read(buffer, 0, 30));
		// 5 before the end of a 20-byte window is position 15.
		Assert.Equal(15, window.Seek(-5, SeekOrigin.End));
		Assert.Equal(5, window.Read(buffer, 0, 30));
		// Seeking past either end clamps: 100 gives 20, and 20 - 50 gives 0.
		Assert.Equal(20, window.Seek(100, SeekOrigin.Begin));
		Assert.Equal(0, window.Seek(-50, SeekOrigin.Current));

		window.Position = 18;
		// Window positions 18 and 19 are underlying bytes 28 and 29.
		window.Write(new byte[] { 200, 201 }, 0, 2);
		Assert.Equal((byte)201, bytes[29]);
		window.Position = 18;
		// Three bytes from position 18 would pass the end at 20.
		Exception e = Assert.Throws<ApplicationException>(() => window.Write(new byte[3], 0, 3));
		Assert.Equal("can't grow bounded stream", e.Message);
	}

	/// <summary>
	/// A length below 255 takes a one-byte prefix; 255 and 65535 move to 3- and 7-byte prefixes;
	/// each 'x' takes one byte.
	/// </summary>
	[Theory]
	[InlineData(254, 1)]
	[InlineData(255, 3)]
	[InlineData(65534, 3)]
	[InlineData(65535, 7)]
	[InlineData(70000, 7)]
	public void ArchiveStringsAcrossTheLengthEscapes(int length, int prefix)
	{
		string text = new string('x', length);
		MemoryStream stream = new MemoryStream();
		IOUtil.WriteArchiveString(new BinaryWriter(stream), text);
		Assert.Equal(prefix + length, stream.Length);

		stream.Position = 0;
		Assert.Equal(text, IOUtil.ReadArchiveString(new BinaryReader(stream)));
	}

	[Fact]
	public void FixedStringsAndGuids()
	{
		Guid guid = Guid.NewGuid();
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// Longer text is cut to 4 bytes, and shorter text is padded with zeros.
		IOUtil.WriteFixedString(writer, "abcdef", 4);
		IOUtil.WriteFixedString(writer, "ab", 4);
		IOUtil.WriteGuid(writer, guid);
		Assert.Equal(new byte[] { 97, 98, 99, 100, 97, 98, 0, 0 }, stream.ToArray()[..8]);

		stream.Position = 0;
		BinaryReader reader = new BinaryReader(stream);
		// Each read returns the 4 bytes read plus a trailing '\0'.
		Assert.Equal("abcd\0", IOUtil.ReadFixedString(reader, 4));
		Assert.Equal("ab\0\0\0", IOUtil.ReadFixedString(reader, 4));
		Assert.Equal(guid, IOUtil.ReadGuid(reader));
	}
}
