/*
 * Runs a whole byte range through a Rijndael transform in one call and writes the result into a
 * caller's array. The key classes build a RijndaelManaged with PKCS7 padding and create its
 * encryptor and decryptor once, then hand out those same objects on every call. The processor
 * classes take one of them and push the block-aligned part of the input through TransformBlock
 * straight into dest. They copy the short tail into a one-block buffer and finish with
 * TransformFinalBlock, which adds or strips the padding. KRIJ256 works on 32-byte blocks, and
 * KRIJ128 does the same on 16-byte blocks but only encrypts.
 */
using System;
using System.Security.Cryptography;

namespace DRAVOLIN.Memory
{
    /// <summary>
    /// Per-call progress lives in instance fields that Process resets at its start and end, so no
    /// count carries over from one call to the next.
    /// </summary>
    public sealed class KRIJ256
    {
        int _InputBufferIndex = 0;
        int _OutputBufferIndex = 0;

        int encryptedBytes = 0;
        int writePointer = 0;
        readonly byte[] _InputBuffer = new byte[32];
        readonly byte[] _OutputBuffer = new byte[32];
        ICryptoTransform currentProcessor;
        public KRIJ256()
        {
        }

        /// <summary>
        /// Stores the key's encryptor in currentProcessor, which Process reads, so it must be set
        /// first. Encrypted output is (srcLength / 32 + 1) * 32 bytes and dest needs that room.
        /// Example: 70 bytes give 64 from TransformBlock plus a padded 32-byte final block, 96 in
        /// all. 64 bytes also give 96, and 0 bytes give 32.
        /// </summary>
        public int EncryptNoChecks(KRIJ256Key key, byte[] src, int srcOffset, int srcLength, byte[] dest, int destOffset)
        {
            currentProcessor = key.GetEncryptor();
            return Process(src, srcOffset, srcLength, dest, destOffset);
        }
        /// <summary>
        /// Same path with the decryptor; the return value is the plaintext length after the padding
        /// is removed, so it is smaller than srcLength, and bad padding makes TransformFinalBlock
        /// throw.
        /// </summary>
        public int DecryptNoChecks(KRIJ256Key key, byte[] src, int srcOffset, int srcLength, byte[] dest, int destOffset)
        {
            currentProcessor = key.GetDecryptor();
            return Process(src, srcOffset, srcLength, dest, destOffset);
        }
        int Process(byte[] src, int srcOffset, int srcLength, byte[] dest, int destOffset)
        {
            encryptedBytes = 0;
            writePointer = destOffset;
            int inputDataSize = srcLength;
            int inputSrcOffset = srcOffset;
            _InputBufferIndex = 0;
            _OutputBufferIndex = 0;

            // Rounds down to whole 32-byte blocks, e.g. 70 becomes 64, and the 6 left over always
            // fit the one-block buffer.
            int inputContentSize = inputDataSize / 32 * 32;

            // For under one block of input, TransformBlock is skipped. The write pointer advances
            // by its return value, not by inputContentSize, because a transform may emit fewer
            // bytes than it takes in.
            int encrypByte = inputContentSize > 0 ? currentProcessor.TransformBlock(src, inputSrcOffset, inputContentSize, dest, writePointer) : 0;
            writePointer += encrypByte;
            encryptedBytes += encrypByte;
            inputSrcOffset += inputContentSize;
            inputDataSize -= inputContentSize;
            if (inputDataSize < 32)
            {
                // The tail is held back so TransformFinalBlock sees it and applies the padding.
                // For block-aligned input the tail is empty, and the final call gets zero bytes.
                Buffer.BlockCopy(src, inputSrcOffset, _InputBuffer, 0, inputDataSize);
                _InputBufferIndex += inputDataSize;
            }
            // When encrypting, this returns the padded last block; when decrypting, it returns the
            // remaining plaintext with the padding stripped.
            byte[] tempBuffer = currentProcessor.TransformFinalBlock(_InputBuffer, 0, _InputBufferIndex);
            if (_OutputBufferIndex > 0)
            {
                Buffer.BlockCopy(_OutputBuffer, 0, dest, writePointer, _OutputBufferIndex);
                writePointer += _OutputBufferIndex;
                encryptedBytes += _OutputBufferIndex;
                _OutputBufferIndex = 0;
            }
            int tempBufferSize = tempBuffer.Length;
            // The final bytes go directly after those from TransformBlock, and encryptedBytes adds
            // both into the return value.
            Buffer.BlockCopy(tempBuffer, 0, dest, writePointer, tempBufferSize);
            writePointer += tempBufferSize;
            encryptedBytes += tempBufferSize;
            _InputBufferIndex = 0;
            _OutputBufferIndex = 0;
            return encryptedBytes;
        }
    }

    public sealed class KRIJ256Key
    {
        static Random rand = new Random();

        readonly RijndaelManaged rij;
        ICryptoTransform i_encryptor;
        ICryptoTransform i_decryptor;
        /// <summary>
        /// The IV must be 32 bytes to match the 256-bit block size, and the key must be a valid
        /// Rijndael key length, or the property setters throw.
        /// </summary>
        public KRIJ256Key(byte[] key, byte[] iv)
        {
            rij = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 256,
                Padding = PaddingMode.PKCS7,
                Key = key,
                IV = iv
            };
            // Transforms are created once here, so every GetEncryptor or GetDecryptor call returns
            // the same object, shared by all processors using this key.
            i_encryptor = rij.CreateEncryptor();
            i_decryptor = rij.CreateDecryptor();
        }
        /// <summary>
        /// Builds a separate algorithm from origin's key and IV, so the copy gets its own encryptor
        /// and decryptor instead of sharing origin's.
        /// </summary>
        public KRIJ256Key(KRIJ256Key origin)
        {
            rij = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 256,
                Padding = PaddingMode.PKCS7,
                Key = origin.rij.Key,
                IV = origin.rij.IV
            };
            i_encryptor = rij.CreateEncryptor();
            i_decryptor = rij.CreateDecryptor();
        }

        /// <summary>
        /// Key and IV come from two adjacent 32-byte ranges of the worker, with the IV starting
        /// right after the key, so 64 bytes from keyIvIndex are used.
        /// </summary>
        public KRIJ256Key(MemoryWorker worker, int keyIvIndex)
        {
            rij = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 256,
                Padding = PaddingMode.PKCS7,
                Key = worker.CopyFromMainToNewArray(keyIvIndex, 32),//amount of bytes,
                IV = worker.CopyFromMainToNewArray(keyIvIndex + 32, 32),
            };
            i_encryptor = rij.CreateEncryptor();
            i_decryptor = rij.CreateDecryptor();
        }

        public ICryptoTransform GetEncryptor()
        {
            return i_encryptor;
        }
        public ICryptoTransform GetDecryptor()
        {
            return i_decryptor;
        }
    }
    public sealed class KRIJ128Key
    {
        static Random rand = new Random();

        readonly RijndaelManaged rij;
        ICryptoTransform i_encryptor;
        ICryptoTransform i_decryptor;

        /// <summary>
        /// Here the IV must be 16 bytes to match the 128-bit block size.
        /// </summary>
        public KRIJ128Key(byte[] key, byte[] iv)
        {
            rij = new RijndaelManaged
            {
                KeySize = 128,
                BlockSize = 128,
                Padding = PaddingMode.PKCS7,
                Key = key,
                IV = iv
            };
            i_encryptor = rij.CreateEncryptor();
            i_decryptor = rij.CreateDecryptor();
        }

        public ICryptoTransform GetEncryptor()
        {
            return i_encryptor;
        }

    }
    /// <summary>
    /// Mirrors KRIJ256 with 16-byte blocks. Example: 20 bytes of input give 16 from TransformBlock
    /// plus a padded 16-byte final block, returning 32.
    /// </summary>
    public sealed class KRIJ128
    {
        int _InputBufferIndex = 0;
        int _OutputBufferIndex = 0;

        int encryptedBytes = 0;
        int writePointer = 0;
        readonly byte[] _InputBuffer = new byte[16];
        readonly byte[] _OutputBuffer = new byte[16];
        ICryptoTransform currentProcessor;
        public KRIJ128()
        {
        }
        public int EncryptNoChecks(KRIJ128Key key, byte[] src, int srcOffset, int srcLength, byte[] dest, int destOffset)
        {
            currentProcessor = key.GetEncryptor();
            return Process(src, srcOffset, srcLength, dest, destOffset);
        }
        int Process(byte[] src, int srcOffset, int srcLength, byte[] dest, int destOffset)
        {
            encryptedBytes = 0;
            writePointer = destOffset;
            int inputDataSize = srcLength;
            int inputSrcOffset = srcOffset;
            _InputBufferIndex = 0;
            _OutputBufferIndex = 0;

            // Rounds down to whole 16-byte blocks, e.g. 20 becomes 16, leaving 4 for the final
            // call.
            int inputContentSize = inputDataSize / 16 * 16;

            int encrypByte = inputContentSize > 0 ? currentProcessor.TransformBlock(src, inputSrcOffset, inputContentSize, dest, writePointer) : 0;
            writePointer += encrypByte;
            encryptedBytes += encrypByte;
            inputSrcOffset += inputContentSize;
            inputDataSize -= inputContentSize;
            if (inputDataSize < 16)
            {
                Buffer.BlockCopy(src, inputSrcOffset, _InputBuffer, 0, inputDataSize);
                _InputBufferIndex += inputDataSize;
            }
            byte[] tempBuffer = currentProcessor.TransformFinalBlock(_InputBuffer, 0, _InputBufferIndex);
            if (_OutputBufferIndex > 0)
            {
                Buffer.BlockCopy(_OutputBuffer, 0, dest, writePointer, _OutputBufferIndex);
                writePointer += _OutputBufferIndex;
                encryptedBytes += _OutputBufferIndex;
                _OutputBufferIndex = 0;
            }
            int tempBufferSize = tempBuffer.Length;
            Buffer.BlockCopy(tempBuffer, 0, dest, writePointer, tempBufferSize);
            writePointer += tempBufferSize;
            encryptedBytes += tempBufferSize;
            _InputBufferIndex = 0;
            _OutputBufferIndex = 0;
            return encryptedBytes;
        }
    }
}
