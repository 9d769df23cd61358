/*
 * Tests the GalvefenFile container. It checks that a calibration and NUC corrections round-trip
 * through a file path and through memory streams, that foreign streams and duplicate blocks are
 * refused, and that blocks are allocated correctly: freeing, merging neighbours, truncating a
 * freed tail, reusing or splitting free space, and resolving an open-ended last block. Scan
 * re-reads the block headers from the raw stream. Layout uses Scan to check the byte accounting
 * and renders the blocks as text for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valvobex.GALVEFEN.Formats;
using Valvobex.GALVEFEN.Formats.Utilities;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;
using Xunit;

public class GalvefenFileTests
{
	/// <summary>
	/// Fixed type id for the plain data blocks that the allocation tests add and free.
	/// </summary>
	private static readonly Guid DataBlock = new Guid("{0F8E2C44-5B7A-4D36-9C1E-2A6B8D0F4E13}");

	/// <summary>
	/// The last gain and offset depend on the preset, so reading back a correction of the wrong
	/// preset fails the comparison.
	/// </summary>
	private static NormFile Nuc(byte preset) => new NormFile
	{
		Width = 2, Height = 2, Preset = preset,
		Gain = new[] { 1f, 1.5f, 0.5f, 1f + preset },
		Offset = new short[] { 0, -3, 4, (short)(100 * preset) },
		BadPixelFlag = new byte[] { 0, 1, 0, 0 },
		BadPixelMap = new uint[] { 0, 0, 2, 3 },
	};

	private static void AssertSameNuc(NormFile expected, NormFile actual)
	{
		Assert.Equal(expected.Gain, actual.Gain);
		Assert.Equal(expected.Offset, actual.Offset);
		Assert.Equal(expected.BadPixelFlag, actual.BadPixelFlag);
		Assert.Equal(expected.BadPixelMap, actual.BadPixelMap);
		Assert.Equal((expected.Width, expected.Height, expected.Preset), (actual.Width, actual.Height, actual.Preset));
	}

	/// <summary>
	/// Rewinds to the start before scanning; the fix flag starts false and its value afterwards is
	/// ignored.
	/// </summary>
	private static List<GalvefenFile.BlockHeader> Scan(Stream stream)
	{
		bool fix = false;
		stream.Position = 0;
		GalvefenFile.ScanGalvefenFile(stream, out List<GalvefenFile.BlockHeader> blocks, ref fix);
		return blocks;
	}

	[Fact]
	public void ContainerByPathGivesBackItsCalibrationAndCorrections()
	{
		string path = Path.GetTempFileName();
		CalFile cal = CalXml.Load(CalXml.File("", CalXml.Page(1, "0,0.01", points: CalXml.Point(true, 1000, 10))));
		GalvefenFile file = new GalvefenFile(path, FileAccess.Write);
		file.WriteCalibration(cal);
		file.WriteCorrection(Nuc(0));
		file.WriteCorrection(Nuc(1));
		file.Close();

		// Reopening in both modes checks that reading works with and without write access.
		foreach (FileAccess access in new[] { FileAccess.ReadWrite, FileAccess.Read })
		{
			file = new GalvefenFile(path, access);
			// Calibrations are compared through their saved XML text.
			Assert.Equal(cal.Save().ToString(), file.ReadCalibration().Save().ToString());
			AssertSameNuc(Nuc(0), file.ReadCorrection(0));
			AssertSameNuc(Nuc(1), file.ReadCorrection(1));
			// A preset that was never written reads as null rather than throwing.
			Assert.Null(file.ReadCorrection(2));
			file.Close();
		}

		// Each block's CRC is that of its data bytes.
		using (FileStream stream = File.OpenRead(path))
		{
			List<GalvefenFile.BlockHeader> blocks = Scan(stream);
			// One calibration block and two correction blocks.
			Assert.Equal(3, blocks.Count);
			foreach (GalvefenFile.BlockHeader block in blocks)
			{
				byte[] data = new byte[block.Size];
				stream.Position = (long)block.DataOffset;
				stream.ReadExactly(data);
				Assert.Equal(new Crc32().Update(data), block.Crc);
			}
		}
		// Runs only if every assertion above passed.
		File.Delete(path);
	}

	[Fact]
	public void EmptyStreamBecomesAContainer_AnotherStreamIsRefused()
	{
		MemoryStream stream = new MemoryStream();
		// An empty stream is turned into a container; the same stream is then rewound and
		// reopened.
		new GalvefenFile(stream).WriteCorrection(Nuc(3));
		stream.Position = 0;
		AssertSameNuc(Nuc(3), new GalvefenFile(stream).ReadCorrection(3));

		// A hundred zero bytes are not a container, and the message is compared exactly.
		Exception e = Assert.Throws<ApplicationException>(() => new GalvefenFile(new MemoryStream(new byte[100])));
		Assert.Equal("Not an Galvefen file.", e.Message);
	}

	[Fact]
	public void SecondBlockOfTheSameIdAndPresetIsRefused()
	{
		GalvefenFile file = new GalvefenFile(new MemoryStream());
		file.WriteCorrection(Nuc(0));

		// Same type id and preset as the block already written.
		Exception e = Assert.Throws<ApplicationException>(() => file.WriteCorrection(Nuc(0)));
		Assert.Equal("block already exists", e.Message);
	}

	/// <summary>
	/// Each block's preset equals its index, so layouts read p0, p1 and so on.
	/// </summary>
	private static GalvefenFile Blocks(MemoryStream stream, params int[] sizes)
	{
		GalvefenFile file = new GalvefenFile(stream);
		for (int i = 0; i < sizes.Length; i++)
			Add(file, (sbyte)i, sizes[i]);
		return file;
	}

	/// <summary>
	/// Block data is zero-filled and of the given size.
	/// </summary>
	private static void Add(GalvefenFile file, sbyte preset, int size) =>
		file.AddBlock(new GalvefenFile.BlockHeader { TypeId = DataBlock, Preset = preset }, new MemoryStream(new byte[size]));

	private static string Layout(MemoryStream stream)
	{
		List<GalvefenFile.BlockHeader> blocks = Scan(stream);
		// Every header is 77 bytes and every block ends where the next begins.
		Assert.Equal(77 + blocks.Sum(b => 77 + (long)b.Size), stream.Length);
		// The length check above counts one 77-byte header more than the blocks have; free blocks
		// print as "free", all others as p plus their preset, each followed by its data size.
		return string.Join(" ", blocks.Select(b => (b.TypeId == GalvefenFile.FreeBlockTypeId ? "free" : "p" + b.Preset) + ":" + b.Size));
	}

	/// <summary>
	/// Adjacent frees merge and absorb the header between them: freeing presets 1 and 2 gives 20 +
	/// 77 + 30 = 127, in either order, and freeing presets 1 to 3 gives 20 + 77 + 30 + 77 + 40 =
	/// 244; freeing the last block shrinks the stream instead of leaving a free block.
	/// </summary>
	[Theory]
	[InlineData(new[] { 1 }, "p0:10 free:20 p2:30 p3:40 p4:50")]
	[InlineData(new[] { 1, 2 }, "p0:10 free:127 p3:40 p4:50")]
	[InlineData(new[] { 2, 1 }, "p0:10 free:127 p3:40 p4:50")]
	[InlineData(new[] { 1, 3, 2 }, "p0:10 free:244 p4:50")]
	[InlineData(new[] { 4 }, "p0:10 p1:20 p2:30 p3:40")]
	public void FreeBlockFreesCoalescesAndTruncates(int[] freed, string layout)
	{
		MemoryStream stream = new MemoryStream();
		GalvefenFile file = Blocks(stream, 10, 20, 30, 40, 50);

		foreach (int preset in freed)
			file.FreeBlock(DataBlock, (sbyte)preset);

		Assert.Equal(layout, Layout(stream));
	}

	[Fact]
	public void AddBlockReusesAnExactFitAndSplitsALargerFreeBlock()
	{
		MemoryStream stream = new MemoryStream();
		// Freeing preset 1 leaves a free block of 200.
		GalvefenFile file = Blocks(stream, 10, 200, 30);
		file.FreeBlock(DataBlock, 1);

		// An exact fit takes over the free block whole.
		Add(file, 5, 200);
		Assert.Equal("p0:10 p5:200 p2:30", Layout(stream));

		file.FreeBlock(DataBlock, 5);
		// A block of 100 in 200 of free space splits it: 100 + 77 for the new header + 23 left
		// free.
		Add(file, 6, 100);
		Assert.Equal("p0:10 p6:100 free:23 p2:30", Layout(stream));

		// 40 does not fit in the 23 free bytes, so it is appended.
		Add(file, 7, 40);
		Assert.Equal("p0:10 p6:100 free:23 p2:30 p7:40", Layout(stream));
	}

	[Fact]
	public void OpenEndedLastBlockIsResolvedAndWrittenBackOnTheNextChange()
	{
		MemoryStream stream = new MemoryStream();
		Blocks(stream, 10, 20);
		// The size field is 65 bytes into the header; writing all ones makes the last block
		// open-ended.
		long sizeField = (long)Scan(stream)[1].HeaderOffset + 65;
		stream.Position = sizeField;
		new BinaryWriter(stream).Write(ulong.MaxValue);
		BinaryReader reader = new BinaryReader(stream);

		stream.Position = 0;
		GalvefenFile file = new GalvefenFile(stream);
		stream.Position = sizeField;
		// Opening the container does not rewrite the field.
		Assert.Equal(ulong.MaxValue, reader.ReadUInt64());

		// The next change writes back the resolved size of 20.
		Add(file, 2, 5);
		stream.Position = sizeField;
		Assert.Equal(20ul, reader.ReadUInt64());
		Assert.Equal("p0:10 p1:20 p2:5", Layout(stream));
	}
}
