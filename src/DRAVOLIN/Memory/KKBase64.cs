/*
 * Encodes a byte range into Base64-style text bytes and writes them straight into a caller's
 * array. Encode walks the source three bytes at a time. It loads each triple into the shared d32
 * scratch value and shifts that value by six bits between lookups in the BtoB64 table, so each
 * triple yields four output bytes. A trailing one or two bytes are handled by a separate switch
 * and padded with '=' so the output length stays a multiple of four.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Memory
{
    public sealed class KKBase64
    {
        //dic to encode
        //MSB first 8 bits cut 6 2 sized data  then last 2 bits + MSB first 4 bits of 2nd 8 bits cut 6 4 sized  then last 4 bits + MSB first 2 bits of 3rd 8 bits cut 6 6 size data then last 6bits make another data 
        //6 2 size is index of 6 4 size	6 4size is index of 6 6 size	 6 6 size is index of base 64 converted data.
        Dictionary<byte, byte> BtoB64 = new Dictionary<byte, byte>
        {
            {0, 65 }, {1, 66 },{2, 67 },{3, 68 },{4, 69 },{5, 70 },{6, 71 },
            {7, 72 }, {8, 73 },{9, 74 },{10, 75 },{11, 76 },{12, 77 },{13, 78 },
            {14, 79 }, {15, 80 },{16, 81 },{17, 82 },{18, 83 },{19, 84 },{20, 85 },
            {21, 86 }, {22, 87 },{23, 88 },{24,89 },{25,90}, {26,97 },{27,98 },
            {28,99 }, {29,100 },{30,101 },{31,102 },{32,103 },{33,104 },{34,105 },
            {35,106 }, {36,107 },{37,108 },{38,109 },{39,110 },{40,111 },{41,112 },
            {42,113 }, {43,114 },{44,115 },{45,116 },{46,117 },{47,118 },{48,119 },
            {49,120 }, {50,121 },{51,122 },{52,48 },{53,49 },{54,50 },{55,51 },
            {56,52 }, {57,53 },{58,54 },{59,55 },{60,56 },{61,57 },{62,43 },{63,47}
        };

        //base 64 to binary
        Dictionary<byte, byte> b64toB = new Dictionary<byte, byte>
        {
            {65, 0 }, {66,1 },{67, 2 },{68, 3 },{69, 4 },{70, 5 },{71, 6 },
            {72, 7 }, {73,8 },{74, 9 },{75, 10 },{76, 11 },{77, 12 },{78, 13 },
            {	79, 14 },  {80,15 },{81, 16 },{82, 17 },{83, 18 },{84, 19 },{85, 20 },
            {	86, 21 },  {87,22 },{88, 23 },{89, 24 },{90,25} ,{97, 26 },{98,27 },
            {	99, 28 },  {100,29 },{	101, 30 },{102, 31 },{ 103, 32 },{104, 33 },{105,34 },
            {106,35 },  {107,36 },{108, 37 },{109, 38 },{110, 39 },{111, 40 },{112, 41 },
            {113, 42 },  {114, 43 },{115,44 },{116,45 },{117,46 },{118, 47 },{ 119,48 },
            {120, 49 },  {	121, 50 },{122, 51 },{48, 52 },{49, 53 },{50, 54 },{51, 55 },
            {	52, 56 },  {	53,57 },{54, 58 },{55, 59 },{56, 60 },{57, 61 },{43,62 },
            {47,63}
        };
        /// <summary>
        /// Scratch value that every Encode call on this instance reuses, rather than allocating one
        /// per call.
        /// </summary>
        UNI_int32 d32 = new UNI_int32();
        public KKBase64()
        {

        }
        /// <summary>
        /// Returns the number of bytes written, which is 4 * ceil(length / 3), and output needs
        /// that much room from destIndex or indexing throws. Example: length 7 gives two full
        /// triples (8 bytes) plus a one-byte tail (4 bytes), so it returns 12. Length 0 writes
        /// nothing and returns 0.
        /// </summary>
        public int Encode(byte[] source, int index, int length, byte[] output, int destIndex)
        {
            int longSize = length / 3;
            int startDest = destIndex;
            int sourceIndex = index;
            for (int i = 0; i < longSize; i++)
            {
                d32.b3 = source[sourceIndex++];
                d32.b2 = source[sourceIndex++];
                d32.b1 = source[sourceIndex++];
                // BtoB64 holds keys 0 through 63 only, so the shifted value must land in that
                // range for the lookup to succeed.
                output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                // Shifting value left by six between lookups lets all four lookups in a group read
                // the same field expression, each time after a different shift.
                d32.value <<= 6;
                output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                d32.value <<= 6;
                output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                d32.value <<= 6;
                output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
            }
            // A one-byte tail gives two table characters plus two '=', and a two-byte tail gives
            // three plus one '='. Either way exactly four bytes are written, as for a full triple.
            switch (length % 3)
            {
                case 1:
                    d32.b3 = source[sourceIndex++];

                    output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                    d32.value <<= 6;
                    output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                    output[destIndex++] = 0x3d;//equal character(=)
                    output[destIndex++] = 0x3d;
                    break;
                case 2:
                    d32.b3 = source[sourceIndex++];
                    d32.b2 = source[sourceIndex++];
                    output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                    d32.value <<= 6;
                    output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                    d32.value <<= 6;
                    output[destIndex++] = BtoB64[(byte)(d32.b3 >> 2)];
                    output[destIndex++] = 0x3d; // equal character(=)
                    break;
            }
            return destIndex - startDest;
        }
    }

}
