/*
 * Stands in for a device transport in tests. Callers queue canned responses per group, code and
 * entity key. Each WriteMessage records the outgoing payload and returns the next queued response
 * for its key. It throws when none is queued or when the queued return code is nonzero. Sent
 * payloads collect in one queue, which the background loops pass to test delegates; those turn
 * them into unsolicited or heat messages for the base class's receive handlers. Connect must be
 * called before WriteMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DigitizerTools.Common;
using NCPTransport;
using NCPTransportAPI;

namespace ToolboxOne.Digitizer.TestsInfra
{
	public class TestTransportExpectedResultNotSetException : Exception
	{
		public TestTransportExpectedResultNotSetException(string message) : base(message)
		{
		}
	}

	public struct NcpMessageKeyStruct
	{
		public MessageGroup MessageGroup;
		public byte Code;
		public byte EntityId;
	}

	public delegate byte[] SendHeatMessages(int i, Queue<(NcpMessageKeyStruct,byte[])> dataQueue);

	public delegate DeviceMessage SendUnsolicitedMessages(int i, Queue<(NcpMessageKeyStruct, byte[])> dataQueue);

	public class DigitizerTestTransport : AccessNcpTransport
	{
		/// <summary>
		/// Responses for a key are served first in, first out, one per send, so adding two for one
		/// key answers two sends in that order.
		/// </summary>
		private readonly Dictionary<NcpMessageKeyStruct, Queue<(byte[], uint)>> mMapMessageGroupToExpectedResponse =
			new Dictionary<NcpMessageKeyStruct, Queue<(byte[], uint)>>();

		/// <summary>
		/// Holds every sent key and payload, in send order, as input for the delegates.
		/// </summary>
		private readonly Queue<(NcpMessageKeyStruct, byte[])> mOutputPayloadsQueue = new Queue<(NcpMessageKeyStruct,
			byte[])>();

		/// <summary>
		/// Passes null for all three base arguments; nothing reaches a real device because Write is
		/// never supported.
		/// </summary>
		public DigitizerTestTransport() : base(null, null, null)
		{
		}

		public void SetDeviceIndex(byte deviceIndex)
		{
			_deviceIndex = deviceIndex;
		}


		public void AddExpectedResponse(NcpMessageKeyStruct key, byte[] expectedResponse, uint returnCode = 0)
		{
			if (!mMapMessageGroupToExpectedResponse.ContainsKey(key))
			{
				mMapMessageGroupToExpectedResponse[key] = new Queue<(byte[], uint)>();
			}

			mMapMessageGroupToExpectedResponse[key].Enqueue((expectedResponse, returnCode));
		}

		public void Clear()
		{
			mMapMessageGroupToExpectedResponse.Clear();
			mOutputPayloadsQueue.Clear();
		}

		public override bool Connect()
		{
			_isConnected = true;
			return true;
		}

		public override void Disconnect()
		{
			_isConnected = false;
		}

		protected override bool Write(byte[] buffer)
		{
			throw new NotSupportedException();
		}

		public override bool WriteMessage(byte group, byte code, byte[] payload, bool isWait, out byte[] response,
			uint timeout, byte entityId = 0)
		{
			if (!Connected)
			{
				throw new Exception("Transport is not connected");
			}

			var key = new NcpMessageKeyStruct
			{
				MessageGroup = (MessageGroup) group,
				Code = code,
				EntityId = entityId
			};

			// Recorded before the response lookup, so a send that then throws still shows up for
			// the delegates.
			mOutputPayloadsQueue.Enqueue((key, payload));

			if (!mMapMessageGroupToExpectedResponse.ContainsKey(key))
			{
				throw new TestTransportExpectedResultNotSetException("Expected response was not set for MessageGroup " +
				                                                     Enum.GetName(typeof(MessageGroup),
					                                                     group));
			}

			// The key was set up but its queue is drained, meaning the command was sent more times
			// than responses were added.
			if (mMapMessageGroupToExpectedResponse[key].Count == 0)
			{
				throw new TestTransportExpectedResultNotSetException("Number of expected responses added for MessageGroup " +
				                                                     Enum.GetName(typeof(MessageGroup),
					                                                     group) +
				                                                     " does not match the number of times the command is sent.");
			}

			var (bytesResponse, returnCode) = mMapMessageGroupToExpectedResponse[key].Dequeue();

			// A nonzero code still consumes the entry, and the send fails as a firmware error
			// instead of returning bytes.
			if (returnCode != 0)
			{
				throw new FirmwareErrorException(returnCode);
			}

			response = bytesResponse;
			return true;
		}

		public void StartSendingUnsolicitedMessages(SendUnsolicitedMessages sendUnsolicitedMessagesDelegate,
			CancellationTokenSource ct)
		{
			Task.Run(() =>
			{
				int i = 0;
				// Spins until cancellation. i counts only messages actually raised, so a delegate
				// returning null is called again with the same i.
				while (!ct.IsCancellationRequested)
				{
					var message = sendUnsolicitedMessagesDelegate(i, mOutputPayloadsQueue);
					if (message != null)
					{
						OnUnsolicitedMessageReceived(message);
						i++;
					}
				}
			});
		}

		public void StartSendingHeatMessages(SendHeatMessages sendHeatMessagesDelegate,
			CancellationTokenSource ct)
		{
			Task.Run(() =>
			{
				int i = 0;
				// Same loop as for unsolicited messages: i advances only when a heat message is
				// returned.
				while (!ct.IsCancellationRequested)
				{
					var heatMessage = sendHeatMessagesDelegate(i, mOutputPayloadsQueue);
					if (heatMessage != null)
					{
						OnHeatMessageReceived(heatMessage);
						i++;
					}
				}
			});
		}
	}
}
