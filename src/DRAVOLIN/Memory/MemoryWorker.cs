using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using DRAVOLIN.Reporter;

namespace DRAVOLIN.Memory {
	public sealed partial class MemoryWorker {
		/// <summary>
		/// Maximum allowed size of the internal buffer in memory worker.
		/// </summary>
		public const Int32 MAX_ALLOWED_BUFFER_SIZE = 25000000;
		/// <summary>
		/// Default size of the internal buffers.
		/// </summary>
		public const Int32 DEFAULT_BUFFER_SIZE = 65535;

		private readonly Int32 maxBufferSize;
		/// <summary>
		/// Main buffer for every operation.
		/// </summary>
		private readonly Byte[] buffer;
		/// <summary>
		/// Work buffer for various side processes.
		/// </summary>
		private readonly Byte[] workBuffer;

		public Int32 senderIdTag;

		/// <summary>
		/// A reference for pool of this worker.
		/// </summary>
		private MemoryWorkerPool pool;

		private Int32 pendingFlag;

		public const Int32 UNRESERVABLE_CHECKS_LIMIT = 20;
		private Int32 currentUnreservableCount;
		private Boolean doLockPreventionChecks;

		private KRIJ256Key privateKey;
		private KRIJ128Key privateKey1;

		private volatile WORKER_STATE state = WORKER_STATE.VACANT;

		private readonly MD5 md5 = new MD5CryptoServiceProvider ();
		private readonly SHA1 sha1 = new SHA1CryptoServiceProvider ();
		private readonly SHA256 sha256 = new SHA256CryptoServiceProvider ();
		private readonly RandomNumberGenerator rng = new RNGCryptoServiceProvider ();
		private readonly Byte[] randomBytes = new Byte[4];

		private readonly Byte[] poachBuffer = new Byte[4096];
		private readonly KKBase64 b64 = new KKBase64 ();

		private readonly KRIJ256 k256Cryptor = new KRIJ256 ();
		private readonly KRIJ128 k128Cryptor = new KRIJ128 ();

		/// <summary>
		/// Accepts sizes from 1 to MAX_ALLOWED_BUFFER_SIZE. The main and scratch buffers are both
		/// allocated at this size, so a worker holds twice this many bytes.
		/// </summary>
		public MemoryWorker (Int32 bufferSize = DEFAULT_BUFFER_SIZE) {
			if (bufferSize <= 0) {
				throw new ArgumentException("MWE0001");
			}
			if (bufferSize > MAX_ALLOWED_BUFFER_SIZE) {
				throw new ArgumentException("MWE0002");
			}

			maxBufferSize = bufferSize;

			try {
				buffer = new Byte[maxBufferSize];
				workBuffer = new Byte[maxBufferSize];
			}
			catch (Exception e) {
				// The inner exception's text is appended to the code, so callers see MWE0003
				// followed by the allocation failure.
				throw new Exception("MWE0003" + e);
			}
		}

		/// <summary>
		/// Max buffer size specifies trashhold of memory worker.
		/// </summary>
		/// <value>The maximum size of the buffer.</value>
		public Int32 MaxBufferSize {
			get {
				return maxBufferSize;
			}
		}

		/// <summary>
		/// The underlying buffer getter.
		/// </summary>
		/// <value>The buffer.</value>
		public Byte[] Buffer {
			get {
				return buffer;
			}
		}

		/// <summary>
		/// The work buffer getter.
		/// </summary>
		/// <value>The work buffer.</value>
		public Byte[] WorkBuffer {
			get {
				return workBuffer;
			}
		}

		~MemoryWorker () {
		}

		/// <summary>
		/// Tries to reserve the worker.
		/// </summary>
		/// <returns><c>true</c>, if to reserve was successful, <c>false</c> otherwise. If true, an assignment to <paramref name="worker"/> happens.</returns>
		/// <param name="worker">The memory worker to be reserved.</param>
		public Boolean TryToReserve (ref MemoryWorker worker) {
			// A busy worker normally refuses and counts the refusal. Only when
			// doLockPreventionChecks is true and UNRESERVABLE_CHECKS_LIMIT (20) refusals have
			// piled up is a non-vacant worker taken over anyway.
			if (state != WORKER_STATE.VACANT) {
				if (doLockPreventionChecks == false || currentUnreservableCount < UNRESERVABLE_CHECKS_LIMIT) {
					currentUnreservableCount++;
					return false;
				}
			}

			state = WORKER_STATE.RESERVED;
			// The refusal count restarts on every successful reservation, so the limit counts
			// consecutive refusals only.
			currentUnreservableCount = 0;

			// A newly reserved worker always starts reading and writing at offset 0 in both
			// buffers.
			ResetSeeks ();

			worker = this;
			return true;
		}

		/// <summary>
		/// Frees the worker.
		/// </summary>
		/// <param name="cleanup">If set to <c>true</c>, the inner buffer will be cleared.</param>
		public void Free (Boolean cleanup = false) {
			// Seeks and the tag are reset before the state turns VACANT, so the next reserver
			// never sees a half-reset worker. Without cleanup, old bytes stay in both buffers.
			seek = 0;
			scratchSeek = 0;
			senderIdTag = 0;

			if (cleanup) {
				Array.Clear (buffer, 0, maxBufferSize);
				Array.Clear (workBuffer, 0, maxBufferSize);
			}

			state = WORKER_STATE.VACANT;
		}

		/// <summary>
		/// Index 0 is the least significant bit. For example, value 0x05 with index 2 gives true,
		/// and with index 1 gives false.
		/// </summary>
		public bool isBitSet (byte value, int index) {
			return (value & (1 << index)) != 0;
		}

		#region Seek management.
		private int seek = 0;

		public Int32 Seek {
			get {
				return seek;
			}
		}

		public Int32 SeekEnd {
			get {
				return seek;
			}
		}

		public void SetSeek (Int32 position) {
			seek = position;
		}

		public void ForwardSeekBy (Int32 value) {
			seek += value;
		}

		private Int32 scratchSeek = 0;
		public Int32 ScratchSeek {
			get {
				return scratchSeek;
			}
		}
		public void SetScratchSeek (Int32 position) {
			scratchSeek = position;
		}

		/// <summary>
		/// Resets both seeks to zero.
		/// </summary>
		public void ResetSeeks () {
			seek = 0;
			scratchSeek = 0;
		}
		#endregion Seek management.

		#region Direct access functions.
		/// <summary>
		/// Writes the specified data into the internal buffer, starting from the specified offset.
		/// </summary>
		/// <param name="src">Data source.</param>
		/// <param name="index">Index at which the bytes will be read from.</param>
		/// <param name="length">The number of bytes read from the data source and written to the sequence.</param>
		public void CopyToMain (Byte[] src, Int32 index, Int32 length) {
			// Writes at the current main seek and advances it by length. Buffer.BlockCopy throws
			// if either range runs past its array.
			System.Buffer.BlockCopy (src, index, buffer, seek, length);
			seek += length;
		}

		public void CopyToScratch (Byte[] src, Int32 index, Int32 length) {
			System.Buffer.BlockCopy (src, index, workBuffer, scratchSeek, length);
			scratchSeek += length;
		}

		public void CopyFromScratchToMain (Int32 srcIndex, Int32 length) {
			// The scratch seek is moved to srcIndex first. Afterwards both seeks point just past
			// the copied bytes: scratchSeek is srcIndex + length, and seek has grown by length.
			scratchSeek = srcIndex;

			System.Buffer.BlockCopy (workBuffer, scratchSeek, buffer, seek, length);
			seek += length;
			scratchSeek += length;
		}

		public void CopyFromMainToScratch (Int32 srcIndex, Int32 length) {
			// Mirror of CopyFromScratchToMain. Main is repositioned to srcIndex, and scratch is
			// written at its current seek.
			seek = srcIndex;

			System.Buffer.BlockCopy (buffer, seek, workBuffer, scratchSeek, length);
			seek += length;
			scratchSeek += length;
		}

		/// <summary>
		/// Neither seek moves. The result is a fresh array of exactly length bytes.
		/// </summary>
		public Byte[] CopyFromMainToNewArray (Int32 index, Int32 length) {
			Byte[] workArray = new Byte[length];
			System.Buffer.BlockCopy (buffer, index, workArray, 0, length);
			return workArray;
		}
		#endregion Direct access functions.

		#region Single value writer/reader functions.
		/// <summary>
		/// Writes one BYTE type to the main buffer.
		/// </summary>
		/// <param name="value"></param>
		public void Write (Byte value) {
			buffer [seek++] = value;
		}

		/// <summary>
		/// Writes one byte to scratch.
		/// </summary>
		/// <param name="value"></param>
		public void WriteToScratch (Byte value) {
			workBuffer [scratchSeek++] = value;
		}

		/// <summary>
		/// Reads one BYTE from main buffer.
		/// </summary>
		/// <returns>The byte.</returns>
		public Byte ReadByte () {
			return buffer [seek++];
		}

		/// <summary>
		/// Reads from scratch.
		/// </summary>
		/// <returns>The from scratch.</returns>
		public Byte ReadByteFromScratch () {
			return workBuffer [scratchSeek++];
		}
		#endregion Single value writer/reader functions-


		#region Direct-to-buffer writers.
		/// <summary>
		/// Writes a value to the byte array in a machine independent way. Stores the values using LITTLE-ENDIAN byte ordering.		
		/// </summary>
		/// <param name="value"></param>
		public void Write (Int16 value) {
			// b0 is the lowest-addressed byte of the union. On the little-endian hosts .NET
			// Framework runs on, that is the least significant byte, so 0x1234 is written as 0x34
			// then 0x12.
			uniInt16.value = value;
			buffer [seek++] = uniInt16.b0;
			buffer [seek++] = uniInt16.b1;
		}

		/// <summary>
		/// Writes a value to the byte array in a machine independent way. Stores the values using LITTLE-ENDIAN byte ordering.		
		/// </summary>
		/// <param name="value"></param>
		public void Write (UInt16 value) {
			uniUInt16.value = value;
			buffer [seek++] = uniUInt16.b0;
			buffer [seek++] = uniUInt16.b1;
		}

		/// <summary>
		/// Reads a UInt16 value from the byte array in a machine independent way. Expects the values using LITTLE-ENDIAN byte ordering.
		/// </summary>
		/// <returns>The u int16.</returns>
		public UInt16 ReadUInt16 () {
			uniUInt16.b0 = buffer [seek++];
			uniUInt16.b1 = buffer [seek++];
			return uniUInt16.value;
		}

		// 4 - BYTE length.
		/// <summary>
		/// Writes a value to the byte array in a machine independent way. Stores the values using LITTLE-ENDIAN byte ordering.		
		/// </summary>
		/// <param name="value"></param>
		public void Write (Int32 value) {
			uniInt32.value = value;
			buffer [seek++] = uniInt32.b0;
			buffer [seek++] = uniInt32.b1;
			buffer [seek++] = uniInt32.b2;
			buffer [seek++] = uniInt32.b3;
		}

		/// <summary>
		/// Writes a value to the byte array in a machine independent way. Stores the values using LITTLE-ENDIAN byte ordering.
		/// </summary>
		/// <param name="value"></param>
		public void WriteToScratch (Int32 value) {
			uniInt32.value = value;
			workBuffer [scratchSeek++] = uniInt32.b0;
			workBuffer [scratchSeek++] = uniInt32.b1;
			workBuffer [scratchSeek++] = uniInt32.b2;
			workBuffer [scratchSeek++] = uniInt32.b3;
		}

		/// <summary>
		/// Writes a value to the byte array in a machine independent way. Stores the values using LITTLE-ENDIAN byte ordering.		
		/// </summary>
		/// <param name="value"></param>
		public void Write (UInt32 value) {
			uniUInt32.value = value;
			buffer [seek++] = uniUInt32.b0;
			buffer [seek++] = uniUInt32.b1;
			buffer [seek++] = uniUInt32.b2;
			buffer [seek++] = uniUInt32.b3;
		}

		/// <summary>
		/// Reads a Int32 value from the byte array in a machine independent way. Expects the values using LITTLE-ENDIAN byte ordering.
		/// The 4-byte signed integer is represented by four bytes. 
		/// </summary>
		/// <returns>The int32.</returns>
		public Int32 ReadInt32 () {
			uniInt32.b0 = buffer [seek++];
			uniInt32.b1 = buffer [seek++];
			uniInt32.b2 = buffer [seek++];
			uniInt32.b3 = buffer [seek++];
			return uniInt32.value;
		}

		/// <summary>
		/// Reads a UInt32 value from the byte array in a machine independent way. Expects the values using LITTLE-ENDIAN byte ordering.
		/// The 4-byte unsigned integer is represented by four bytes. 
		/// </summary>
		/// <returns></returns>
		public UInt32 ReadUInt32 () {
			uniUInt32.b0 = buffer [seek++];
			uniUInt32.b1 = buffer [seek++];
			uniUInt32.b2 = buffer [seek++];
			uniUInt32.b3 = buffer [seek++];
			return uniUInt32.value;
		}

		/// <summary>
		/// Writes the given INT32 typed as reversed two INT16 into scratch buffer.
		/// </summary>
		/// <param name="value"></param>
		public void WriteAsInt16ToScratchAsReversed (Int32 value) {
			// Only the low 16 bits are kept, high byte first. For example, 0x00001234 becomes
			// 0x12, 0x34, and the upper two bytes are dropped.
			uniInt32.value = value;
			workBuffer[scratchSeek++] = uniInt32.b1;
			workBuffer[scratchSeek++] = uniInt32.b0;
		}

		/// <summary>
		/// Assumes that given value is reversed a INT 16.
		/// </summary>
		/// <returns></returns>
		public Int32 Read2ByteAsInt32FromScratchInReverse () {
			// Reads two bytes, most significant first, and zero-extends them. Bytes 0x12, 0x34
			// give 0x1234, never a negative value.
			uniInt32.b3 = uniInt32.b2 = 0;
			uniInt32.b1 = workBuffer [scratchSeek++];
			uniInt32.b0 = workBuffer [scratchSeek++];
			return uniInt32.value;
		}

		/// <summary>
		/// Writes the given INT32 typed as an INT64 into scratch buffer.
		/// </summary>
		/// <param name="value"></param>
		public void WriteInt32AsInt64ToScratch (Int32 value) {
			// Writes 8 bytes: the Int32 in little-endian order, then four zero bytes, so the
			// scratch seek advances by 8.
			uniInt64.value = value;
			workBuffer[scratchSeek++] = uniInt64.b0;
			workBuffer[scratchSeek++] = uniInt64.b1;
			workBuffer[scratchSeek++] = uniInt64.b2;
			workBuffer[scratchSeek++] = uniInt64.b3;
			workBuffer[scratchSeek++] = 0x0;
			workBuffer[scratchSeek++] = 0x0;
			workBuffer[scratchSeek++] = 0x0;
			workBuffer[scratchSeek++] = 0x0;
		}

		/// <summary>
		/// Assumes that given value is reversed with 8-byte padding in front like an INT64.
		/// </summary>
		/// <returns></returns>
		public Int32 ReadInt32AsInt64FromScratchInReverse () {
			// Expects the first four bytes most significant first, then skips four more bytes.
			// Bytes 00 00 01 02 xx xx xx xx give 0x0102, and the scratch seek advances by 8.
			uniInt32.b3 = workBuffer [scratchSeek++];
			uniInt32.b2 = workBuffer [scratchSeek++];
			uniInt32.b1 = workBuffer [scratchSeek++];
			uniInt32.b0 = workBuffer [scratchSeek++];
			scratchSeek += 4;
			return uniInt32.value;
		}

		// sizeof (float) = 4
		/// <summary>
		/// Floats are represented by four bytes (on most platforms).
		/// </summary>
		/// <param name="value"></param>
		public void Write (Single value) {
			uniFloat.value = value;
			buffer [seek++] = uniFloat.b0;
			buffer [seek++] = uniFloat.b1;
			buffer [seek++] = uniFloat.b2;
			buffer [seek++] = uniFloat.b3;
		}
		#endregion Direct-to-buffer writers.

		#region XORupting/DeXORupting.
		/// <summary>
		/// Writes a 4-byte random integer at the scratch.
		/// Then, XORs the main with the given random integer.
		/// </summary>
		/// <param name="length"></param>
		public void XOR4ToScratch (Int32 length) {
			// Scratch layout becomes [4-byte key][length masked bytes], read from main at its
			// seek. Key bytes cycle with i % 4, so length 6 uses key bytes 0, 1, 2, 3, 0, 1. Both
			// seeks advance: scratch by 4 + length, main by length.
			Int32 keyPos = scratchSeek;

			WriteToScratch (NextRandomInt32 ());

			for (Int32 i = 0; i < length; i++) {
				workBuffer [scratchSeek++] = (Byte)(buffer [seek++] ^ workBuffer [keyPos + (i % 4)]);
			}
		}

		/// <summary>
		/// Next 4 bytes is the random number that will be used.
		/// From scratch, XORs the main of the given random integer length.
		/// </summary>
		/// <param name="keyPosition"></param>
		/// <param name="length"></param>
		public void DeXOR4FromScratch (Int32 keyPosition, Int32 length) {
			// Expects scratchSeek to sit on the 4-byte key at keyPosition and skips over it. XOR
			// with the same key restores the original bytes, which are written to main at its
			// seek.
			scratchSeek += 4;

			for (Int32 i = 0; i < length; i++) {
				buffer [seek++] = (Byte)(workBuffer [scratchSeek++] ^ workBuffer [keyPosition + (i % 4)]);
			}
		}
		#endregion XORupting/DeXORupting.

		/// <summary>
		/// Labels count from 0 relative to index, not absolute buffer positions.
		/// </summary>
		public String PrintMainBuffer (Int32 index, Int32 length) {
			Byte workByte = 0;

			StringBuilder sb = new StringBuilder (length);
			Int32 j = 0;
			for (Int32 i = index; j < length; i++, j++) {
				workByte = buffer[i];
				sb.Append ("[" + j + "] " + workByte + " ");
			}

			return sb.ToString ();
		}

		public void CalculateScratchSHA1AndSaveToMain (Int32 index, Int32 length) {
			// TransformBlock copies its input into poachBuffer, so length must not exceed 4096.
			// The empty TransformFinalBlock finishes the hash and lets the same SHA1 object be
			// reused; the 20-byte digest is then Base64 written to main at its seek.
			sha1.TransformBlock (workBuffer, index, length, poachBuffer, 0);
			sha1.TransformFinalBlock (workBuffer, 0, 0);

			Base64EncodeToMain (sha1.Hash, 0, 20);
		}

		public void CalculateScratchSHA1AndWriteToSelf (Int32 index, Int32 length, Int32 newIndex) {
			sha1.TransformBlock (workBuffer, index, length, poachBuffer, 0);
			sha1.TransformFinalBlock (workBuffer, 0, 0);

			// The digest encoding starts at newIndex, and the scratch seek ends just past it.
			scratchSeek = newIndex;

			Base64EncodeToScratch (sha1.Hash, 0, 20);
		}
	
		/// <summary>
		/// Writes random bytes to the main buffer, four at a time.
		/// </summary>
		/// <param name="length"></param>
		public void RandomBytesForMain (Int32 length) {
			// Only whole groups of four are written, so length 10 writes 8 bytes and length 3
			// writes nothing. The mask clears the top bit of every fourth byte (b3 < 128).
			Int32 i32Length = length / 4;
			for (Int32 i = 0; i < i32Length; i++) {
				i32.value = NextRandomInt32 () & Int32.MaxValue;
				buffer [seek++] = i32.b0;
				buffer [seek++] = i32.b1;
				buffer [seek++] = i32.b2;
				buffer [seek++] = i32.b3;
			}
		}

		public void RandomBytesForScratch (Int32 length) {
			Int32 i32Length = length / 4;
			for (Int32 i = 0; i < i32Length; i++) {
				i32.value = NextRandomInt32 () & Int32.MaxValue;
				workBuffer [scratchSeek++] = i32.b0;
				workBuffer [scratchSeek++] = i32.b1;
				workBuffer [scratchSeek++] = i32.b2;
				workBuffer [scratchSeek++] = i32.b3;
			}
		}

		/// <summary>
		/// Four bytes from the cryptographic generator are read as one Int32, and every call
		/// refills the shared randomBytes array.
		/// </summary>
		private Int32 NextRandomInt32 () {
			rng.GetBytes (randomBytes);
			return BitConverter.ToInt32 (randomBytes, 0);
		}

		public void WriteDoubleNewLineToMain () {
			// Appends CR LF CR LF, four bytes, at the main seek.
			buffer[seek++] = Ascii.CR;
			buffer[seek++] = Ascii.LF;
			buffer[seek++] = Ascii.CR;
			buffer[seek++] = Ascii.LF;
		}

		public void XORMainWithInner64bitKey (Int32 index, Int32 length) {
			// The 8-byte key sits right after the data, at index + length to index + length + 7.
			// Data is XORed in place, the key bytes are left as they are, and seek does not move.
			Int32 keyPos = index + length;
			for (Int32 i = 0; i < length; i++, index++) {
				buffer [index] = (Byte)(buffer [index] ^ buffer [keyPos + (i % 8)]);
			}
		}




		/// <summary>
		/// The scratch range is SHA-1 hashed and the 20-byte digest is Base64 encoded at newIndex.
		/// The scratch seek is left at newIndex, the start of the encoded text, not its end.
		/// </summary>
		public void Base64EncodeScratchToSelf (Int32 index, Int32 length, Int32 newIndex) {
			sha1.TransformBlock (workBuffer, index, length, poachBuffer, 0);
			sha1.TransformFinalBlock (workBuffer, 0, 0);

			b64.Encode (sha1.Hash, 0, 20, workBuffer, newIndex);

			scratchSeek = newIndex;
		}

		public void Base64EncodeToMain (Byte[] source, Int32 index, Int32 length) {
			// The main seek advances by the encoded length that Encode returns.
			Int32 resultLength = b64.Encode (source, index, length, buffer, seek);
			seek += resultLength;
		}

		public void Base64EncodeToScratch (Byte[] source, Int32 index, Int32 length) {
			Int32 resultLength = b64.Encode (source, index, length, workBuffer, scratchSeek);
			scratchSeek += resultLength;
		}

		public void EncryptMain (Int32 index, Int32 length, KRIJ256Key key) {
			// Output goes to scratch from offset 0, overwriting anything there, and is then copied
			// over main from offset 0. Afterwards both seeks equal workLength.
			Int32 workLength = k256Cryptor.EncryptNoChecks (key, buffer, index, length, workBuffer, 0);

			seek = 0;
			CopyFromScratchToMain (0, workLength);
		}

		public void EncryptMainWithPrivateKey (Int32 index, Int32 length) {
			Int32 workLength = k256Cryptor.EncryptNoChecks (privateKey, buffer, index, length, workBuffer, 0);

			seek = 0;
			CopyFromScratchToMain (0, workLength);
		}

		public void DecryptMain (Int32 index, Int32 length, KRIJ256Key key) {
			Int32 workLength = k256Cryptor.DecryptNoChecks (key, buffer, index, length, workBuffer, 0);

			seek = 0;
			CopyFromScratchToMain (0, workLength);
		}

		public void DecryptMainWithPrivateKey (Int32 index, Int32 length) {
			Int32 workLength = k256Cryptor.DecryptNoChecks (privateKey, buffer, index, length, workBuffer, 0);

			seek = 0;
			CopyFromScratchToMain (0, workLength);
		}

		public void AssignPrivateKeyBasedOnOther (KRIJ256Key origin) {
			privateKey = new KRIJ256Key (origin);
		}

		public void Write (String text) {
			// The limit applies to UTF-8 bytes, not characters, and a null text throws from
			// GetByteCount. Layout is a 2-byte little-endian length followed by the bytes: for
			// example, "hé" is 3 bytes, written as 03 00 then the bytes.
			Int32 length = Encoding.UTF8.GetByteCount (text);
			if (length > 32767) {
				throw new Exception ("MemoryWorker: write text is too long!");
			}
			Write ((UInt16)length);
			Byte[] value = Encoding.UTF8.GetBytes (text);
			CopyToMain (value, 0, value.Length);
		}

		/// <summary>
		/// Reads a string from the byte array in a machine independent way. Expects UTF-8 to produce a string.
		/// </summary>
		/// <returns>The string.</returns>
		public String ReadString () {
			// Reads the 2-byte prefix, then exactly that many bytes. A prefix of 0 gives an empty
			// string with seek advanced by 2 only.
			UInt16 length = ReadUInt16 ();
			String text = Encoding.UTF8.GetString (buffer, seek, length);
			seek += length;
			return text;
		}

		/// <summary>
		/// Default .NET Random
		/// </summary>
		public static Random threadedRandom = new Random ();

		/// <summary>
		/// Used for faster memory access and random string generator in conjuction to rest of the code.
		/// </summary>
		private UNI_int32 i32 = new UNI_int32 ();

		/// <summary>
		/// For faster UInt/Int16 writes.
		/// </summary>
		private UNI_int16 uniInt16 = new UNI_int16 ();
		/// <summary>
		/// Each worker owns its unions, so conversions in different workers do not share bytes.
		/// Calls on the same worker still share them.
		/// </summary>
		private UNI_uint16 uniUInt16 = new UNI_uint16 ();
		private UNI_int32 uniInt32 = new UNI_int32 ();
		private UNI_uint32 uniUInt32 = new UNI_uint32 ();
		private UNI_int64 uniInt64 = new UNI_int64 ();
		private UNI_uint64 uniUInt64 = new UNI_uint64 ();
		private UNI_float uniFloat = new UNI_float ();
		private UNI_double uniDouble = new UNI_double ();
	}

	/// <summary>
	/// UNI_int64 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an INT64 (LONG). The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_int64 {
		/// <summary>
		/// Explicit offsets overlay the eight bytes on value. Writing value and reading b0 to b7
		/// splits it in memory order, and the reverse joins them.
		/// </summary>
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;
		[FieldOffset (4)]
		public Byte b4;
		[FieldOffset (5)]
		public Byte b5;
		[FieldOffset (6)]
		public Byte b6;
		[FieldOffset (7)]
		public Byte b7;

		[FieldOffset (0)]
		public Int64 value;

		public UNI_int64 () { // Constructor.
			value = 0;
			b0 = b1 = b2 = b3 = 0x0;
			b4 = b5 = b6 = b7 = 0x0;
		}
	}

	/// <summary>
	/// UNI_uint64 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an uINT64 (uLONG). The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_uint64 {
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;
		[FieldOffset (4)]
		public Byte b4;
		[FieldOffset (5)]
		public Byte b5;
		[FieldOffset (6)]
		public Byte b6;
		[FieldOffset (7)]
		public Byte b7;

		[FieldOffset (0)]
		public UInt64 value;

		public UNI_uint64 () { // Constructor.
			value = 0;
			b0 = b1 = b2 = b3 = 0x0;
			b4 = b5 = b6 = b7 = 0x0;
		}
	}

	/// <summary>
	/// UNI_float is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as a SINGLE (float) type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_float {
		/// <summary>
		/// The four bytes overlay the IEEE 754 single. For example, 1.0f is stored as 00 00 80 3F
		/// on a little-endian host.
		/// </summary>
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;

		[FieldOffset (0)]
		public Single value;

		public UNI_float () { // Constructor.
			value = 0;
			b0 = b1 = b2 = b3 = 0x0;
		}
	}

	/// <summary>
	/// UNI_double is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an DOUBLE type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_double {
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;
		[FieldOffset (4)]
		public Byte b4;
		[FieldOffset (5)]
		public Byte b5;
		[FieldOffset (6)]
		public Byte b6;
		[FieldOffset (7)]
		public Byte b7;

		[FieldOffset (0)]
		public Double value;

		public UNI_double () { // Constructor.
			value = 0;
			b0 = b1 = b2 = b3 = 0x0;
			b4 = b5 = b6 = b7 = 0x0;
		}
	}

	/// <summary>
	/// UNI_int32 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an INT32 type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_int32 {
		/// <summary>
		/// Shared by the Int32 writers, the readers and the reversed 2-byte reader, so each call
		/// must finish with it before the next begins.
		/// </summary>
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;

		[FieldOffset (0)]
		public Int32 value;

		public UNI_int32 () {
			value = 0;
			b0 = b1 = b2 = b3 = 0;
		}
	}

	/// <summary>
	/// UNI_uint32 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an UINT32 type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_uint32 {
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;
		[FieldOffset (2)]
		public Byte b2;
		[FieldOffset (3)]
		public Byte b3;

		[FieldOffset (0)]
		public UInt32 value;

		public UNI_uint32 () {
			value = 0;
			b0 = b1 = b2 = b3 = 0;
		}
	}

	/// <summary>
	/// UNI_int16 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an INT16 (short) type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_int16 {
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;

		[FieldOffset (0)]
		public Int16 value;

		public UNI_int16() {
			value = 0;
			b0 = b1 = 0;
		}
	}

	/// <summary>
	/// UNI_uint16 is used for direct memory access in faster manner.
	/// The underlying idea is make buffer as an UINT16 (ushort) type. The type is overlapped with underlying memory and also
	/// an array of bytes. So, it is better to thing that it is a C union with its corresponding definition.
	/// </summary>
	[StructLayout (LayoutKind.Explicit)]
	internal struct UNI_uint16 {
		[FieldOffset (0)]
		public Byte b0;
		[FieldOffset (1)]
		public Byte b1;

		[FieldOffset (0)]
		public UInt16 value;

		public UNI_uint16 () {
			value = 0;
			b0 = b1 = 0;
		}
	}
}
