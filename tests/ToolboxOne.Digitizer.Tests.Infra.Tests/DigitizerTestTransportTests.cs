/*
 * Exercises DigitizerTestTransport, which replays scripted replies: AddExpectedResponse queues a
 * reply under a key of group, code and entity id, and WriteMessage hands them back one at a time.
 * xUnit creates a new class instance per test, so each test gets a fresh transport and
 * cancellation source. The Start methods take a callback that sees the payloads sent so far and
 * pass its results to the handlers. Await blocks until a handler fires, then cancels the token to
 * stop that loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DigitizerTools.Common;
using NCPTransportAPI;
using Xunit;

namespace ToolboxOne.Digitizer.TestsInfra.Tests
{
	public class DigitizerTestTransportTests
	{
		private static readonly NcpMessageKeyStruct mKey = new NcpMessageKeyStruct { MessageGroup = (MessageGroup) 1, Code = 2, EntityId = 3 };

		private readonly DigitizerTestTransport mTransport = new DigitizerTestTransport();

		private readonly CancellationTokenSource mCts = new CancellationTokenSource();

		private byte[] Send(NcpMessageKeyStruct key, byte payload = 0)
		{
			// Splits the key back into WriteMessage's raw arguments; the one-byte payload lets
			// later tests recognise what was sent.
			mTransport.WriteMessage((byte) key.MessageGroup, key.Code, new[] { payload }, true, out var response, 100, key.EntityId);
			return response;
		}

		private T Await<T>(TaskCompletionSource<T> received)
		{
			Assert.True(received.Task.Wait(5000));
			// Cancelling only after the result arrives keeps the background loop running until the
			// handler has fired.
			mCts.Cancel();
			return received.Task.Result;
		}

		[Fact]
		public void WriteMessage_ReturnsQueuedResponsesPerKeyInOrder()
		{
			var otherKey = mKey;
			// Differs from mKey only in entity id, so the queues must be kept per full key.
			otherKey.EntityId = 4;
			mTransport.Connect();
			mTransport.AddExpectedResponse(mKey, new byte[] { 1 });
			mTransport.AddExpectedResponse(mKey, new byte[] { 2 });
			mTransport.AddExpectedResponse(otherKey, new byte[] { 9 });

			// Sent first although queued last, so the order holds within a key, not across keys.
			Assert.Equal(new byte[] { 9 }, Send(otherKey));
			Assert.Equal(new byte[] { 1 }, Send(mKey));
			Assert.Equal(new byte[] { 2 }, Send(mKey));
		}

		[Fact]
		public void WriteMessage_ThrowsWhenNoResponseIsLeftOrFirmwareFails()
		{
			mTransport.Connect();
			Assert.Throws<TestTransportExpectedResultNotSetException>(() => Send(mKey));
			// A null reply with code 5 should raise FirmwareErrorException and use up the entry.
			mTransport.AddExpectedResponse(mKey, null, 5);
			Assert.Throws<FirmwareErrorException>(() => Send(mKey));
			Assert.Throws<TestTransportExpectedResultNotSetException>(() => Send(mKey));
		}

		[Fact]
		public void ConnectAndDisconnect_SetTheStateWriteMessageChecks()
		{
			mTransport.AddExpectedResponse(mKey, null);
			// xUnit's Throws matches the exact type, so this expects a plain Exception.
			Assert.Throws<Exception>(() => Send(mKey));
			mTransport.Connect();
			mTransport.Disconnect();
			Assert.Throws<Exception>(() => Send(mKey));
		}

		[Fact]
		public void Clear_ForgetsResponsesAndSentPayloads()
		{
			var sentCount = new TaskCompletionSource<int>();
			mTransport.Connect();
			mTransport.AddExpectedResponse(mKey, null);
			mTransport.AddExpectedResponse(mKey, null);
			Send(mKey);
			mTransport.Clear();

			mTransport.StartSendingHeatMessages((i, sent) => { sentCount.TrySetResult(sent.Count); return null; }, mCts);
			Assert.Equal(0, Await(sentCount));
			Assert.Throws<TestTransportExpectedResultNotSetException>(() => Send(mKey));
		}

		[Fact]
		public void StartSendingUnsolicitedMessages_PassesMessagesMadeFromSentPayloadsToCallback()
		{
			var message = new DeviceMessage();
			var received = new TaskCompletionSource<DeviceMessage>();
			mTransport.UnsolicitedMessageHandler = m => received.TrySetResult(m);
			mTransport.Connect();
			mTransport.AddExpectedResponse(mKey, null);
			Send(mKey, 7);

			mTransport.StartSendingUnsolicitedMessages((i, sent) =>
				sent.TryDequeue(out var s) && s.Item1.Equals(mKey) && s.Item2[0] == 7 ? message : null, mCts);
			Assert.Same(message, Await(received));
		}

		[Fact]
		public void StartSendingHeatMessages_PassesReportsToCallback()
		{
			var received = new TaskCompletionSource<byte[]>();
			mTransport.HeatReportHandler = report => received.TrySetResult(report);

			mTransport.StartSendingHeatMessages((i, sent) => new[] { (byte) i }, mCts);
			// TrySetResult keeps the first report, so { 0 } shows the first call's index is 0.
			Assert.Equal(new byte[] { 0 }, Await(received));
		}
	}
}
