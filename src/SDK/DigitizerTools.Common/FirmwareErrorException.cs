/*
 * Exception that carries the raw return code reported by firmware.
 */
using System;

namespace DigitizerTools.Common
{
	public class FirmwareErrorException : Exception
	{
		public FirmwareErrorException(uint returnCode) : base("Firmware returned error code " + returnCode)
		{
			ReturnCode = returnCode;
		}

		public uint ReturnCode { get; }
	}
}
