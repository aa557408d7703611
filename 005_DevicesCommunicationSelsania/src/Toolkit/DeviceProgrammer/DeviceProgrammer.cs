/*
 * Declares the value sets shared by the device programmer: model kinds, outcomes of a device
 * reset, and combinable status bits.
 */
using System;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
	/// <summary>
	/// Numbering starts at 1, so a default or zero ModelType matches no named model.
	/// </summary>
	public enum ModelType {
		Ford5Button = 1,
		Gm5Button,
		Dodge5Button,
		FordLinq,
		GmLinq,
		DodgeLinq,
		MviLinq,
		Ford3Button,
		Gm3Button,
		Dodge3Button,
		FordBanksFlash,
		GMBanksFlash,
		DodgeBanksFlash
	}
	
	/// <summary>
	/// Members take the implicit values 0 to 3, so SUCCESS is 3.
	/// </summary>
	public enum ResetDeviceResult {
		SERIAL_ACK_TIMEOUT,
		GUI_ACK_TIMEOUT,
		BOOT_MODE_DETECTED,
		SUCCESS
	}
	
	[Flags]
	public enum StatusFlags
	{
		/// <summary>
		/// Each named flag is a single distinct bit, so any mix can be OR-ed and tested
		/// independently; zero means none set.
		/// </summary>
		NotSet				= 0x00,
		
		UpToDate				= 0x01,
		
		NeedsUpdate				= 0x02,
		
		NeedsFirmware			= 0x04,
		OneShotAvailable		= 0x08,
		NotSupported			= 0x10,
		
		UpdateAvailable			= 0x20,
		PackageAvailable		= 0x40,
		OneShotFirmware			= 0x80
	}
}
