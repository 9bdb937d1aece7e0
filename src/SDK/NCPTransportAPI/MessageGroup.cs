/*
 * Byte-backed enum with no named members, so groups are cast from numbers.
 */
namespace NCPTransportAPI
{
	public enum MessageGroup : byte
	{
	}
}
