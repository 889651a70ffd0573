/*
 * Checks MemoryWorker's byte handling and NetHelper's handshake messages. A worker holds a main
 * Buffer with its Seek and a WorkBuffer scratch area with its ScratchSeek. Each test writes,
 * copies, masks, hashes or encrypts into one of these, resets or sets the seeks, reads back, and
 * compares against values built independently, often with RijndaelManaged, SHA1 or
 * Convert.ToBase64String. Key is built once and shared by the crypto and handshake tests, while
 * Random gives repeatable input from a fixed seed. The pool test reaches a private flag by
 * reflection to drive the lock-prevention takeover.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The rules of DRAVOLIN.Memory (MemoryWorker, its pool) and the greeting markers of NetHelper.
    /// </summary>
    public class MemoryTests
    {
        /// <summary>
        /// Built from the ASCII bytes of the same default key and IV that the Rijndael test gives
        /// to RijndaelManaged, so encrypting with Key must match the framework's output.
        /// </summary>
        static readonly KRIJ256Key Key = new KRIJ256Key(Encoding.ASCII.GetBytes(Server.Settings.DefaultKey), Encoding.ASCII.GetBytes(Server.Settings.DefaultIV));

        /// <summary>
        /// A given seed always yields the same bytes, so a failing case can be rerun exactly; a
        /// length of 0 gives an empty array.
        /// </summary>
        static byte[] Random(int length, int seed)
        {
            var bytes = new byte[length];
            new System.Random(seed).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void EveryValueWrittenIsReadBackLittleEndianAtTheSameSeek()
        {
            var w = new MemoryWorker();
            w.Write((byte)0xFF);
            w.Write((ushort)0x1234);
            w.Write((short)-2);
            w.Write(int.MinValue);
            w.Write(uint.MaxValue);
            w.Write(-1.5f);
            w.Write("hé");
            w.Write("");
            w.WriteVec3(new Vector3(1.5f, -2f, 300f));
            // The first nine bytes show the little-endian layout: FF, then 34 12 for 0x1234, FE FF
            // for -2, and 00 00 00 80 for int.MinValue. The total of 36 is 1+2+2+4+4+4 for the
            // numbers, plus 5 for "hé" (a 2-byte length then 3 UTF-8 bytes), plus 2 for the empty
            // string and 12 for the vector.
            Assert.Equal(new byte[] { 0xFF, 0x34, 0x12, 0xFE, 0xFF, 0, 0, 0, 0x80 }, w.CopyFromMainToNewArray(0, 9));
            Assert.Equal(36, w.Seek);
            w.SetSeek(0);
            Assert.Equal(0xFF, w.ReadByte());
            Assert.Equal(0x1234, w.ReadUInt16());
            // The short -2 is read back through ReadUInt16, giving 0xFFFE.
            Assert.Equal(0xFFFE, w.ReadUInt16());
            Assert.Equal(int.MinValue, w.ReadInt32());
            Assert.Equal(uint.MaxValue, w.ReadUInt32());
            // The float is read as its raw four bytes and reinterpreted with BitConverter.
            Assert.Equal(-1.5f, BitConverter.ToSingle(BitConverter.GetBytes(w.ReadUInt32()), 0));
            Assert.Equal("hé", w.ReadString());
            Assert.Equal("", w.ReadString());
            Assert.Equal(new Vector3(1.5f, -2f, 300f), w.ReadVec3());
            Assert.Equal(36, w.Seek);

            w.WriteToScratch((byte)7);
            // Only the low 16 bits of 0x12345678 are kept. They are written high byte first (56
            // 78), the reverse of the main buffer's order, and the matching scratch read returns
            // 0x5678.
            w.WriteAsInt16ToScratchAsReversed(0x12345678);
            Assert.Equal(new byte[] { 7, 0x56, 0x78 }, w.WorkBuffer.Take(3));
            w.SetScratchSeek(0);
            Assert.Equal(7, w.ReadByteFromScratch());
            Assert.Equal(0x5678, w.Read2ByteAsInt32FromScratchInReverse());
        }

        [Theory]
        [InlineData(32767, 0, false)]
        [InlineData(32768, 0, true)]
        [InlineData(1, 16383, false)]
        [InlineData(0, 16384, true)]
        public void StringsAreLimitedTo32767Utf8Bytes(int ascii, int twoByte, bool throws)
        {
            var w = new MemoryWorker();
            string text = new string('a', ascii) + new string('é', twoByte);
            if (throws)
            {
                Assert.Throws<Exception>(() => w.Write(text));
                Assert.Equal(0, w.Seek);
                return;
            }
            w.Write(text);
            w.SetSeek(0);
            Assert.Equal(text, w.ReadString());
            Assert.Equal(32769, w.Seek);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(4)]
        [InlineData(6)]
        public void Xor4MasksMainIntoScratchAfterItsKeyAndDeXor4RestoresIt(int length)
        {
            byte[] data = Random(length, length);
            var w = new MemoryWorker();
            w.CopyToMain(data, 0, length);
            w.ResetSeeks();
            w.XOR4ToScratch(length);
            Assert.Equal((length, 4 + length), (w.Seek, w.ScratchSeek));
            for (int i = 0; i < length; i++) Assert.Equal(data[i] ^ w.WorkBuffer[i % 4], w.WorkBuffer[4 + i]);
            Array.Clear(w.Buffer, 0, length);
            w.ResetSeeks();
            // Main was zeroed first, so DeXOR4FromScratch must rebuild the data from the scratch
            // key and masked bytes alone.
            w.DeXOR4FromScratch(0, length);
            Assert.Equal(data, w.CopyFromMainToNewArray(0, w.Seek));
        }

        [Fact]
        public void Inner64BitKeyXorCoversTheDataNotTheKeyAndUndoesItself()
        {
            byte[] data = Random(28, 3);
            var w = new MemoryWorker();
            w.CopyToMain(data, 0, 28);
            // The 18 bytes from offset 2 are XORed with the 8 bytes that follow them (20..27) as a
            // repeating key, so byte 2 and byte 10 both use byte 20. Bytes 0..1 and the key stay
            // unchanged, and Seek lands past the key at 28. Being a plain XOR, a second identical
            // call restores the data.
            w.XORMainWithInner64bitKey(2, 18);
            Assert.Equal(28, w.Seek);
            for (int i = 0; i < 28; i++) Assert.Equal(i < 2 || i >= 20 ? data[i] : data[i] ^ data[20 + (i - 2) % 8], w.Buffer[i]);
            w.XORMainWithInner64bitKey(2, 18);
            Assert.Equal(data, w.CopyFromMainToNewArray(0, 28));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(31)]
        [InlineData(32)]
        [InlineData(33)]
        public void RijndaelBlocksOf256BitsEncryptAndDecryptEveryLength(int length)
        {
            byte[] data = Random(length, length);
            var rij = new RijndaelManaged { KeySize = 256, BlockSize = 256, Padding = PaddingMode.PKCS7,
                Key = Encoding.ASCII.GetBytes(Server.Settings.DefaultKey), IV = Encoding.ASCII.GetBytes(Server.Settings.DefaultIV) };
            byte[] expected = rij.CreateEncryptor().TransformFinalBlock(data, 0, length);
            var w = new MemoryWorker();
            var other = new MemoryWorker();
            // other derives a private key from Key and uses the WithPrivateKey calls, while w
            // passes Key on every call; the two must give identical bytes.
            other.AssignPrivateKeyBasedOnOther(Key);
            // A second round on the same workers checks that state left by the first encryption
            // and decryption does not change the result.
            for (int round = 0; round < 2; round++)
            {
                w.ResetSeeks();
                w.CopyToMain(data, 0, length);
                w.EncryptMain(0, length, Key);
                Assert.Equal(expected, w.CopyFromMainToNewArray(0, w.Seek));
                other.ResetSeeks();
                other.CopyToMain(w.Buffer, 0, w.Seek);
                other.DecryptMainWithPrivateKey(0, other.Seek);
                Assert.Equal(data, other.CopyFromMainToNewArray(0, other.Seek));
                other.EncryptMainWithPrivateKey(0, length);
                Assert.Equal(expected, other.CopyFromMainToNewArray(0, other.Seek));
                w.DecryptMain(0, w.Seek, Key);
                Assert.Equal(data, w.CopyFromMainToNewArray(0, w.Seek));
            }
        }

        [Fact]
        public void Base64AndSha1OfScratchMatchTheFrameworkForEveryLengthOnOneWorker()
        {
            var w = new MemoryWorker();
            var sha1 = SHA1.Create();
            // The lengths cover every Base64 remainder. 0 and 1 come again after larger inputs on
            // the same worker, so leftovers from earlier rounds must not leak into shorter
            // results.
            foreach (int length in new[] { 0, 1, 2, 3, 4, 5, 6, 20, 0, 1 })
            {
                byte[] data = Random(length, length + 40);
                w.ResetSeeks();
                w.Base64EncodeToMain(data, 0, length);
                Assert.Equal(Convert.ToBase64String(data), Encoding.ASCII.GetString(w.Buffer, 0, w.Seek));

                string hash = Convert.ToBase64String(sha1.ComputeHash(data));
                w.ResetSeeks();
                w.CopyToScratch(data, 0, length);
                // The 20-byte SHA1 digest of the scratch bytes is written to main as 28 Base64
                // characters.
                w.CalculateScratchSHA1AndSaveToMain(0, length);
                Assert.Equal(hash, Encoding.ASCII.GetString(w.Buffer, 0, w.Seek));
                // This variant writes the same 28 characters into scratch at offset 100, so
                // ScratchSeek ends at 128.
                w.CalculateScratchSHA1AndWriteToSelf(0, length, 100);
                Assert.Equal((hash, 128), (Encoding.ASCII.GetString(w.WorkBuffer, 100, 28), w.ScratchSeek));
            }
        }

        [Fact]
        public void PoolGrowsWhenAllAreReservedAndABusyWorkerRefusesUnlessLockPreventionTakesItOver()
        {
            // The pool starts with two workers of 64-byte buffers. When both are taken it hands
            // out a third, distinct worker with the same buffer size.
            var pool = new MemoryWorkerPool(2, 64);
            MemoryWorker a = pool.GetVacantWorker(), b = pool.GetVacantWorker(), c = pool.GetVacantWorker();
            Assert.Equal(3, new[] { a, b, c }.Distinct().Count());
            Assert.Equal(64, c.MaxBufferSize);
            a.Write(5);
            // Free(true) returns a with its bytes cleared, so the next request gets a back, and
            // the one after that has to create a fourth worker.
            a.Free(true);
            Assert.Equal(new byte[4], a.CopyFromMainToNewArray(0, 4));
            Assert.Same(a, pool.GetVacantWorker());
            MemoryWorker d = pool.GetVacantWorker();
            Assert.Equal(4, new[] { a, b, c, d }.Distinct().Count());

            // Refusals count from the last reservation; only with lock prevention does the 21st take the worker over.
            MemoryWorker taken = null;
            // b has lock prevention off, so it refuses every try however many are made.
            for (int i = 0; i < 25; i++) Assert.False(b.TryToReserve(ref taken));
            // The private doLockPreventionChecks flag is set on d only. d.Write(1) makes its Seek
            // non-zero, so the takeover can be seen resetting it.
            typeof(MemoryWorker).GetField("doLockPreventionChecks", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(d, true);
            d.Write(1);
            for (int i = 0; i < MemoryWorker.UNRESERVABLE_CHECKS_LIMIT; i++) Assert.False(d.TryToReserve(ref taken));
            // Once the refusals reach UNRESERVABLE_CHECKS_LIMIT, the next try reserves d, hands it
            // out through taken and zeroes Seek. After that d counts as reserved again and
            // refuses.
            Assert.True(d.TryToReserve(ref taken));
            Assert.Same(d, taken);
            Assert.Equal(0, d.Seek);
            Assert.False(d.TryToReserve(ref taken));
        }

        [Theory]
        [InlineData(0x00, 0x00, 0x00, true, false)]
        [InlineData(0x80, 0x00, 0x80, true, true)]
        [InlineData(0x80, 0x00, 0x00, false, false)]
        [InlineData(0x00, 0x00, 0x80, false, false)]
        [InlineData(0x80, 0x80, 0x80, false, false)]
        public void WelcomeMessageMarkersTellGreetingRecoveryOrUnknown(int at16, int at32, int at64, bool valid, bool recovery)
        {
            var w = new MemoryWorker();
            w.RandomBytesForMain(216);
            w.Buffer[16] = (byte)at16;
            w.Buffer[32] = (byte)at32;
            w.Buffer[64] = (byte)at64;
            w.XORMainWithInner64bitKey(0, 208);
            w.EncryptMain(0, 216, Key);
            var server = new MemoryWorker();
            server.CopyToMain(w.Buffer, 0, w.Seek);
            server.AssignPrivateKeyBasedOnOther(Key);
            Assert.Equal(valid, NetHelper.ValidateWelcomeMessage(server, 0, 224, out bool isRecovery));
            Assert.Equal(recovery, isRecovery);
        }

        [Fact]
        public void GreetingAndRecoveryRequestsCarryTheirMarkersAndTheSessionHash()
        {
            // The default session hash is 16 upper-case letters, and a length of 0 gives an empty
            // string.
            string hash = NetHelper.GenerateSessionHash();
            Assert.Matches("^[A-Z]{16}$", hash);
            Assert.Equal("", NetHelper.GenerateSessionHash(0));
            foreach (bool recover in new[] { false, true })
            {
                var w = new MemoryWorker();
                if (recover) NetHelper.MakeRecoverMessageRequest(w, Encoding.ASCII.GetBytes(hash), Key);
                else NetHelper.MakeGreetingMessageRequest(w, Key);
                // Both builders produce 224 encrypted bytes. After validation the server's Seek is
                // 216, and a recovery request carries the ASCII session hash at bytes 160..175.
                Assert.Equal(224, w.Seek);
                var server = new MemoryWorker();
                server.CopyToMain(w.Buffer, 0, 224);
                server.AssignPrivateKeyBasedOnOther(Key);
                Assert.True(NetHelper.ValidateWelcomeMessage(server, 0, 224, out bool isRecovery));
                Assert.Equal(recover, isRecovery);
                Assert.Equal(216, server.Seek);
                if (recover) Assert.Equal(hash, Encoding.ASCII.GetString(server.Buffer, 160, 16));
            }
        }
    }
}
