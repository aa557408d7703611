/*
 * Declares a callback type that yields firmware bytes from a revision string and a cipher.
 */
using System;
using Common.Interfaces;

namespace Devices.Communication.Selsania.Toolkit
{
	public delegate byte[] GetFirmwareDelegate(String FirmwareRev, ICipher cipher);
}
