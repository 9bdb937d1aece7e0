/*
 * Carries no data; tests tell instances apart only by reference.
 */
namespace NCPTransportAPI
{
	public class DeviceMessage
	{
	}
}
