/*
 * Builds a QR Code symbol of one fixed shape (version 6, error correction level L, mask pattern 0)
 * from a UTF-8 string of at most 126 bytes in byte mode. The result is a 41×41 grid indexed [y,
 * x], where true means a dark module. EncodeText turns the text into 136 data codewords, splits
 * them into two blocks of 68, adds 18 Reed–Solomon codewords to each block and interleaves the
 * result. It then draws the function patterns, which also mark their cells in a parallel function
 * grid, places the data bits only in unmarked cells, and finally writes the format information
 * into the cells reserved for it. The drawing steps depend on this order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CynoVik.Client
{
    internal static class SimpleQrCode
    {
        /// <summary>
        /// These values are fixed for version 6 at level L: Size = 17 + 4×6 = 41, and 2 blocks × 68
        /// = 136 data codewords, giving 136 + 2×18 = 172 codewords in total.
        /// </summary>
        private const int Version = 6;
        private const int Size = 41;
        private const int DataCodewords = 136;
        private const int Blocks = 2;
        private const int BlockDataCodewords = 68;
        private const int ErrorCorrectionCodewords = 18;

        public static bool[,] EncodeText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            // At the 126-byte limit: 4 mode bits + 8 length bits + 1008 data bits = 1020, plus a
            // 4-bit terminator = 1024 bits (128 codewords), leaving 8 pad codewords.
            if (bytes.Length > 126)
            {
                throw new InvalidOperationException("Pairing QR payload is too long.");
            }

            byte[] data = BuildDataCodewords(bytes);
            byte[][] blockData = new byte[Blocks][];
            byte[][] blockEc = new byte[Blocks][];
            // The generator polynomial is computed once and shared by both blocks.
            byte[] divisor = ReedSolomonDivisor(ErrorCorrectionCodewords);
            for (int block = 0; block < Blocks; block++)
            {
                blockData[block] = new byte[BlockDataCodewords];
                // Block 0 takes data[0..67] and block 1 takes data[68..135].
                Array.Copy(data, block * BlockDataCodewords, blockData[block], 0, BlockDataCodewords);
                blockEc[block] = ReedSolomonRemainder(blockData[block], divisor);
            }

            // Interleaving gives d0[0], d1[0], d0[1], d1[1], … then e0[0], e1[0], …, so 136 data
            // codewords come first and 36 error-correction codewords follow.
            List<byte> interleaved = new List<byte>();
            for (int i = 0; i < BlockDataCodewords; i++)
            {
                for (int block = 0; block < Blocks; block++)
                {
                    interleaved.Add(blockData[block][i]);
                }
            }
            for (int i = 0; i < ErrorCorrectionCodewords; i++)
            {
                for (int block = 0; block < Blocks; block++)
                {
                    interleaved.Add(blockEc[block][i]);
                }
            }

            // Null marks a module not yet drawn; any still null at the end is turned into light
            // below.
            bool?[,] modules = new bool?[Size, Size];
            bool[,] function = new bool[Size, Size];
            DrawFunctionPatterns(modules, function);
            DrawCodewords(modules, function, interleaved);
            DrawFormatBits(modules, function);

            bool[,] result = new bool[Size, Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    result[y, x] = modules[y, x] ?? false;
                }
            }
            return result;
        }

        /// <summary>
        /// For "AB" the bits are 0100, then 00000010, 01000001, 01000010 and a 0000 terminator: 32
        /// bits, or 4 codewords, followed by alternating 0xEC and 0x11 pad bytes up to 136.
        /// </summary>
        private static byte[] BuildDataCodewords(byte[] bytes)
        {
            List<bool> bits = new List<bool>();
            AppendBits(bits, 0x4, 4);
            AppendBits(bits, bytes.Length, 8);
            foreach (byte value in bytes)
            {
                AppendBits(bits, value, 8);
            }

            int capacityBits = DataCodewords * 8;
            // Given the 126-byte check in EncodeText, at least 68 bits of room always remain here,
            // so the terminator is always 4 bits long.
            int terminator = Math.Min(4, capacityBits - bits.Count);
            AppendBits(bits, 0, terminator);
            while (bits.Count % 8 != 0)
            {
                bits.Add(false);
            }

            List<byte> bytesOut = new List<byte>();
            for (int i = 0; i < bits.Count; i += 8)
            {
                int value = 0;
                for (int j = 0; j < 8; j++)
                {
                    value = (value << 1) | (bits[i + j] ? 1 : 0);
                }
                bytesOut.Add((byte)value);
            }

            byte pad = 0xEC;
            while (bytesOut.Count < DataCodewords)
            {
                bytesOut.Add(pad);
                pad = pad == 0xEC ? (byte)0x11 : (byte)0xEC;
            }
            return bytesOut.ToArray();
        }

        /// <summary>
        /// Bits are appended most significant first: value 5 with count 4 gives false, true, false,
        /// true. A count of 0 appends nothing.
        /// </summary>
        private static void AppendBits(List<bool> bits, int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                bits.Add(((value >> i) & 1) != 0);
            }
        }

        private static void DrawFunctionPatterns(bool?[,] modules, bool[,] function)
        {
            // The second finder starts at left 34 (top-right corner) and the third at top 34
            // (bottom-left corner).
            DrawFinder(modules, function, 0, 0);
            DrawFinder(modules, function, Size - 7, 0);
            DrawFinder(modules, function, 0, Size - 7);

            // The timing patterns run along row 6 and column 6 between the finders, for i from 8
            // to 32, dark on even positions.
            for (int i = 8; i < Size - 8; i++)
            {
                SetFunction(modules, function, i, 6, i % 2 == 0);
                SetFunction(modules, function, 6, i, i % 2 == 0);
            }

            // Version 6 alignment centres come from positions 6 and 34; every pairing except (34,
            // 34) overlaps a finder, so only that one is drawn.
            DrawAlignment(modules, function, 34, 34);
            // The always-dark module sits at column 8, row 33 (4×6 + 9).
            SetFunction(modules, function, 8, Size - 8, true);
            // Reserving the format cells now marks them as function modules, so DrawCodewords
            // leaves them free for DrawFormatBits.
            ReserveFormat(modules, function);
        }

        /// <summary>
        /// Draws the 7×7 finder plus its one-module light separator (offsets −1 to 7); the
        /// separator cells that fall off the grid are skipped.
        /// </summary>
        private static void DrawFinder(bool?[,] modules, bool[,] function, int left, int top)
        {
            for (int dy = -1; dy <= 7; dy++)
            {
                for (int dx = -1; dx <= 7; dx++)
                {
                    int x = left + dx;
                    int y = top + dy;
                    if (x < 0 || x >= Size || y < 0 || y >= Size)
                    {
                        continue;
                    }

                    bool black =
                        dx >= 0 && dx <= 6 && dy >= 0 && dy <= 6 &&
                        (dx == 0 || dx == 6 || dy == 0 || dy == 6 ||
                         (dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4));
                    SetFunction(modules, function, x, y, black);
                }
            }
        }

        private static void DrawAlignment(bool?[,] modules, bool[,] function, int centerX, int centerY)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    // A Chebyshev distance of 0 or 2 is dark and 1 is light, giving a dark centre,
                    // a light ring and a dark outer ring.
                    bool black = Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1;
                    SetFunction(modules, function, centerX + dx, centerY + dy, black);
                }
            }
        }

        /// <summary>
        /// These cells match DrawFormatBits exactly. Column 8 skips row 6, and row 8 skips column
        /// 6, because those cells hold the timing patterns.
        /// </summary>
        private static void ReserveFormat(bool?[,] modules, bool[,] function)
        {
            for (int i = 0; i <= 5; i++)
            {
                SetFunction(modules, function, 8, i, false);
            }
            SetFunction(modules, function, 8, 7, false);
            SetFunction(modules, function, 8, 8, false);
            SetFunction(modules, function, 7, 8, false);
            for (int i = 9; i < 15; i++)
            {
                SetFunction(modules, function, 14 - i, 8, false);
            }
            for (int i = 0; i < 8; i++)
            {
                SetFunction(modules, function, Size - 1 - i, 8, false);
            }
            for (int i = 8; i < 15; i++)
            {
                SetFunction(modules, function, 8, Size - 15 + i, false);
            }
        }

        private static void DrawCodewords(bool?[,] modules, bool[,] function, List<byte> codewords)
        {
            List<bool> bits = new List<bool>();
            foreach (byte codeword in codewords)
            {
                AppendBits(bits, codeword, 8);
            }

            int bitIndex = 0;
            // Columns are filled in pairs from the right. The pair that would start at column 6
            // shifts to 5, so the vertical timing column is never used; the last pairs are (5,4),
            // (3,2) and (1,0).
            for (int right = Size - 1; right >= 1; right -= 2)
            {
                if (right == 6)
                {
                    right--;
                }
                for (int vert = 0; vert < Size; vert++)
                {
                    // The direction alternates between pairs: right = 40 gives (41 & 2) == 0, so
                    // upward; right = 38 gives 2, so downward.
                    bool upward = ((right + 1) & 2) == 0;
                    int y = upward ? Size - 1 - vert : vert;
                    for (int j = 0; j < 2; j++)
                    {
                        int x = right - j;
                        if (function[y, x])
                        {
                            continue;
                        }
                        // Once every codeword bit has been placed, the remaining data cells get
                        // light bits before masking.
                        bool black = bitIndex < bits.Count && bits[bitIndex];
                        bitIndex++;
                        // Mask pattern 0 flips data modules where x + y is even; function modules
                        // are never masked.
                        if (((x + y) & 1) == 0)
                        {
                            black = !black;
                        }
                        modules[y, x] = black;
                    }
                }
            }
        }

        private static void DrawFormatBits(bool?[,] modules, bool[,] function)
        {
            const int mask = 0;
            // Level L has the 2-bit code 01 and the mask is 000, so the 5 data bits are 01000,
            // which is 8.
            int data = (0x1 << 3) | mask; // low error correction + mask pattern 0
            int rem = data;
            // Shifting ten times while reducing by 0x537 leaves data·x¹⁰ modulo the BCH generator;
            // since 0x537 has bit 10 set, rem stays below 1024.
            for (int i = 0; i < 10; i++)
            {
                rem = (rem << 1) ^ (((rem >> 9) & 1) != 0 ? 0x537 : 0);
            }
            // XOR with 0x5412 is the fixed format mask, which keeps the 15-bit format word from
            // being all zeros.
            int bits = ((data << 10) | rem) ^ 0x5412;

            // The first copy wraps the top-left finder: bits 0–5 go down column 8, bits 6–7 go to
            // rows 7–8, bit 8 to (7, 8), and bits 9–14 run left along row 8 from column 5 to
            // column 0.
            for (int i = 0; i <= 5; i++)
            {
                SetFunction(modules, function, 8, i, GetBit(bits, i));
            }
            SetFunction(modules, function, 8, 7, GetBit(bits, 6));
            SetFunction(modules, function, 8, 8, GetBit(bits, 7));
            SetFunction(modules, function, 7, 8, GetBit(bits, 8));
            for (int i = 9; i < 15; i++)
            {
                SetFunction(modules, function, 14 - i, 8, GetBit(bits, i));
            }

            // The second copy puts bits 0–7 along row 8 from column 40 down to 33, and bits 8–14
            // down column 8 in rows 34–40.
            for (int i = 0; i < 8; i++)
            {
                SetFunction(modules, function, Size - 1 - i, 8, GetBit(bits, i));
            }
            for (int i = 8; i < 15; i++)
            {
                SetFunction(modules, function, 8, Size - 15 + i, GetBit(bits, i));
            }
            // The dark module at column 8, row 33 sits just above the second format copy and is
            // set dark once more.
            SetFunction(modules, function, 8, Size - 8, true);
        }

        private static bool GetBit(int value, int index)
        {
            return ((value >> index) & 1) != 0;
        }

        /// <summary>
        /// Coordinates off the grid are ignored. Each drawn cell is also marked in function so that
        /// data placement skips it.
        /// </summary>
        private static void SetFunction(bool?[,] modules, bool[,] function, int x, int y, bool black)
        {
            if (x < 0 || x >= Size || y < 0 || y >= Size)
            {
                return;
            }
            modules[y, x] = black;
            function[y, x] = true;
        }

        /// <summary>
        /// Builds the degree-18 generator as the product of (x − αⁱ) for i = 0..17 with α = 2,
        /// stored highest degree first with the leading 1 omitted.
        /// </summary>
        private static byte[] ReedSolomonDivisor(int degree)
        {
            byte[] result = new byte[degree];
            result[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    result[j] = GaloisMultiply(result[j], root);
                    if (j + 1 < degree)
                    {
                        result[j] ^= result[j + 1];
                    }
                }
                root = GaloisMultiply(root, 0x02);
            }
            return result;
        }

        /// <summary>
        /// Computes data·x¹⁸ modulo the generator by long division: each byte XORed with the
        /// current leading remainder byte gives the factor, then the remainder shifts left and
        /// takes in divisor × factor.
        /// </summary>
        private static byte[] ReedSolomonRemainder(byte[] data, byte[] divisor)
        {
            byte[] result = new byte[divisor.Length];
            foreach (byte value in data)
            {
                byte lead = (byte)(value ^ result[0]);
                Array.Copy(result, 1, result, 0, result.Length - 1);
                result[result.Length - 1] = 0;
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] ^= GaloisMultiply(divisor[i], lead);
                }
            }
            return result;
        }

        /// <summary>
        /// Multiplies in GF(256) with reduction polynomial 0x11D, scanning y from its top bit.
        /// Example: 0x80 × 0x02 gives 0x100, which reduces to 0x1D.
        /// </summary>
        private static byte GaloisMultiply(int x, int y)
        {
            int z = 0;
            for (int i = 7; i >= 0; i--)
            {
                z = (z << 1) ^ (((z >> 7) & 1) != 0 ? 0x11d : 0);
                if (((y >> i) & 1) != 0)
                {
                    z ^= x;
                }
            }
            return (byte)z;
        }
    }
}
