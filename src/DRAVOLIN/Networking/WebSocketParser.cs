using System;
using System.Net.Sockets;

using DRAVOLIN.Memory;
using DRAVOLIN.Reporter;

namespace DRAVOLIN.Networking
{
	/// <summary>
	/// COMMON public.<br/>
	/// The web socket parser.
	/// </summary>
	public sealed class WebSocketParser
	{
		public PARSER_STATE state;
		private readonly int bufferLimit;

		// websocket defs
		private readonly byte[] wsCloseUMBytes = new byte[2] { 0x88, 0x00 };
		/// <summary>
		/// Control frames with a zero-length payload.
		/// </summary>
		private readonly byte[] wsPingUMBytes = new byte[2] { 0x89, 0x00 };
		private readonly byte[] wsPongUMBytes = new byte[2] { 0x8A, 0x00 };
		/// <summary>
		/// The masked variants set bit 7 of the length byte and are followed by the 4-byte mask
		/// key.
		/// </summary>
		private readonly byte[] wsCloseMBytes = new byte[6] { 0x88, 0x80, 0x7A, 0x79, 0x65, 0x66 };
		private readonly byte[] wsPingMBytes = new byte[6] { 0x89, 0x80, 0x7A, 0x79, 0x65, 0x66 };
		private readonly byte[] wsPongMBytes = new byte[6] { 0x8A, 0x80, 0x7A, 0x79, 0x65, 0x66 };

		// on pong, after ping etc
		private readonly Action<MemoryWorker> onPing;
		private readonly Action<MemoryWorker> onPong;
		private readonly Action<MemoryWorker> onConnectionClose;

		/// <summary>
		/// COMMON public.<br/>
		/// Construct a new web socket parser.
		/// </summary>
		/// <param name="bufferLimit"></param>
		/// <param name="onPing"></param>
		/// <param name="onPong"></param>
		/// <param name="onConnectionClose"></param>
		public WebSocketParser(
			int bufferLimit,
			Action<MemoryWorker> onPing,
			Action<MemoryWorker> onPong,
			Action<MemoryWorker> onConnectionClose)
		{
			this.bufferLimit			= bufferLimit;
			this.onPing					= onPing;
			this.onPong					= onPong;
			this.onConnectionClose		= onConnectionClose;
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Sends the worker's data as web socket frames. On time out FALSE is returned, and the worker is freed
		/// unless a callback was given: an asynchronous send still holds it and leaves it to the callback.
		/// </summary>
		/// <returns></returns>
		public bool Send(Socket remoteSocket, MemoryWorker worker, bool maskFrame = true, AsyncCallback callback = null)
		{
			// Ceiling division. A Seek of 2500 gives 3 chunks of 1024, 1024 and 452 bytes. A Seek
			// of 0 gives no frames.
			int iChunkCount = (worker.Seek + WebSockets.WS_MSG_SIZE - 1) / WebSockets.WS_MSG_SIZE;
			int iAmountBackup = worker.Seek;
			worker.ResetSeeks();
			for (int iLoopChunk = 1; iLoopChunk <= iChunkCount; iLoopChunk++)
			{
				int iAmountOfData = iAmountBackup - worker.Seek;
				int iAmountOfCurrentData = iAmountOfData < WebSockets.WS_MSG_SIZE ? iAmountOfData : WebSockets.WS_MSG_SIZE;

				// 0x82 is a single final binary frame, 0x02 the first fragment, 0x80 the final
				// continuation and 0x00 a middle continuation.
				if (iLoopChunk == 1 && iChunkCount == 1) 
					worker.WriteToScratch((byte)0x82);
				else if (iLoopChunk == 1 && iChunkCount > 1) 
					worker.WriteToScratch((byte)0x02);
				else if (iLoopChunk == iChunkCount) 
					worker.WriteToScratch((byte)0x80);
				else if (iLoopChunk > 1) 
					worker.WriteToScratch((byte)0x00);

				// Lengths below 126 fit in 7 bits. Lengths from 126 to 65535 use marker 126 plus a
				// 16-bit big-endian length. Anything larger uses marker 127 plus a 64-bit length.
				// Bit 7 flags masking.
				if (iAmountOfCurrentData > 0 && iAmountOfCurrentData < 126) 
					worker.WriteToScratch(maskFrame ? (byte)(128 + iAmountOfCurrentData) : (byte)(iAmountOfCurrentData));
				else if (iAmountOfCurrentData > 125 && iAmountOfCurrentData <= 65535)
				{
					worker.WriteToScratch(maskFrame ? (byte)(0xFE) : (byte)(0x7E));
					worker.WriteAsInt16ToScratchAsReversed(iAmountOfCurrentData);
				}
				else
				{
					worker.WriteToScratch(maskFrame ? (byte)(0xFF) : (byte)(0x7F));
					worker.WriteInt32AsInt64ToScratch(iAmountOfCurrentData);
				}

				// The masked path XORs the payload into scratch. The unmasked path copies it raw.
				// Both advance from the main Seek.
				if (maskFrame) worker.XOR4ToScratch(iAmountOfCurrentData);
				else worker.CopyFromMainToScratch(worker.Seek, iAmountOfCurrentData);
			}

			if (callback == null)
			{
				// 250000 microseconds is 0.25 s. The worker is freed only on timeout; on success
				// the caller still owns it.
				if (remoteSocket.Poll(250000, SelectMode.SelectWrite))
				{
					remoteSocket.Send(worker.WorkBuffer, 0, worker.ScratchSeek, SocketFlags.None);
					return true;
				}
				else
				{
					Verbose.ULog("[Net][WebSockets] Send time out!");
					worker.Free(false);
					return false;
				}
			}
			else
			{
				// The worker is passed as the async state. The wait lasts at most 500 ms; after it the
				// send goes on, and the callback still receives and frees the worker.
				var iar = remoteSocket.BeginSend(worker.WorkBuffer, 0, worker.ScratchSeek, SocketFlags.None, callback, worker);
				if (!iar.AsyncWaitHandle.WaitOne(500, true))
				{
					Verbose.ULog("[Net][WebSockets](Async) Send time out!");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// COMMON public.<br/>
		/// If a connection returns an empty response, it means there are no more messages queued, 
		/// you can also be sure the connection is reset (based on Microsoft Documentation).
		/// </summary>
		/// <param name="remoteSocket"></param>
		/// <param name="worker"></param>
		/// <returns></returns>
		public bool Receive(Socket remoteSocket, MemoryWorker worker)
		{
			worker.ResetSeeks();		// this resets the work buffer's seek

			while (true)
			{
				// Every frame starts with a 2-byte header read into WorkBuffer at offset 0.
				int iLengthRemaining = 2;
				int iTotalBytesReceived = 0;
				int localSeek;

				worker.SetScratchSeek(0);

				while (iLengthRemaining > 0)
				{
					// A zero-byte read means the peer closed the connection, so the method throws.
					int iReceivedAmount = remoteSocket.Receive(worker.WorkBuffer, iTotalBytesReceived, iLengthRemaining, SocketFlags.None);

					if (iReceivedAmount == 0)
						throw new Exception("WSE0003");
					
					iLengthRemaining -= iReceivedAmount;
					iTotalBytesReceived += iReceivedAmount;
				}

				byte opcode = worker.ReadByteFromScratch();

				bool isCompleted = true;
				bool isSpecialOp = false;
				Action special = null;
				
				// Only these first bytes are accepted. Any other value, including text frames,
				// throws.
				switch (opcode)
				{
					case 0x88:
						isSpecialOp = true;
						special = () => this.onConnectionClose(worker);
						break;
					case 0x89:
						isSpecialOp = true;
						special = () => this.onPing(worker);
						break;
					case 0x8A:
						isSpecialOp = true;
						special = () => this.onPong(worker);
						break;
					case 0x80:
						break;
					case 0x82:
						break;
					case 0x00:
						isCompleted = false;
						break;
					case 0x02:
						isCompleted = false;
						break;
					default:
						throw new Exception("[WebSockets:Receive] Got unknown opcode: " + opcode);
				}

				byte amountOfData = worker.ReadByteFromScratch();
				bool isMasked = worker.isBitSet(amountOfData, 7);
				// Removes the mask bit to leave the 7-bit length or the 126/127 marker.
				int length = (isMasked ? amountOfData - 0x80 : amountOfData);

				// localSeek is where the mask key or payload begins in scratch after the extended
				// length.
				localSeek = 0;
				int recvLen = 0;
				if (length < 126)
				{
					localSeek = 2;
					recvLen += length;
					if (isMasked)
					{
						iLengthRemaining = 4;
						while (iLengthRemaining > 0)
						{
							int amountReceived = remoteSocket.Receive(worker.WorkBuffer, iTotalBytesReceived, iLengthRemaining, SocketFlags.None);
							
							if (amountReceived == 0)
								throw new Exception("WSE0003");
							
							iTotalBytesReceived += amountReceived;
							iLengthRemaining -= amountReceived;
						}
					}
				}
				else if (length == 126)
				{
					localSeek = 4;
					iLengthRemaining = (isMasked ? 6 : 2);

					while (iLengthRemaining > 0)
					{
						int amountReceived = remoteSocket.Receive(worker.WorkBuffer, iTotalBytesReceived, iLengthRemaining, SocketFlags.None);
						
						if (amountReceived == 0)
							throw new Exception("WSE0003");
						
						iTotalBytesReceived += amountReceived;
						iLengthRemaining -= amountReceived;
					}

					recvLen += worker.Read2ByteAsInt32FromScratchInReverse();
				}
				else if (length == 127)
				{
					localSeek = 10;
					iLengthRemaining = (isMasked ? 12 : 8);

					while (iLengthRemaining > 0)
					{
						int amountReceived = remoteSocket.Receive(worker.WorkBuffer, iTotalBytesReceived, iLengthRemaining, SocketFlags.None);
						
						if (amountReceived == 0)
							throw new Exception("WSE0003");

						iTotalBytesReceived += amountReceived;
						iLengthRemaining -= amountReceived;
					}

					// Only the low 32 bits of the 64-bit length are used.
					recvLen += worker.ReadInt32AsInt64FromScratchInReverse();
				}

				iLengthRemaining = recvLen;

				// The size is checked before any payload is read, so an oversized frame never
				// fills the buffer.
				if (recvLen < 0 || recvLen > this.bufferLimit)
				{
					throw new Exception("[WebSocket:Receive] Received illegal size: <" + recvLen + 
					                    " bytes> Limit @ " + this.bufferLimit + " bytes");
				}
				
				if (recvLen >= worker.MaxBufferSize)
				{
					throw new Exception("[WebSocket:Receive] Message is bigger than memoryworker's buffer!");
				}
				
				while (iLengthRemaining > 0)
				{
					int amountReceived = remoteSocket.Receive(worker.WorkBuffer, iTotalBytesReceived, iLengthRemaining, SocketFlags.None);
					
					if (amountReceived == 0)
						throw new Exception("WSE0003");
					
					iTotalBytesReceived += amountReceived;
					iLengthRemaining -= amountReceived;
				}

				// read the data into the main buffer and decrypt it
				if (isMasked) worker.DeXOR4FromScratch(localSeek, recvLen);
				else worker.CopyFromScratchToMain(localSeek, recvLen);

				// finally, check if a special opcode is to be handled..
				if (isSpecialOp)
				{
					// Control frames run their callback and return false, ending this receive.
					special();
					return false;
				}

				// Fragment opcodes 0x00 and 0x02 loop to the next frame, appending to the main
				// buffer.
				if (isCompleted) 
					break;
			}
			return true;
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Send a websocket ping.
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="mask"></param>
		public void SendWebSocketPING(Socket socket, bool mask)
		{
			socket.Send((mask) ? wsPingMBytes : wsPingUMBytes);
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Send a websocket pong.
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="mask"></param>
		public void SendWebSocketPONG(Socket socket, bool mask)
		{
			socket.Send((mask) ? wsPongMBytes : wsPongUMBytes);
		}

		/// <summary>
		/// COMMON public.<br/>
		/// Send a web socket close command.
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="mask"></param>
		public void SendWebSocketClose(Socket socket, bool mask)
		{
			socket.Send((mask) ? wsCloseMBytes : wsCloseUMBytes);
		}
	}
}
