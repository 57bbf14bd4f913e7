/*
 * Stands in for an Apple-accessory Bluetooth device on Android: it lists no paired devices, never
 * starts, never runs, and stops without doing anything.
 */
using NorvoRo;

namespace JalleBex.Droid;

public class AndroidMfiBTDevice : iMfiBTDevice
{
	public string GetLastError() => "not implemented yet";
	public System.Collections.ArrayList GetPairedDevices()
	{
		return new System.Collections.ArrayList();
	}
	public async Task<bool> Start(string deviceName, GpsController state)
	{
		return false;
	}
	public bool IsRunning()
	{
		return false;
	}
	public void Stop()
	{
	}

}
