using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DRAVOLIN.Networking
{
	/// <summary>
	/// COMMON public.<br/>
	/// A class where common methods are hold, related to networking operations.
	/// </summary>
	public static class NetHelper
	{
		/// <summary>
		/// Shared by every call to GeneratePlayerHash.
		/// </summary>
		public static System.Random threadedRandom = new System.Random();

		/// <summary>
		/// COMMON public.<br/>
		/// Invoke this to discover the local machine's IP address.
		/// </summary>
		/// <param name="ignoreIPv6">Set to TRUE to ignore IPv6 and only retrieve IPv4.</param>
		/// <returns>IP Address of the local machine.</returns>
		public static IPAddress AutoDetectIP(bool ignoreIPv6 = false)
		{
			// Returns the first address that passes the filter, or null when the list is empty or
			// every entry is skipped.
			IPHostEntry iphostEntry = Dns.GetHostEntry(Dns.GetHostName());
			IPAddress ipAddress = null;

			foreach (IPAddress ip in iphostEntry.AddressList) 
			{
				// The flag skips every IPv6 entry, so only an IPv4 address can be returned.
				if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ignoreIPv6) continue;
				else
				{
					ipAddress = ip;
					break;
				}
			}

			return ipAddress;
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Returns a string composed from random ASCII uppercase letters.
		/// </summary>
		/// <param name="size">Amount of characters for the string.</param>
		/// <returns>A random string.</returns>
		public static string GenerateSessionHash(int size = 16)
		{
			StringBuilder stringBuilder = new StringBuilder();
			// Four random bytes per character. The value modulo 26 plus 65 gives 'A'..'Z', for
			// example 27 % 26 = 1 gives 'B'. A size of 0 returns an empty string.
			byte[] randomBytes = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				for (int iLoop = 0; iLoop < size; iLoop++)
				{
					rng.GetBytes(randomBytes);
					char c = Convert.ToChar(65 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 26));
					stringBuilder.Append(c);
				}
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Generates a random signed 32bit integer.
		/// </summary>
		/// <returns>A random signed 32bit integer.</returns>
		public static int GeneratePlayerHash()
		{
			// The upper bound of Next is exclusive, so int.MaxValue is never produced.
			return NetHelper.threadedRandom.Next(int.MinValue, int.MaxValue);
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Build a generic session request for the remote server.
		/// </summary>
		public static void MakeGreetingMessageRequest(MemoryWorker worker, KRIJ256Key key)
		{
			// 216 bytes, or 27 blocks of 8.
			int len = 8 * 27;

			worker.RandomBytesForMain(len);
			
			// Bytes 16, 32 and 64 all at zero mark a plain greeting. ValidateWelcomeMessage checks
			// the same offsets.
			worker.Buffer[16] = 0x00;
			worker.Buffer[32] = 0x00;
			worker.Buffer[64] = 0x00;

			// The XOR covers the first 208 bytes and encryption then covers all 216.
			// ValidateWelcomeMessage undoes these in reverse order.
			worker.XORMainWithInner64bitKey(0, len - 8);
			worker.EncryptMain(0, len, key);
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Build a recover session message for the remote server.
		/// </summary>
		public static void MakeRecoverMessageRequest(MemoryWorker worker, byte[] sessionHash, KRIJ256Key key)
		{
			int len = 8 * 27;

			worker.RandomBytesForMain(len);

			// The pattern 0x80, 0x00, 0x80 at bytes 16, 32 and 64 marks a recovery request.
			worker.Buffer[16] = 0x80;
			worker.Buffer[32] = 0x00;
			worker.Buffer[64] = 0x80;
			// The 16-byte session hash sits at bytes 160..175. It is written before the XOR and
			// encryption, so both cover it.
			worker.SetSeek((8 * 20));
			worker.CopyToMain(sessionHash, 0, 16);

			worker.XORMainWithInner64bitKey(0, len - 8);
			worker.EncryptMain(0, len, key);
		}

		/// <summary>
		/// CLIENT ONLY.<br/>
		/// Verify the packet that has come from the server for session related messages.
		/// </summary>
		public static bool ValidateWelcomeMessage(MemoryWorker worker, int offset, int length, out bool sessionRecovery)
		{
			// Decrypt first, then XOR: the reverse of the order used to build the message.
			worker.DecryptMainWithPrivateKey(0, length);
			// The XOR range comes from worker.Seek, not from length, so Seek must reflect the
			// received size.
			worker.XORMainWithInner64bitKey(0, worker.Seek - 8);

			sessionRecovery = false;

			// The empty branch accepts a plain greeting and leaves sessionRecovery false.
			if (worker.Buffer[16] == 0
			&& worker.Buffer[32] == 0
			&& worker.Buffer[64] == 0)
			{ }
			else if (worker.Buffer[16] == 0x80
			&& worker.Buffer[32] == 0
			&& worker.Buffer[64] == 0x80)
			{
				Verbose.ULog("[ValidateRegistrationPacket] RECOVERY SESSION <" + worker.PrintMainBuffer(8 * 20, 16) + ">");
				sessionRecovery = true;
			}
			else
			{
				Verbose.ULog("UNKNOWN GREETING PACKET! " + worker.Buffer[16] + " " + worker.Buffer[32] + " " + worker.Buffer[64]);
				return false;
			}
			return true;
		}
	}
}
