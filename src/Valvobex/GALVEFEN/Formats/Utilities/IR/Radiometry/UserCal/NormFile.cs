/*
 * Holds per-pixel correction tables for an image of Width by Height pixels: a float gain, a short
 * offset, a byte bad-pixel flag and an index map for replacing bad pixels. The tables are either
 * built from averaged frames by OnePointNUC, TwoPointNUC or BadPixelDetection, or read by Load
 * from up to three header-prefixed streams. Save writes each present table to its own in-memory
 * stream, with header type code 0 for gain, 1 for offset and 2 for bad pixels. The instance NUC
 * and detection methods then call SetupBadPixelMap, so Width and Height must fit the table lengths
 * before those calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal
{
    public class NormFile
    {
        /// <summary>
        /// One float per pixel in row-major order; TwoPointNUC sets it to the reciprocal of each
        /// pixel's relative response.
        /// </summary>
        public float[] Gain;
        /// <summary>
        /// One short per pixel; the NUC methods store the amount that moves each pixel toward the
        /// frame mean.
        /// </summary>
        public short[] Offset;
        /// <summary>
        /// One byte per pixel: 1 marks a bad pixel, and 0 marks a good one that SetupBadPixelMap
        /// may use as a replacement.
        /// </summary>
        public byte[] BadPixelFlag;
        /// <summary>
        /// One index per pixel, built by SetupBadPixelMap or read by Load; good pixels map to their
        /// own index.
        /// </summary>
        public uint[] BadPixelMap;
        public ushort Width;
        public ushort Height;
        public ushort Preset;

        /// <summary>
        /// True when any of gain, offset or flags is loaded; BadPixelMap is not considered. The
        /// non-short-circuit &amp; gives the same result as &amp;&amp; here, and U1 marshals the
        /// bool as one byte.
        /// </summary>
        public bool HasTables
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return !(Gain == null & Offset == null & BadPixelFlag == null);
            }
        }

        /// <summary>
        /// Always throws; use the parameterless constructor and the three-stream Load instead.
        /// </summary>
        public NormFile(Stream stream)
        {
            throw new NotSupportedException("Function no longer supported.");
        }

        public NormFile(string fname)
        {
            throw new NotSupportedException("Function no longer supported.");
        }

        public NormFile()
        {
        }

        /// <summary>
        /// Reads each non-null stream's header and keeps that stream's table only when the type
        /// code fits its role: 0 for gain, 1 for offset, 2 for bad pixels. A null or mismatched
        /// stream leaves its table null. All fields are replaced at the end, so tables loaded
        /// earlier are dropped. Width, Height and Preset come from the last stream that matched,
        /// and become 0 if none did.
        /// </summary>
        public void Load(Stream gainStream, Stream offsetStream, Stream badPixelStream)
        {
            ushort a_Preset = 0, a_Height = 0, a_Width = 0;
            uint[] arrBadMap; //Index to good pixel for each bad pixel, could be used for replacement
            byte[] arrBadFlags = null;
            short[] arrOffset = null;
            arrBadFlags = null;
            arrBadMap = null;
            NormFileHeader header;
            float[] arrGain = null;

            // if gainStream is non-null, read in the file header
            if (gainStream != null)
            { 
                NormFileHeader normHeader;
                Module1.ReadNormFileHeader(gainStream, out normHeader);
                switch (normHeader.fileType)
                {
                    case 0:
                        {
                            a_Width = normHeader.width;
                            a_Height = normHeader.height;
                            a_Preset = normHeader.preset;
                            // The count passed is the header's width times height, e.g. 320 by 240
                            // gives 76800 values.
                            arrGain = IOUtil.ReadSingles(new BinaryReader(gainStream), normHeader.height * normHeader.width);
                            break;
                        }
                }
            }

            if (offsetStream != null)
            {
                Module1.ReadNormFileHeader(offsetStream, out header);
                if (header.fileType == 1)
                {
                    a_Width = header.width;
                    a_Height = header.height;
                    a_Preset = header.preset;
                    arrOffset = IOUtil.ReadInt16s(new BinaryReader(offsetStream), header.height * header.width);
                }
            }

            if (badPixelStream != null)
            {
                Module1.ReadNormFileHeader(badPixelStream, out header);
                BinaryReader BadPixelStream;
                if (header.fileType == 2)
                {
                    BadPixelStream = new BinaryReader(badPixelStream);
                    a_Width = header.width;
                    a_Height = header.height;
                    a_Preset = header.preset;
                    // The bad-pixel stream carries the flag bytes first, then one uint32 map entry
                    // per pixel; Save writes them in the same order.
                    arrBadFlags = BadPixelStream.ReadBytes(a_Height * a_Width);
                    arrBadMap = IOUtil.ReadUInt32s(BadPixelStream, header.height * header.width);
                }
            }
        
            Gain = arrGain;
            Offset = arrOffset;
            BadPixelFlag = arrBadFlags;
            BadPixelMap = arrBadMap;
            this.Width = a_Width;
            this.Height = a_Height;
            this.Preset = a_Preset;
        }

        public void Load(Stream stream)
        {
            throw new NotSupportedException("Function no longer supported.");
        }

        public void Load(string fname)
        {
            throw new NotSupportedException("Function no longer supported.");
        }

        /// <summary>
        /// For each non-null table, creates a fresh MemoryStream, writes a header with that table's
        /// type code and the current Width, Height and Preset, then writes the values. It rewinds
        /// the stream to position 0 so the caller can read it at once. Streams for null tables stay
        /// null. BinaryWriter writes little-endian: 4 bytes per gain, 2 per offset and 1 per flag.
        /// </summary>
        public void Save(out Stream gainStream, out Stream offsetStream, out Stream badPixelStream)
        {
            gainStream = null;
            offsetStream = null;
            badPixelStream = null;

            NormFileHeader hdr = new NormFileHeader();
            if ((Gain != null))
            {
                Module1.NewNormFileHeader(out hdr, 0, this.Width, this.Height, this.Preset);

                MemoryStream gainMemory = new MemoryStream();
                gainStream = gainMemory;
 
                Module1.WriteNormFileHeader(gainMemory, hdr);

                BinaryWriter arrWriter = new BinaryWriter(gainStream);
                // Writes Gain[0] through Gain[Length - 1]; the upfront check skips the loop for an
                // empty array, leaving only the header.
                int cnt = 0;
                int lastIndex = (Gain.Length - 1);
                if (cnt <= lastIndex)
                {
                    while (true)
                    {
                        arrWriter.Write(Gain[cnt]);
                        if (cnt == lastIndex)
                        {
                            break;
                        } else
                        {
                            cnt = checked(cnt + 1);
                        }
                    }
                }
                    gainStream.Position = 0;
            }

            if ((Offset != null))
            {
                Module1.NewNormFileHeader(out hdr, 1, this.Width, this.Height, this.Preset);
                
                MemoryStream offsetMemory = new MemoryStream();
                offsetStream = offsetMemory;

                Module1.WriteNormFileHeader(offsetMemory, hdr);

                BinaryWriter bw = new BinaryWriter(offsetStream);
                int i = 0;
                int loopTo = (Offset.Length - 1);
                if (i <= loopTo)
                {
                    while (true)
                    {
                        bw.Write(Offset[i]);
                        if (i == loopTo)
                            break;
                        else
                            i = checked(i + 1);
                    }
                }
                
                offsetStream.Position = 0;
            }

            if ((BadPixelFlag != null))
            {
                Module1.NewNormFileHeader(out hdr, 2, this.Width, this.Height, this.Preset);

                MemoryStream badPixelMemory = new MemoryStream();
                badPixelStream = badPixelMemory;

                Module1.WriteNormFileHeader(badPixelMemory, hdr);
               
                BinaryWriter badPixelWriter = new BinaryWriter(badPixelStream);
                int i = 0;
                int loopTo = (BadPixelFlag.Length - 1);
                if (i <= loopTo)
                {
                    while (true)
                    {
                        badPixelWriter.Write(BadPixelFlag[i]);
                        if (i == loopTo)
                            break;
                        else
                            i = checked(i + 1);
                    }
                }

                // The map follows the flags in the same stream, so BadPixelMap must be set
                // whenever BadPixelFlag is.
                int j = 0;
                int loopTo1 = (BadPixelMap.Length - 1);
                if (j <= loopTo1)
                {
                    while (true)
                    {
                        badPixelWriter.Write(BadPixelMap[j]);
                        if (j == loopTo1)
                            break;
                        else
                            j = checked(j + 1);
                    }
                }

                badPixelStream.Position = 0;
            }
        }

        /// <summary>
        /// Throws when any table is present; with no tables it returns without writing anything.
        /// </summary>
        public void Save(Stream stream)
        {
            if ((Gain != null) || (Offset != null) || (BadPixelFlag != null))
            {
                throw new NotSupportedException("Function no longer supported.");
            }
        }

        /// <summary>
        /// Creates or truncates the file before Save runs, and closes it in finally whether Save
        /// returns or throws.
        /// </summary>
        public void Save(string fname)
        {
            Stream stream = new FileStream(fname, FileMode.Create);
            try
            {
                Save(stream);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Builds a map in which each good pixel points to itself and each pixel flagged 1 points
        /// to a nearby pixel flagged 0. The search tries the direct neighbours up, left, down and
        /// right first. Next come the diagonals up-left, up-right, down-left and down-right, then
        /// square rings of growing size. A flagged pixel with no good pixel found keeps its own
        /// index. Flag values other than 0 and 1 are neither replaced nor used as replacements.
        /// flags must hold at least width times height entries.
        /// </summary>
        public static void SetupBadPixelMap(byte[] flags, out uint[] map, ushort width, ushort height)
        {
            uint pixelCount = (uint)width * (uint)height;
            map = new uint[pixelCount];

            // Good pixels are never reassigned, so every value copied from one is just that good
            // pixel's own index.
            for (uint i = 0U; i < pixelCount; i++)
            {
                map[i] = i;
            }

            int lastRow = height - 1;
            int lastCol = width - 1;
            uint idx = 0U;
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++, idx++)
                {
                    if (flags[idx] != 1)
                        continue;

                    uint offset;
                    if (row != 0)
                    {
                        offset = idx - width;
                        if (flags[offset] == 0)
                        {
                            map[idx] = map[offset];
                            continue;
                        }
                    }

                    if (col != 0 && flags[idx - 1U] == 0)
                    {
                        map[idx] = map[idx - 1U];
                        continue;
                    }

                    if (row < lastRow)
                    {
                        offset = idx + width;
                        if (flags[offset] == 0)
                        {
                            map[idx] = map[offset];
                            continue;
                        }
                    }

                    if (col < lastCol && flags[idx + 1U] == 0)
                    {
                        map[idx] = map[idx + 1U];
                        continue;
                    }

                    if (row != 0)
                    {
                        if (col != 0)
                        {
                            offset = idx - width - 1U;
                            if (flags[offset] == 0)
                            {
                                map[idx] = map[offset];
                                continue;
                            }
                        }

                        if (col < lastCol)
                        {
                            offset = idx - width + 1U;
                            if (flags[offset] == 0)
                            {
                                map[idx] = map[offset];
                                continue;
                            }
                        }
                    }

                    // idx + lastCol equals idx + width - 1, the pixel below and to the left.
                    if (row < lastRow && col != 0 && flags[idx + (uint)lastCol] == 0)
                    {
                        map[idx] = map[idx + (uint)lastCol];
                        continue;
                    }

                    if (row < lastRow && col < lastCol)
                    {
                        offset = idx + width + 1U;
                        if (flags[offset] == 0)
                        {
                            map[idx] = map[offset];
                            continue;
                        }
                    }

                    // widen the search around the pixel until a good one is found
                    bool found = false;
                    // The first ring is the 5 by 5 square around the pixel, walked from its
                    // top-left corner: 4 steps right, 4 down, 4 left, 4 up, for 16 cells in all.
                    // topEnd, rightEnd and bottomEnd mark the step where each side ends.
                    int ringLength = 16;
                    int topEnd = 4;
                    int rightEnd = 8;
                    int bottomEnd = 12;
                    int startRow = row - 2;
                    int startCol = col - 2;
                    int startBase = (row - 2) * width;
                    // Each later ring starts one row and one column further out, has 8 more cells
                    // and sides 2 longer. The second ring is 7 by 7, with 24 cells and turns at 6,
                    // 12 and 18. The loop stops once topEnd passes 41, so the last ring is 41 by
                    // 41, 20 pixels out.
                    do
                    {
                        int searchCol = startCol;
                        int searchRow = startRow;
                        int rowBase = startBase;
                        // Each step moves before it tests, so the starting corner is checked last
                        // and every cell of the ring is still visited.
                        for (int step = 0; step < ringLength; step++)
                        {
                            if (step < topEnd)
                            {
                                searchCol++;
                            }
                            else if (step < rightEnd)
                            {
                                searchRow++;
                                rowBase += width;
                            }
                            else if (step < bottomEnd)
                            {
                                searchCol--;
                            }
                            else
                            {
                                searchRow--;
                                rowBase -= width;
                            }

                            // Only interior pixels qualify: cells on the border rows and columns,
                            // or outside the image, are skipped, and the bounds are tested before
                            // flags is read.
                            if (searchCol > 0 && searchCol < lastCol && searchRow > 0 && searchRow < lastRow && flags[rowBase + searchCol] == 0)
                            {
                                map[idx] = map[width * searchRow + searchCol];
                                found = true;
                                break;
                            }
                        }

                        startCol--;
                        startRow--;
                        startBase -= width;
                        ringLength += 8;
                        topEnd += 2;
                        rightEnd += 4;
                        bottomEnd += 6;
                    }
                    while (topEnd <= 41 && !found);
                }
            }
        }

        /// <summary>
        /// Rebuilds BadPixelMap from the current flags, Width and Height; it leaves the map
        /// untouched when no flags are loaded.
        /// </summary>
        public void SetupBadPixelMap()
        {
            byte[] badFlags = this.BadPixelFlag;
            if ((badFlags != null))
            {
                NormFile.SetupBadPixelMap(badFlags, out this.BadPixelMap, this.Width, this.Height);
            }
        }

        /// <summary>
        /// Computes a two-point correction from two per-pixel averages and their spans. It returns
        /// false, with the out tables null, when the four arrays differ in length. Each pixel's
        /// difference between the two averages is divided by the mean difference to give its
        /// relative response. For example, a difference of 80 against a mean of 100 gives 0.8, and
        /// so a gain of 1.25.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool TwoPointNUC(double[] srcOneAvg, ushort[] srcOneSpan, double[] srcTwoAvg, ushort[] srcTwoSpan, out float[] gain, out short[] offset, out byte[] badPixelFlag, [MarshalAs(UnmanagedType.U1)] bool detectBadPixels, double BPTol, [MarshalAs(UnmanagedType.U1)] bool UseTwinklerSpan, uint TwinklerSpan, out uint numBadPixelsDetected)
        {
            uint arrSize = (uint)srcOneAvg.Length;
            gain = null;
            offset = null;
            badPixelFlag = null;
            numBadPixelsDetected = 0U;
            if (srcOneAvg.Length == srcOneSpan.Length)
            {
                int length2 = srcTwoAvg.Length;
                if (srcOneAvg.Length == length2 & length2 == srcTwoSpan.Length)
                {
                    double meanDiff = 0.0;
                    uint arrIndex;
                    double avgDiff;
                    double offsetAvg;
                    double dArrLength;
                    double[] work = new double[arrSize];
                    gain = new float[arrSize];
                    offset = new short[arrSize];
                    badPixelFlag = new byte[arrSize];

                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        work[arrIndex] = srcTwoAvg[arrIndex] - srcOneAvg[arrIndex];
                        meanDiff = work[arrIndex] + meanDiff;
                    }

                    dArrLength = arrSize;
                    meanDiff = meanDiff / dArrLength;
                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        work[arrIndex] = work[arrIndex] / meanDiff;
                        badPixelFlag[arrIndex] = 0;
                        if (detectBadPixels)
                        {
                            avgDiff = work[arrIndex];
                            // Flags a response outside 1 ± BPTol (with BPTol 0.2, above 1.2 or
                            // below 0.8), or a span above TwinklerSpan in either set.
                            if (avgDiff > BPTol + 1.0 || avgDiff < 1.0 - BPTol)
                            {
                                badPixelFlag[arrIndex] = 1;
                            }
                            if (srcOneSpan[arrIndex] > TwinklerSpan)
                            {
                                badPixelFlag[arrIndex] = 1;
                            }
                            if (srcTwoSpan[arrIndex] > TwinklerSpan)
                            {
                                badPixelFlag[arrIndex] = 1;
                            }
                        }
                        
                        // Gain and offset are computed only for responses from 0.01 to 1.99.
                        // Outside that range the pixel gets gain 1 and offset 0, and is flagged
                        // only when detection is on. The offset is the gain times the first
                        // average, truncated toward zero: 1.25 times 1000 gives 1250.
                        if (!(work[arrIndex] > 1.99) && !(work[arrIndex] < 0.01))
                        {
                            gain[arrIndex] = (float)(1.0 / work[arrIndex]);
                            offset[arrIndex] = (short)(int)(gain[arrIndex] * srcOneAvg[arrIndex]);
                        }
                        else
                        {
                            if (detectBadPixels)
                            {
                                badPixelFlag[arrIndex] = 1;
                            }
                            gain[arrIndex] = 1f;
                            offset[arrIndex] = 0;
                        }

                        if (badPixelFlag[arrIndex] != 0)
                        {
                            numBadPixelsDetected = numBadPixelsDetected + 1U;
                        }
                    }

                    // Offsets are then made relative to their mean and negated: with a mean of
                    // 1200, an offset of 1250 becomes -50. Empty inputs pass the length check and
                    // return true with empty tables.
                    offsetAvg = 0.0;
                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        offsetAvg = offset[arrIndex] + offsetAvg;
                    }

                    offsetAvg /= dArrLength;
                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        offset[arrIndex] = (short)(int)(offset[arrIndex] - offsetAvg);
                        offset[arrIndex] = (short)(-offset[arrIndex]);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores results straight into Gain, Offset and BadPixelFlag, so a length mismatch leaves
        /// all three null. On success it rebuilds BadPixelMap, which needs Width and Height to fit
        /// the arrays.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TwoPointNUC(double[] srcOneAvg, ushort[] srcOneSpan, double[] srcTwoAvg, ushort[] srcTwoSpan, [MarshalAs(UnmanagedType.U1)] bool detectBadPixels, double BPTol, [MarshalAs(UnmanagedType.U1)] bool UseTwinklerSpan, uint TwinklerSpan, out uint numBadPixelsDetected)
        {
            if (NormFile.TwoPointNUC(srcOneAvg, srcOneSpan, srcTwoAvg, srcTwoSpan, out this.Gain, out this.Offset, out this.BadPixelFlag, detectBadPixels, BPTol, UseTwinklerSpan, TwinklerSpan, out numBadPixelsDetected))
            {
                this.SetupBadPixelMap();
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Applies TwoPointNUC's bad-pixel tests, with the span test always on, and also flags
        /// every response outside 0.01 to 1.99. It produces no gain or offset. It returns false
        /// with a null flag array when the four lengths differ.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool BadPixelDetection(double[] srcOneAvg, ushort[] srcOneSpan, double[] srcTwoAvg, ushort[] srcTwoSpan, out byte[] badPixelFlag, double BPTol, [MarshalAs(UnmanagedType.U1)] bool UseTwinklerSpan, uint TwinklerSpan, out uint numBadPixelsDetected)
        {
            uint arrSize = (uint)srcOneAvg.Length;
            badPixelFlag = null;
            numBadPixelsDetected = 0U;
            if (srcOneAvg.Length == srcOneSpan.Length)
            {
                int length2 = srcTwoAvg.Length;
                if (srcOneAvg.Length == length2 & length2 == srcTwoSpan.Length)
                {
                    double meanDiff = 0.0;
                    uint arrIndex;
                    double avgDiff;
                    double[] work = new double[arrSize];
                    badPixelFlag = new byte[arrSize];
                
                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        work[arrIndex] = srcTwoAvg[arrIndex] - srcOneAvg[arrIndex];
                        meanDiff = work[arrIndex] + meanDiff;
                    }

                    meanDiff /= arrSize;

                    for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
                    {
                        work[arrIndex] = work[arrIndex] / meanDiff;
                        badPixelFlag[arrIndex] = 0;
                        avgDiff = work[arrIndex];

                        if (avgDiff > BPTol + 1.0 || avgDiff < 1.0 - BPTol)
                        {
                            badPixelFlag[arrIndex] = 1;
                        }

                        if (srcOneSpan[arrIndex] > TwinklerSpan)
                        {
                            badPixelFlag[arrIndex] = 1;
                        }

                        if (srcTwoSpan[arrIndex] > TwinklerSpan)
                        {
                            badPixelFlag[arrIndex] = 1;
                        }

                        avgDiff = work[arrIndex];
                        if (avgDiff > 1.99 || avgDiff < 0.01)
                        {
                            badPixelFlag[arrIndex] = 1;
                        }

                        if (badPixelFlag[arrIndex] != 0)
                        {
                            numBadPixelsDetected = numBadPixelsDetected + 1U;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces only BadPixelFlag (null on a length mismatch) and rebuilds the map on success;
        /// Gain and Offset are kept.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BadPixelDetection(double[] srcOneAvg, ushort[] srcOneSpan, double[] srcTwoAvg, ushort[] srcTwoSpan, double BPTol, [MarshalAs(UnmanagedType.U1)] bool UseTwinklerSpan, uint TwinklerSpan, out uint numBadPixelsDetected)
        {
            if (NormFile.BadPixelDetection(srcOneAvg, srcOneSpan, srcTwoAvg, srcTwoSpan, out this.BadPixelFlag, BPTol, UseTwinklerSpan, TwinklerSpan, out numBadPixelsDetected))
            {
                this.SetupBadPixelMap();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a correction from one per-pixel average: gain 1 everywhere, no bad pixels, and an
        /// offset equal to the truncated average, made relative to the mean and negated. For
        /// example, averages of 100 and 110 give a mean of 105 and offsets of 5 and -5, which bring
        /// each pixel to 105 when added. There is no length check, and an empty array gives empty
        /// tables.
        /// </summary>
        public static void OnePointNUC(double[] srcAvg, out float[] gain, out short[] offset, out byte[] badPixelFlag)
        {
            uint arrSize = (uint)srcAvg.Length;
            double offsetAvg;
            uint arrIndex;

            gain = new float[arrSize];
            offset = new short[arrSize];
            badPixelFlag = new byte[arrSize];

            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                badPixelFlag[arrIndex] = 0;
                gain[arrIndex] = 1f;
                offset[arrIndex] = (short)(int)srcAvg[arrIndex];
            }

            offsetAvg = 0.0;
            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                offsetAvg = offset[arrIndex] + offsetAvg;
            }
            
            offsetAvg /= arrSize;
            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                offset[arrIndex] = (short)(int)(offset[arrIndex] - offsetAvg);
                offset[arrIndex] = (short)(-offset[arrIndex]);
            }
        }

        /// <summary>
        /// Replaces all three tables; since no pixel is flagged, the rebuilt map is the identity.
        /// </summary>
        public void OnePointNUC(double[] srcAvg)
        {
            NormFile.OnePointNUC(srcAvg, out this.Gain, out this.Offset, out this.BadPixelFlag);
            this.SetupBadPixelMap();
        }

        /// <summary>
        /// Recomputes offsets against a new per-pixel average while keeping the gain. Each pixel is
        /// corrected with the current gain and offset, and its old offset is shifted by the
        /// distance between that corrected value and the corrected mean. gain and offset must be at
        /// least as long as srcAvg. For example, gain 1, average 1000 and offset -20 give 980; with
        /// a mean of 990 the shift is 10, so the new offset is -10.
        /// </summary>
        public static void OffsetUpdate(double[] srcAvg, float[] gain, ref short[] offset)
        {
            uint arrSize = (uint)srcAvg.Length;

            double offsetAvg;
            uint arrIndex;
            short[] offsetTmp;

            offsetTmp = new short[arrSize];
            
            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                offsetTmp[arrIndex] = (short)(int)(gain[arrIndex] * srcAvg[arrIndex] + offset[arrIndex]);
            }

            offsetAvg = 0.0;
            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                offsetAvg = offsetTmp[arrIndex] + offsetAvg;
            }

            offsetAvg /= arrSize;
            for (arrIndex = 0U; arrIndex < arrSize; arrIndex++)
            {
                offsetTmp[arrIndex] = (short)(int)(offsetTmp[arrIndex] - offsetAvg);
                offsetTmp[arrIndex] = (short)(-offsetTmp[arrIndex]);
                offsetTmp[arrIndex] = (short)(offset[arrIndex] + offsetTmp[arrIndex]);
            }

            // A new array replaces the caller's reference, so the old offset array itself is left
            // unchanged.
            offset = offsetTmp;
        }

        /// <summary>
        /// Uses the current Gain and replaces Offset; the flags and map are not touched.
        /// </summary>
        public void OffsetUpdate(double[] srcAvg)
        {
            NormFile.OffsetUpdate(srcAvg, this.Gain, ref this.Offset);
        }
    }
}
