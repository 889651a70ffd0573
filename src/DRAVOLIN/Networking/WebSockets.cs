using System;
using System.Text;
using System.Net.Sockets;

using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;

namespace DRAVOLIN.Networking
{
	public static class WebSockets
	{
		/// <summary>
		/// Send splits a payload into frames of at most this many bytes.
		/// </summary>
		public const int WS_MSG_SIZE = 1024;	// the individual web socket messages must not be bigger than 1024 bytes.

		/// <summary>
		/// The fixed GUID that RFC 6455 appends to the client key before hashing with SHA-1.
		/// </summary>
		private static byte[] magicString = ASCIIEncoding.ASCII.GetBytes("258EAFA5-E914-47DA-95CA-C5AB0DC85B11");
		private static byte[] wsHandShakeResponseP1 = 	ASCIIEncoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: ");
		private static int wsHandshakeResponseLen = wsHandShakeResponseP1.Length;
		/// <summary>
		/// Must equal the byte length of magicString.
		/// </summary>
		private const int magicStringLen = 36;

		private static byte[] clHandshake = 	ASCIIEncoding.ASCII.GetBytes("GET / HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: ");
		private static byte[] clHandshake2 = ASCIIEncoding.ASCII.GetBytes("\r\nSec-WebSocket-Version: 13\r\n\r\n");
		private static int clHandshakeLen = clHandshake.Length;
		private static int clHandshakeLen2 = clHandshake2.Length;

		// Send-side
		private static bool FindSocketKey(byte[] buffer, int offset, int length, out int keyIndex, out int keyLength)
		{
			bool success = false;
			int iLoop = offset;
			bool keyStarted = false;

			keyIndex = 0;
			keyLength = 0;
			
			for (; iLoop < length; iLoop++)
			{
				int i = iLoop;

				if (!keyStarted)
				{
					if (buffer[i++] != 0x57) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x62) continue;
					if (buffer[i++] != 0x53) continue;
					if (buffer[i++] != 0x6F) continue;
					if (buffer[i++] != 0x63) continue;
					if (buffer[i++] != 0x6b) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x74) continue;
					if (buffer[i++] != 0x2D) continue;
					if (buffer[i++] != 0x4b) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x79) continue;
					if (buffer[i++] != 0x3A) continue;
					if (buffer[i++] != 0x20) continue;
					keyStarted = true;
					keyIndex = i;
					continue;
				}
				if (keyStarted)
				{
					if (buffer[i++] == 0x0D && buffer[i] == 0x0A)
					{
						success = true;
						keyLength = (i - 1) - keyIndex;
						break;
					}
				}
			}
			return success;
		}
		/// <summary>
		/// Same scan as FindSocketKey, but for the accept header sent back by the server.
		/// </summary>
		private static bool FindWebSocketAcceptKey(byte[] buffer, int offset, int length, out int keyIndex, out int keyLength)
		{
			bool success = false;
			int iLoop = offset;
			bool keyStarted = false;

			keyIndex = 0;
			keyLength = 0;
			
			for (; iLoop < length; iLoop++)
			{
				int i = iLoop;

				if (!keyStarted)
				{
					if (buffer[i++] != 0x57) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x62) continue;
					if (buffer[i++] != 0x53) continue;
					if (buffer[i++] != 0x6F) continue;
					if (buffer[i++] != 0x63) continue;
					if (buffer[i++] != 0x6b) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x74) continue;
					if (buffer[i++] != 0x2D) continue;
					if (buffer[i++] != 0x41) continue;
					if (buffer[i++] != 0x63) continue;
					if (buffer[i++] != 0x63) continue;
					if (buffer[i++] != 0x65) continue;
					if (buffer[i++] != 0x70) continue;
					if (buffer[i++] != 0x74) continue;
					if (buffer[i++] != 0x3A) continue;
					if (buffer[i++] != 0x20) continue;
					keyStarted = true;
					keyIndex = i;
					continue;
				}
				if (keyStarted)
				{
					if (buffer[i++] == 0x0D && buffer[i] == 0x0A)
					{
						success = true;
						keyLength = (i - 1) - keyIndex;
						break;
					}
				}
			}
			return success;
		}
		/// <summary>
		/// !! INTERNAL ONLY !!
		/// Check if the hash returned from the client is bit-exact with the server generated one.
		/// </summary>
		/// <param name="worker"></param>
		/// <returns></returns>
		public static bool CheckResponseHandshake(MemoryWorker worker)
		{
			// The expected value is compared starting at the current ScratchSeek, so the caller
			// must leave ScratchSeek pointing at the stored result.
			if (!FindWebSocketAcceptKey(worker.Buffer, 0, worker.Seek, out int keyIndex, out int keyLength))
			{
				// A response without the accept header throws rather than returning false.
				throw new Exception("WSE0001");
			}

			int iLoop = 0;
			int iIndex = keyIndex;
			int iScratch = worker.ScratchSeek;
			for (; iLoop < keyLength; iLoop++, iScratch++)
			{
				if (worker.Buffer[iIndex++] != worker.WorkBuffer[iScratch])
				{
					Verbose.UWarning("~> failed at index " + iLoop);
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Invoke this method to make the web socket handshake request.<br/>
		/// Resulting string can be acquired from the scratch buffer from index zero.
		/// </summary>
		/// <param name="worker"></param>
		public static void MakeFirstHandshake(MemoryWorker worker)
		{
			// 32 random key bytes are placed at scratch offset 256.
			worker.SetScratchSeek(8 * 32);
			worker.RandomBytesForScratch(8 * 4);

			// do the sha1 calculation
			worker.CopyToMain(clHandshake, 0, clHandshakeLen);
			worker.CalculateScratchSHA1AndSaveToMain(8 * 32, 8 * 4);
			worker.CopyToMain(clHandshake2, 0, clHandshakeLen2);

			// The hash written here is kept for the later comparison in CheckResponseHandshake.
			worker.CalculateScratchSHA1AndWriteToSelf(8 * 32, 8 * 4, 0);
			worker.CopyToScratch(magicString, 0, magicStringLen);
			worker.Base64EncodeScratchToSelf(0, worker.ScratchSeek, 8 * 32);
		}

		// Receive-side
		public static void MakeWebSocketHandshakeResponse(MemoryWorker worker)
		{
			// A request without the key header throws.
			if (!FindSocketKey(worker.Buffer, 0, worker.Seek, out int keyIndex, out int keyLength))
			{
				throw new Exception("WSE0002");
			}

			// reset the target buffers
			worker.ResetSeeks();

			// copy the socket key to the scratch buffer
			worker.CopyFromMainToScratch(keyIndex, keyLength);

			// write the magic string after the socket key
			worker.CopyToScratch(magicString, 0, magicStringLen);

			// reset the seek to the zero, we are starting to write the response
			worker.SetSeek(0);

			// write the first part of the response
			worker.CopyToMain(wsHandShakeResponseP1, 0, wsHandshakeResponseLen);

			// calculate the sha1 using the overall data we wrote before and write response to main by appending
			worker.CalculateScratchSHA1AndSaveToMain(0, magicStringLen + keyLength);
			worker.WriteDoubleNewLineToMain();
		}
	}
}
