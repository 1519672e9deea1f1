/*
 * Attaches the Beldetro_v20 file-system minifilter to volumes and reports on them, using WMI
 * Win32_Volume and FltLib. Both public walkers check each volume with ProbeVolume, which opens the
 * volume and sends a control request whose reply is read as a VolumeInfoBuffer. AttachToVolumes
 * attaches only where the state reads as not attached, and CollectAttachedVolumes joins the drive
 * letters of those same volumes. Every error is swallowed, either per volume or for the whole
 * walk, so callers see neither failures nor which volumes were skipped.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

public sealed partial class MinifilterController
{
	[DllImport("FltLib.dll", CharSet = CharSet.Auto)]
	private static extern int FilterDetach(string lpFilterName, string lpVolumeName, string lpInstanceName);

	[DllImport("FltLib.dll", CharSet = CharSet.Auto)]
	private static extern int FilterAttach(string lpFilterName, string lpVolumeName, string lpInstanceName, uint dwCreatedInstanceNameLength, ref string lpCreatedInstanceName);

	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	private static extern uint CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] uint access, [MarshalAs(UnmanagedType.U4)] uint share, int securityAttributes, [MarshalAs(UnmanagedType.U4)] uint creationDisposition, [MarshalAs(UnmanagedType.U4)] uint flags, int template);

	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	private static extern int DeviceIoControl(uint deviceHandle, uint controlCode, ref MinifilterController.QueryRequest ctxPartitionInstanceInformation, int inBufferSize, IntPtr outputBuffer, int outBufferSize, [In] [MarshalAs(UnmanagedType.U4)] ref uint bytesReturned, int overlapped);

	[DllImport("kernel32.dll")]
	public static extern uint CloseHandle(uint hObject);

	public void Placeholder()
	{
	}

	public void AttachToVolumes()
	{
		try
		{
			ManagementClass instanceClass = new ManagementClass("Win32_Volume");
			foreach (ManagementBaseObject _volumeClassObj in instanceClass.GetInstances())
			{
				ManagementObject volumeClassObj = (ManagementObject)_volumeClassObj;
				try
				{
					string str = string.Empty;
					// A volume with no drive letter makes ToString throw, and the inner catch
					// skips that volume.
					MinifilterController.FilterVolumeType volumeType = this.ProbeVolume(volumeClassObj["DriveLetter"].ToString());
					if (volumeType == MinifilterController.FilterVolumeType.CtxFilterStateNotAttached)
					{
						try
						{
							if (!Directory.Exists(volumeClassObj["DriveLetter"].ToString() + "\\System Volume Information"))
							{
								Directory.CreateDirectory(volumeClassObj["DriveLetter"].ToString() + StringTable.Get(555742245));
							}
						}
						catch (Exception)
						{
						}
						// A null instance name asks for the default instance, and the return code
						// is discarded.
						MinifilterController.FilterAttach("Beldetro_v20", volumeClassObj["DriveLetter"].ToString(), null, 0u, ref str);
					}
				}
				catch (Exception)
				{
				}
			}
		}
		catch (Exception)
		{
		}
	}

	public string CollectAttachedVolumes()
	{
		string str = string.Empty;
		try
		{
			ManagementClass instanceClass = new ManagementClass("Win32_Volume");
			foreach (ManagementBaseObject _volumeClassObj in instanceClass.GetInstances())
			{
				ManagementObject volumeClassObj = (ManagementObject)_volumeClassObj;
				try
				{
					MinifilterController.FilterVolumeType volumeType = this.ProbeVolume(volumeClassObj["DriveLetter"].ToString());
					if (volumeType == MinifilterController.FilterVolumeType.CtxFilterStateNotAttached)
					{
						// Letters are joined with no separator, so C: and D: give "C:D:". An empty
						// result means no volume matched or the walk failed.
						str += volumeClassObj["DriveLetter"].ToString();
					}
				}
				catch (Exception)
				{
				}
			}
		}
		catch (Exception)
		{
		}
		return str;
	}

	private MinifilterController.FilterVolumeType ProbeVolume(string szVolumeName)
	{
		// The default is CtxFilterStateNotAttached (0), so an unopenable volume or a failed
		// request reads as not attached, and AttachToVolumes will try to attach it.
		MinifilterController.FilterVolumeType result = default(MinifilterController.FilterVolumeType);
		string fileName = "\\\\.\\" + szVolumeName;
		// Zero access with read/write sharing and OPEN_EXISTING opens the volume for control
		// requests only. 4294967295 is INVALID_HANDLE_VALUE.
		uint deviceHandle = MinifilterController.CreateFile(fileName, 0u, 3u, 0, 3u, 0u, 0);
		if (deviceHandle != 4294967295u)
		{
			MinifilterController.QueryRequest request = default(MinifilterController.QueryRequest);
			uint num = 0u;
			request.RequestType = default(MinifilterController.RequestKind);
			request.RequestFlags = default(MinifilterController.RequestFlag);
			// The reply lands in a 1000-byte unmanaged buffer, which is freed below together with
			// the handle.
			IntPtr intPtr = Marshal.AllocHGlobal(1000);
			int flag = MinifilterController.DeviceIoControl(deviceHandle, 2954240u, ref request, Marshal.SizeOf(request), intPtr, 1000, ref num, 0);
			if (flag != 0)
			{
				result = ((MinifilterController.VolumeInfoBuffer)Marshal.PtrToStructure(intPtr, typeof(MinifilterController.VolumeInfoBuffer))).VolumeType;
			}
			Marshal.FreeHGlobal(intPtr);
			MinifilterController.CloseHandle(deviceHandle);
		}
		return result;
	}

	public sealed class VolumeEntry
	{
		public string DeviceName;

		public bool IsMounted;
	}

	/// <summary>
	/// Laid out sequentially to match the reply buffer; only VolumeType is read from it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct VolumeInfoBuffer
	{
		public uint Version;

		public uint Flags;

		public char Delimiter;

		public char Separator;

		public byte MajorCode;

		public byte MinorCode;

		public uint Reserved1;

		public uint Reserved2;

		public uint Reserved3;

		public uint Reserved4;

		public MinifilterController.FilterVolumeType VolumeType;

		public uint Reserved5;

		public IntPtr Reserved6;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct QueryRequest
	{
		public MinifilterController.RequestKind RequestType;

		public MinifilterController.RequestFlag RequestFlags;

		public IntPtr Buffer;
	}

	/// <summary>
	/// Only the zero value has a name, so any other state in the reply is an unnamed value.
	/// </summary>
	internal enum FilterVolumeType
	{
		CtxFilterStateNotAttached
	}

	/// <summary>
	/// This enum and RequestFlag are empty, so each request carries a type and flags of 0.
	/// </summary>
	internal enum RequestKind
	{
	}

	internal enum RequestFlag
	{
	}
}
