/*
 * Defines two ulong bit masks, for bit 40 and bit 41, which never overlap.
 */
namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
	internal static class BitFields {
		public const ulong FUNCTION_FLAG	= 0x0000010000000000;
		public const ulong SUBFUNCTION_FLAG	= 0x0000020000000000;
	}
}
