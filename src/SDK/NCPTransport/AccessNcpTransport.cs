/*
 * Abstract base for a device transport: subclasses implement connecting, raw writes and
 * request/response exchange, and keep _isConnected current so Connected reflects it. When a
 * subclass receives unsolicited messages or heat reports, it calls the protected On methods, which
 * forward them to handler properties that callers may replace at any time.
 */
using NCPTransportAPI;
using TelmetryInfra;

namespace NCPTransport
{
	public delegate void UnsolicitedMessageCallback(DeviceMessage message);

	public delegate void HeatReportDelegate(byte[] heatReport);

	public abstract class AccessNcpTransport
	{
		protected bool _isConnected;
		protected byte _deviceIndex;

		protected AccessNcpTransport(UnsolicitedMessageCallback unsolicitedMessageCallback,
			HostTelemetryClient telemetryClient, HeatReportDelegate heatReportDelegate)
		{
			UnsolicitedMessageHandler = unsolicitedMessageCallback;
			HeatReportHandler = heatReportDelegate;
		}

		public UnsolicitedMessageCallback UnsolicitedMessageHandler { get; set; }

		public HeatReportDelegate HeatReportHandler { get; set; }

		public bool Connected => _isConnected;

		public abstract bool Connect();

		public abstract void Disconnect();

		protected abstract bool Write(byte[] buffer);

		/// <summary>
		/// The reply comes back through response, while the return value reports success.
		/// </summary>
		public abstract bool WriteMessage(byte group, byte code, byte[] payload, bool isWait, out byte[] response,
			uint timeout, byte entityId = 0);

		protected void OnUnsolicitedMessageReceived(DeviceMessage message)
		{
			// With no handler set, the message is dropped silently.
			UnsolicitedMessageHandler?.Invoke(message);
		}

		protected void OnHeatMessageReceived(byte[] heatReport)
		{
			HeatReportHandler?.Invoke(heatReport);
		}
	}
}
