// Stand-in for the outside host telemetry client: the transport takes one, and nothing here calls it.
namespace TelmetryInfra
{
	public class HostTelemetryClient
	{
	}
}
