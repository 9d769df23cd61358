using System;
using System.IO;
using System.Collections.Generic;
using Valvobex.GALVEFEN.Formats.Utilities;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;

namespace Valvobex.GALVEFEN.Formats
{
	/// <summary>
	/// The GalvefenFile class represents the file storage of GALVEFEN application.
	/// </summary>
	public class	GalvefenFile	
	{
		/// <summary>
		/// Fixed-layout header that prefixes every block; the serialized form is 32+16+4+1+8+4+8+4
		/// = 77 bytes, and every offset calculation in this file hard-codes that 77.
		/// </summary>
		public	class	BlockHeader
		{
			public	string		Name;			// (32) Short name for block
			public Guid			TypeId;			// (16) Identifies block type
			public UInt32		Version;		//  (4) Version num (16:16 format)
			public SByte		Preset;		//  (1) Preset index, -1 = not a preset block
			public UInt64		Frame;		//  (8) User defined, typically frame index
			public BlockFlags	Flags;		//  (4) Misc info; required, valid, compression
			public UInt64		Size;			//  (8) Block size after this header
			/// <summary>
			/// The CRC is taken over the data bytes only, never over the header.
			/// </summary>
			public UInt32		Crc;			//  (4) Crc value for block, if zero not computed

			//	Location of the block in the stream.
			public UInt64		HeaderOffset;
			/// <summary>
			/// DataOffset is always HeaderOffset + 77 for headers read or built here, so the data
			/// follows its header with no gap.
			/// </summary>
			public UInt64		DataOffset;

			///	Written header is 77 bytes in total.

			public BlockHeader()
			{
				Name = string.Empty;
				// A fresh header is a free block by default; callers must overwrite TypeId to make
				// it a real block.
				TypeId = FreeBlockTypeId;
				Version = 0;
				Preset = -1;
				// UInt64.MaxValue in Frame marks "no frame"; FreeBlock resets freed blocks to this
				// same value.
				Frame = UInt64.MaxValue;
				Flags = BlockFlags.None;
				Size = 0;
				Crc = 0;
				HeaderOffset = 0;
				DataOffset = 77;
			}
		}


		/// <summary>
		/// These ids are assigned in the static constructor, so they are valid before any instance
		/// or static member is used.
		/// </summary>
		public	static	Guid		FileBlockTypeId;
		public	static	Guid		RCalBlockTypeId;
		public	static	Guid		CorrectionBlockTypeId;
		/// <summary>
		/// A free block is recognized only by this all-zero TypeId, in scans, allocation and
		/// coalescing alike.
		/// </summary>
		public	static	Guid		FreeBlockTypeId;

		/// <summary>
		/// public property FileBlockHeader defines the header for the GalvefenFile itself
		/// </summary>
		public	static	BlockHeader		FileBlockHeader
		{
			// Returns a new instance on every access, so callers may modify it without affecting
			// later reads.
			get
			{
				BlockHeader		header;

				header = new BlockHeader();
				header.HeaderOffset = 0;
				// ScanGalvefenFile compares against this exact string; changing it makes previously
				// written files unreadable.
				header.Name = "VALVOBEX GALVEFEN-US File";
				header.TypeId = FileBlockTypeId;
				header.Version = 0x1000;
				header.Preset = -1;
				header.Frame = UInt64.MaxValue;
				header.Flags = BlockFlags.None;
				header.Size = 0;
				header.Crc = 0;
				header.DataOffset = 77;
				return(header);
			}
		}

		//-----
		// Instance variables
		//-----

		private List<BlockHeader>		mBlocks = null;
		private	Stream						mStream = null;
		/// <summary>
		/// Set when the last block's size was derived from the stream length instead of being read
		/// from its header; the corrected size is written back before the next layout change.
		/// </summary>
		private	Boolean						mFixLastBlockSize = false;

		//	This allows to determine (in Close) whether we own
		//	the stream (have to close stream) or caller owns it.

		private	Boolean						mOwnStream = false;


		/// <summary>
		/// Create a new GalvefenFile by opening (or creating) specified file
		/// </summary>
		/// <param name="fname">indicates the stings path+Name of new GalvefenFile</param>
		/// <param name="access">Read/Write/Etc file operation to perform on GalvefenFile</param>
		public GalvefenFile(String fname, FileAccess access)
		{
			// The file is always owned here, so Close disposes it.
			Open(fname, access);
		}


		/// <summary>
		/// Create a new GalvefenFile by initializing Stream
		/// </summary>
		/// <param name="stream">indicates a Stream of new GalvefenFile</param>
		public GalvefenFile( Stream stream )
		{
			// The caller keeps ownership of this stream: mOwnStream stays false, so Close leaves
			// it open.
			mStream = stream;

			//	This means the stream was opened for Create/Write access
			//	... write the FileBlockHeader to the file
			if (mStream.Length == 0)
			{
				// An empty stream becomes a valid file holding just the file header. Without this,
				// the scan below would throw "Not an Galvefen file".
				WriteBlockHeader(mStream, FileBlockHeader);
				// Rewinding is required because the scan reads the first header from the current
				// position.
				mStream.Position = 0;
			}

			//	Scan file to get all blocks
				ScanGalvefenFile(mStream, out mBlocks, ref mFixLastBlockSize);
		}


		/// <summary>
		/// Create a new empty GalvefenFile
		/// </summary>
		public GalvefenFile()
		{
		}


		/// <summary>
		/// Open an existing GalvefenFile/Stream from the beginning
		/// </summary>
		/// <param name="fname">indicates Name of the source(TokenStream/Stream)/Destination(TokenStream/GalvefenFile) being opened</param>
		/// <param name="access">Read/Write/Etc access to GalvefenFile</param>
		public void Open(String fname, FileAccess access)
		{
			//	Close any stream that is already open
			Close();

			//	Open the file
			if (access == FileAccess.Write)
			{
				// FileMode.Create truncates any existing file, so opening for Write always starts
				// an empty container. It is opened for reading too, since the scan and AddBlock read it.
				mStream = new FileStream(fname, FileMode.Create, FileAccess.ReadWrite);

				// The file header must exist before scanning, or the scan rejects the new file.
				WriteBlockHeader(mStream, FileBlockHeader);
				mStream.Position = 0;
			}
			else
			{
				// ReadWrite access opens an existing file in place and never creates one.
				mStream = new FileStream(fname, FileMode.Open, access);
			}

			// Set only after the stream opened successfully, so Close never disposes a stream that
			// was never assigned.
			mOwnStream = true;

			//	Scan file to get all blocks first time; a file that isn't a container is closed again.
			try
			{
				ScanGalvefenFile(mStream, out mBlocks, ref mFixLastBlockSize);
			}
			catch
			{
				Close();
				throw;
			}
		}


		/// <summary>
		/// Close any stream that has associated with a stream and clears any structure containing GalvefenFile data.
		/// </summary>
		public void Close()
		{
			//	If we own stream then close it.
			if (mOwnStream)
				mStream?.Close();

			// Clearing the references makes later block operations fail rather than touch a closed
			// stream.
			mStream = null;
			mOwnStream = false;

			mFixLastBlockSize = false;

			mBlocks = null;
		}
			


		
		/// <summary>
		/// Reads one header from current position of Stream as a BlockHeader structure.
		/// </summary>
		/// <param name="stream">indicates the Stream(Source) with an open connection, the file may contain multiple headers and this read a single header </param> 
		/// <returns>The BlockHeader structure that is read</returns>
		public	static	BlockHeader		ReadBlockHeader(Stream stream)
		{
			// The reader is deliberately not disposed, since disposing a BinaryReader would close
			// the underlying stream.
			var	reader = new BinaryReader(stream);

			//	Read one BlockHeader at the current position
			BlockHeader		header;
			
			{
				// Field order must mirror WriteBlockHeader exactly, byte for byte.
				header = new BlockHeader
				{
					HeaderOffset = (UInt64)reader.BaseStream.Position,
					Name = IOUtil.ReadFixedString(reader, 32),
					TypeId = IOUtil.ReadGuid(reader),
					Version = reader.ReadUInt32(),
					Preset = (SByte)reader.ReadByte(),
					Frame = (UInt64)reader.ReadInt64(),
					Flags = (BlockFlags)reader.ReadUInt32(),
					Size = (UInt64)reader.ReadInt64(),
					Crc = reader.ReadUInt32(),
					DataOffset = (UInt64)reader.BaseStream.Position
				};
			}
			return(header);
		}


		/// <summary>
		/// Writes the BlockHeader structure argument 'header' to the current stream at current header position
		/// </summary>
		/// <param name="stream">indicates the Stream(Destination) with an open connection</param>
		/// <param name="header">indicates the BlockHeader structure being written to the Stream</param>
		public	static	void		WriteBlockHeader(Stream stream, BlockHeader header)
		{
			// Not disposed, so the caller's stream stays open. Writes go to the current position,
			// so callers set Position first.
			var	writer = new BinaryWriter(stream);

			// Names longer than 32 UTF-8 bytes are truncated; shorter ones are zero-padded.
			IOUtil.WriteFixedString(writer, header.Name, 32);
			IOUtil.WriteGuid(writer, header.TypeId);
			writer.Write(header.Version);
			writer.Write(header.Preset);
			writer.Write(header.Frame);
			writer.Write((UInt32)header.Flags);
			// UInt64.MaxValue written here means "size unknown, runs to end of stream", which the
			// scan resolves.
			writer.Write(header.Size);
			writer.Write(header.Crc);
		}
		

		/// <summary>
		/// Determines block headers consisting of list header string name,and guid in the GalvefenFile being scanned
		/// based on arguments(stream,fixLastBlockSize)
		/// </summary>
		/// <param name="stream">indicates the Stream(Source/Destination) with an open connection</param>
		/// <param name="blocks">indicates a structure containing the block headers being read</param>
		/// <param name="fixLastBlockSize">set when the size of the last block had to be computed
		///    from the end of the stream</param>
		public	static	void		ScanGalvefenFile(Stream stream, out List<BlockHeader> blocks, ref Boolean fixLastBlockSize)
		{
			// The file header itself is validated but never added to blocks, so block indices
			// start at the first real block.
			blocks = new List<BlockHeader>();
			fixLastBlockSize = false;

			//	Read first BlockHeader
			BlockHeader		header;
			
			header = ReadBlockHeader(stream);
			// Only the name and type id are checked; the version is ignored.
			if (	( header.Name.CompareTo("VALVOBEX GALVEFEN-US File") != 0 )
				||	( header.TypeId != FileBlockTypeId ) )
				throw new ApplicationException("Not an Galvefen file.");

			//	Check the file to ensure all headers are present scanning upto the end of the file.
			if (stream.Position < stream.Length)
			{
				//	Read  BlockHeaders after the initial first BlockHeader
				do
				{
					header = ReadBlockHeader(stream);
					// Only the last block can use an open-ended size, because its size is taken as
					// the rest of the stream.
					if (header.Size == UInt64.MaxValue)
					{
						// Example: a 1000-byte stream with DataOffset 500 gives Size 500.
						header.Size = (UInt64)stream.Length - header.DataOffset;
						fixLastBlockSize = true;
					}
					else if (	( header.DataOffset > (UInt64)stream.Length )
							||	( header.Size > (UInt64)stream.Length - header.DataOffset ) )
						throw new ApplicationException("Not an Galvefen file.");
					// blocks follows file order; FreeBlock relies on neighbours in the list being
					// neighbours on disk.
					blocks.Add(header);
					// Skips the data so the next read lands on the next header. A size running
					// past the end ends the loop because Position >= Length.
					stream.Seek((Int64)header.Size, SeekOrigin.Current);
				}
				while (stream.Position < stream.Length);
			}
		}
		


		/// <summary>
		/// Reads a CalFile from the current RCalBlockType file using BoundedStream and calibration file from CalFile
		/// </summary>
		/// <returns>The calibration read from the file</returns>
		public	CalFile		ReadCalibration()
		{
			// Returns null when no calibration block is present.
			Int32	idx;

			//	Find RCal block
			idx = FindBlock(RCalBlockTypeId, -1);
			if (idx == -1)
				return(null);

			//	Read calibration file
			BoundedStream		bstream;
			CalFile				calFile;
			
			// The bounded view confines CalFile.Load to this block's bytes, whatever it reads.
			bstream = new BoundedStream(mStream, (Int64)(mBlocks[idx].DataOffset), (Int64)(mBlocks[idx].Size));
			calFile = new CalFile();
			calFile.Load(bstream);

			return(calFile);
		}


		/// <summary>
		/// Reads a nucFile from the current CorrectionBlockType file using BoundedStream and composition file from NormFile
		/// </summary>
		/// <param name="preset">determines the size of arrays that are allocated and the size of the files created and read</param>
		/// <returns>The nucfile read from the file</returns>
		public	NormFile	ReadCorrection(Byte preset)
		{
			Int32	idx;

			//	Find PresetN block
			idx = FindBlock(CorrectionBlockTypeId, (SByte)preset);
			if (idx == -1)
				return(null);

			//	Read composition file
			var	bstream = new BoundedStream(mStream, (Int64)(mBlocks[idx].DataOffset), (Int64)(mBlocks[idx].Size));
			var	nucFile = new NormFile();
			var	reader = new BinaryReader(bstream);

			// Skips the header-length and version words that WriteCorrection emits.
			reader.ReadUInt32();
			reader.ReadUInt32();

			// Width and height are truncated to 16 bits.
			nucFile.Width = (UInt16)(reader.ReadUInt32());
			nucFile.Height = (UInt16)(reader.ReadUInt32());

			// The pixel count fits in 32 bits, since 65535 * 65535 stays below UInt32.MaxValue.
			// The byte counts are widened to Int64 so that multiplying by 4 cannot overflow.
			UInt32	pixelCount = ((UInt32)(nucFile.Width) * (UInt32)(nucFile.Height));

			// One flag byte plus 15 padding bytes end the 32-byte correction header: 4+4+4+4+1+15
			// = 32.
			Byte	flags = reader.ReadByte();
			reader.BaseStream.Seek(15, SeekOrigin.Current);

			// Sections appear in a fixed order (gain, offset, bad pixels) and only when their flag
			// is set, so a missing section shifts the ones after it.
			if ((flags & 0x01) != 0)
			{
				nucFile.Gain = ArrayConverter.ToSingle(ReadAvailableBytes(reader, (Int64)pixelCount * 4));
			}

			if ((flags & 0x02) != 0)
			{
				nucFile.Offset = ArrayConverter.ToInt16(ReadAvailableBytes(reader, (Int64)pixelCount * 2));
			}

			if ((flags & 0x04) != 0)
			{
				// Both bad-pixel arrays share flag bit 0x04, so they are always read together.
				nucFile.BadPixelFlag = ReadAvailableBytes(reader, (Int64)pixelCount);
				nucFile.BadPixelMap = ArrayConverter.ToUInt32(ReadAvailableBytes(reader, (Int64)pixelCount * 4));
			}

			nucFile.Preset = preset;
			return(nucFile);
		}


		//	Reads up to count bytes, limited to what is left in the reader's stream.
		private	static	Byte[]		ReadAvailableBytes(BinaryReader reader, Int64 count)
		{
			// A truncated block yields short arrays rather than an exception; the count is clamped
			// to between 0 and the bytes remaining.
			Int64	available = reader.BaseStream.Length - reader.BaseStream.Position;
			return(reader.ReadBytes((Int32)Math.Max(0, Math.Min(count, available))));
		}


		/// <summary>
		/// Writes a composition file to a memoryStream using BinaryWriter Class, initializes BlockHeader structure object an call AddBlock function
		/// to insert compostion file into file block.
		/// </summary>
		/// <param name="cal">indicates the RCAl(composition file) that has been made</param>
		public	void		WriteCalibration(CalFile cal)
		{
			// Data is staged in memory so that its length is known before free space is allocated.
			var			stream = new MemoryStream();
			var			header = new BlockHeader();

			header.Flags = BlockFlags.Valid;
			header.TypeId = RCalBlockTypeId;
			header.Name = "RCal";
			header.Version = 0x10000;

			cal.Save(stream, CalFileFormat.Binary);
			// Throws if a calibration block already exists; call FreeBlock first to replace it.
			AddBlock(header, stream);
		}


		/// <summary>
		/// Writes a normFile(composition file) to a memoryStream using BinaryWriter Class, initializes BlockHeader structure object and calls AddBlock function
		/// to insert compostionfile into file block.
		/// </summary>
		/// <param name="nuc">indicates the nuc(composition file) that has been made</param>
		public	void		WriteCorrection(NormFile nuc)
		{
			var	stream = new MemoryStream();
			var	header = new BlockHeader();
			var	writer = new BinaryWriter(stream);

			header.Flags = BlockFlags.Valid;
			header.TypeId = CorrectionBlockTypeId;
			header.Name = "Correction";
			header.Version = 0x10000;
			header.Preset = (SByte)nuc.Preset;

			//	Write header
			writer.Write((UInt32)32);
			// 0x10000 is 1.0 in 16:16 format.
			writer.Write(header.Version);
			writer.Write((UInt32)nuc.Width);
			writer.Write((UInt32)nuc.Height);

			//	Check which corrections are present and set flags accordingly
			UInt32	flags = 0;

			// Bits 0x01, 0x02 and 0x04 must match the tests in ReadCorrection.
			flags |= (nuc.Gain != null)			? (UInt32)0x01 : 0;
			flags |= (nuc.Offset != null)		? (UInt32)0x02 : 0;
			flags |= (nuc.BadPixelFlag != null)	? (UInt32)0x04 : 0;

			writer.Write((Byte)flags);
			IOUtil.WriteZeros(writer, 15);

			//	Write data
			if (nuc.Gain != null)
			{
				IOUtil.WriteSingles(writer, nuc.Gain);
			}
			if ((flags & 0x02) != 0)
			{
				IOUtil.WriteInt16s(writer, nuc.Offset);
			}
			// The bit is set only when BadPixelFlag is non-null. If BadPixelMap is null, the block
			// is shorter than the reader expects, and the reader returns a short map.
			if ((flags & 0x04) != 0)
			{
				if (nuc.BadPixelFlag != null)
				{
					writer.Write(nuc.BadPixelFlag);
				}
				if (nuc.BadPixelMap != null)
				{
					IOUtil.WriteUInt32s(writer, nuc.BadPixelMap);
				}
			}
			AddBlock(header, stream);
		}


		/// <summary>
		/// Finds a type of block in the file based upon id and preset arguments 
		/// </summary>
		/// <param name="id">determines Guid of the BlockHeader</param>
		/// <param name="preset">indicates the preset of the block</param>
		/// <returns>Index of the block type</returns>
		public	Int32		FindBlock(Guid id, SByte preset)
		{
			// The first match wins; AddBlock's duplicate check keeps each id/preset pair unique.
			for (Int32 i = 0; i < mBlocks.Count; i++)
			{
				if (	(mBlocks[i].TypeId == id)
					&&	(mBlocks[i].Preset == preset) )
					return(i);
			}
			return(-1);
		}

	
		/// <summary>
		/// Finds a block of a certain type and size and adds a new block to GalvefenFile (mBlocks) 
		/// and Stream(file).
		/// </summary>
		/// <param name="header">header contains the Guid of the new block being added
		///          header also contains information about the block's preset and offset in the file
		///          header also may contain its size which is read later</param>
		/// <param name="data">size of data is calculated to compare with the free block</param>
		public	void		AddBlock(BlockHeader header, Stream data)
		{
			//	Don't allow adding a block if it already exists
			//	... this prevents multiple maps etc.
			if (FindBlock(header.TypeId, header.Preset) != -1)
				throw new ApplicationException("block already exists");

			//	Make sure the last block has its proper size.
			FixLastBlockSize();

			//	Prepare to write to file
			Byte[]		buffer = new Byte[4096];
			Int32		itemsRead;
			Int32		blockIdx;
			BlockHeader	freeHeader;
			var			crc = new Crc32();

			//	Required for all blocks written by this function
			header.Size = (UInt64)data.Length;
			// Every block written here carries a CRC, even an empty one.
			header.Flags |= BlockFlags.HasCRC;

			//	Find a free block large enough to hold data
			for (blockIdx = 0; blockIdx < mBlocks.Count; blockIdx++)
			{
				if (mBlocks[blockIdx].TypeId == FreeBlockTypeId)
				{
					//	Exact match?
					//	... if so, reuse header
					if ((Int64)(mBlocks[blockIdx].Size) == data.Length)
					{
						//	This is an exact match ...
						header.DataOffset = mBlocks[blockIdx].DataOffset;
						header.HeaderOffset = mBlocks[blockIdx].HeaderOffset;
						// Data is written before the header, so an interrupted write leaves the
						// old free header in place.
						mStream.Position = (Int64)(header.DataOffset);

						//	Write the data ...
						data.Position = 0;
						itemsRead = data.Read(buffer, 0, 4096);
						if (itemsRead != 0)
						{
							do
							{
								crc.Update(buffer, 0, itemsRead);
								mStream.Write(buffer, 0, itemsRead);
								itemsRead = data.Read(buffer, 0, 4096);
							}
							while (itemsRead != 0);
						}

						//	Write the header ..
						header.Crc = crc.Value;
						mStream.Position = (Int64)(header.HeaderOffset);
						WriteBlockHeader(mStream, header);
						mBlocks[blockIdx] = header;
						break;
					}

					//	Free block is larger than header + data
					//	... split it, the remainder becomes a trailing free block
					if (mBlocks[blockIdx].Size > (UInt64)(data.Length + 77))
					{
						UInt64		unusedSize;

						//	This is a reuse, but the free block must be split
						{
							//	Size left for the trailing free block
							unusedSize = mBlocks[blockIdx].Size
								- (77 + unchecked((UInt64)(data.Length)));

							//	Reset header to reuse block
							header.DataOffset = mBlocks[blockIdx].DataOffset;
							header.HeaderOffset = mBlocks[blockIdx].HeaderOffset;
							mStream.Position = (Int64)(header.DataOffset);

							//	Write the data ..
							data.Position = 0;
							itemsRead = data.Read(buffer, 0, 4096);
							if (itemsRead != 0)
							{
								do
								{
									crc.Update(buffer, 0, itemsRead);
									mStream.Write(buffer, 0, itemsRead);
									itemsRead = data.Read(buffer, 0, 4096);
								}
								while (itemsRead != 0);
							}

							//	Write the header ..
							header.Crc = crc.Value;
							mStream.Position = (Int64)(header.HeaderOffset);
							WriteBlockHeader(mStream, header);

							//	Replace the free block with the new block
							mBlocks.RemoveAt(blockIdx);
							mBlocks.Insert(blockIdx, header);

							//	Compute header for trailing free block
							freeHeader = new BlockHeader();
							// The trailing free header begins immediately after the new block's
							// data.
							freeHeader.HeaderOffset = mBlocks[blockIdx].DataOffset + mBlocks[blockIdx].Size;
							freeHeader.DataOffset = freeHeader.HeaderOffset + 77;
							freeHeader.Size = unusedSize;

							//	Write new free block header
							mStream.Position = (Int64)(freeHeader.HeaderOffset);
							WriteBlockHeader(mStream, freeHeader);

							//	Add header to mBlocks
							mBlocks.Insert(blockIdx + 1, freeHeader);
							break;
						}
					}
				}
			}
			
			//	If no existing free block fits the data it is
			//	appended to the end of the GalvefenFile (mStream).

			//	Append block to end of file.
			if (blockIdx >= mBlocks.Count)
			{
				//	Set where we've been writing
				header.HeaderOffset = (UInt64)(mStream.Length);
				// Appending at the stream's length keeps the last block's data running exactly to
				// the end of the file.
				header.DataOffset = header.HeaderOffset + 77;

				//	Write the data ..
				mStream.Position = (Int64)(header.DataOffset);

				data.Position = 0;
				itemsRead = data.Read(buffer, 0, 4096);
				if (itemsRead != 0)
				{
					do
					{
						crc.Update(buffer, 0, itemsRead);
						mStream.Write(buffer, 0, itemsRead);
						itemsRead = data.Read(buffer, 0, 4096);
					}
					while (itemsRead != 0);
				}

				//	Write the header ..
				header.Crc = crc.Value;
				mStream.Position = (Int64)(header.HeaderOffset);
				WriteBlockHeader(mStream, header);
				mBlocks.Add(header);

				//	Block size is already fixed
				mFixLastBlockSize = false;
			}

		}


		/// <summary>
		/// Ensures the blockheader of the free blocks are contiguous after a use, eliminating fragmentation of memory
		/// dedicated for the GalvefenFile. In addition, shortens the size of the file if the free block being freed
		/// is at the end of the GalvefenFile.
		/// </summary>
		/// <param name="id">indicates the GUID of the block to convert to a free block</param>
		/// <param name="preset">indicates the prest of the block to convert to a free block</param>
		public	void		FreeBlock(Guid id, SByte preset)
		{
			// Does nothing when the block is absent.
			Int32 i = FindBlock(id, preset);
			
			//	Make sure a block of given id and preset exists
			if (i != -1)
			{
				//	Make sure the last block has its proper size.
				FixLastBlockSize();

				// Merges keep the list free of adjacent free blocks. Each merged size runs from
				// the first free block's data to the end of the last, and the absorbed headers
				// become part of the free data.
				if (i != 0 && mBlocks[i - 1].TypeId == FreeBlockTypeId)
				{
					if (i < (mBlocks.Count - 1))
					{
						Int32 j = i + 1;
						if (mBlocks[j].TypeId == FreeBlockTypeId)
						{
							//	Coalesce all three free blocks
							mBlocks[i - 1].Size = mBlocks[j].Size + (mBlocks[j].DataOffset - mBlocks[i - 1].DataOffset);

							mBlocks.RemoveAt(j);
							// Removing j before i keeps i at the correct index.
							mBlocks.RemoveAt(i);

							mStream.Position = (Int64)(mBlocks[i - 1].HeaderOffset);
							WriteBlockHeader(mStream, mBlocks[i - 1]);

							return;
						}
					}

					//	Coalesce the current and previous free block
					mBlocks[i - 1].Size = mBlocks[i].Size + (mBlocks[i].DataOffset - mBlocks[i-1].DataOffset);

					mBlocks.RemoveAt(i);

					mStream.Position = (Int64)(mBlocks[i-1].HeaderOffset);
					WriteBlockHeader(mStream, mBlocks[i-1]);
				}
				else
				{
					if (i < (mBlocks.Count - 1))
					{
						Int32 j = i + 1;
						if (mBlocks[j].TypeId == FreeBlockTypeId)
						{
							//	Coalesce the current and subsequent free block
							//	Adjust size in new free block
							//	... flags set to zero
							mBlocks[i].Size = mBlocks[j].Size + (mBlocks[j].DataOffset - mBlocks[i].DataOffset);
							mBlocks[i].Flags = BlockFlags.None;
							mBlocks[i].TypeId = FreeBlockTypeId;
							mBlocks[i].Name = String.Empty;
							mBlocks[i].Version = 0;
							mBlocks[i].Preset = -1;
							mBlocks[i].Frame = UInt64.MaxValue;
							mBlocks[i].Crc = 0;

							mBlocks.RemoveAt(j);

							mStream.Position = (Int64)(mBlocks[i].HeaderOffset);
							WriteBlockHeader(mStream, mBlocks[i]);

							return;

						}
					}

					//  If the only thing being freed is at the end of the GALVEFEN file.
					if (i == (mBlocks.Count - 1))
					{
						mStream.SetLength((Int64)mBlocks[i].HeaderOffset);
						mBlocks.RemoveAt(i);
					}
						
					else
						//	Just change this block to be free
						//	... flags set to zero
					{
						mBlocks[i].Flags = BlockFlags.None;
						mBlocks[i].TypeId = FreeBlockTypeId;
						mBlocks[i].Name = String.Empty;
						mBlocks[i].Version = 0;
						mBlocks[i].Preset = -1;
						mBlocks[i].Frame = UInt64.MaxValue;
						mBlocks[i].Crc = 0;

						mStream.Position = (Int64)(mBlocks[i].HeaderOffset);
						WriteBlockHeader(mStream, mBlocks[i]);
					}
				}
			}
		}


		/// <summary>
		/// Writes the computed size of the last block back to its header, if needed.
		/// </summary>
		public	void		FixLastBlockSize()
		{
			if (mFixLastBlockSize)
			{
				// Rewrites the header of the last block, which holds the size computed by
				// ScanGalvefenFile.
				mStream.Position = (Int64)(mBlocks[mBlocks.Count - 1].HeaderOffset);
				WriteBlockHeader(mStream, mBlocks[mBlocks.Count - 1]);
				mFixLastBlockSize = false;
			}
		}


		//	Flags enum that maps to one value in the block header
		[Flags]
		public	enum BlockFlags : UInt32
		{
			/// <summary>
			/// BlockFlags is NULL
			/// </summary>
			None = 0,
			/// <summary>
			/// BlockHeader is valid
			/// </summary>
			Valid = 1,
			/// <summary>
			/// Header has a CRC value and it is valid.
			/// </summary>
			HasCRC = 2
		}


		static GalvefenFile()
		{

			//	Define Guids
			FileBlockTypeId = new Guid("{9C3C13F6-1A10-49C5-86C9-ACF8A928DCC6}");
			RCalBlockTypeId = new Guid("{E5D7371A-BD64-448F-8240-6FDFA6FC0110}");
			CorrectionBlockTypeId = new Guid("{4AD3EFCE-D157-4203-BFC2-3979EE047FE4}");
			FreeBlockTypeId = Guid.Empty;
		}
	}
}
