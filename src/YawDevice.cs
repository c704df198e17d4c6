/*
 * Holds the data for one device. The constructor fixes the address, ports, name and status, while
 * the type, version, DOFs, calibration flag, occupancy and position stay settable for later
 * updates.
 */
using System.Net;
using UnityEngine;

public enum YawDeviceStatus { AVAILABLE, RESERVED }

public class YawDevice
{
	// The device's ports: TCP control, UDP discovery and motion commands
	public const int TCP_PORT = 50020;
	public const int UDP_PORT = 50010;

	public IPAddress IPAddress { get; private set; }
	public int TCPPort { get; private set; }
	public int UDPPort { get; private set; }
	public string Name { get; private set; }
	public YawDeviceStatus Status { get; private set; }
	public DeviceType DeviceType { get; set; }
	public int Version { get; set; }
	public DOFs Dofs { get; set; }
	public bool CalibrationNeeded { get; set; }
	public bool Occupied { get; set; }
	public Vector3 ActualPosition { get; set; }
	public Vector3 simoffset;

	public YawDevice(IPAddress ipAddress, int tcpPort, int udpPort, string name, YawDeviceStatus status)
	{
		IPAddress = ipAddress;
		TCPPort = tcpPort;
		UDPPort = udpPort;
		Name = name;
		Status = status;
	}
}
