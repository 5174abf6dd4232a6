/*
 * Finds one specific USB HID power device on Windows and exchanges reports with it through
 * SetupAPI, hid.dll and an overlapped file handle. Enumerate yields the interface paths of all
 * present HID devices. Open and ListSerials open each path, keep only the fixed vendor/product
 * pair, and read the HID serial string to select or list devices. An opened instance owns its
 * handle and a FileStream over it, and each ExchangeAsync writes one report and awaits one reply
 * on that stream. DisposeAsync releases both, and Open returns null instead of throwing when
 * nothing matches.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using CydaTro.Core.Lighting.UsbPower;

namespace CydaTro.Hardware.Devices;

/// <summary>Direct Windows HID transport for YKUSH XS only: Yepkit VID/PID, exact serial,
/// 65-byte request/response. No process, CLI, or silent reset.</summary>
public sealed class YkushHidTransport : IUsbPowerTransport, IAsyncDisposable
{
    const uint GenericRead=0x80000000,GenericWrite=0x40000000,FileShareRead=1,FileShareWrite=2,OpenExisting=3,FileFlagOverlapped=0x40000000;
    const uint DigcfPresent=2,DigcfDeviceInterface=16;
    [StructLayout(LayoutKind.Sequential)] struct HiddAttributes{public int Size;public ushort VendorID,ProductID,VersionNumber;}
    [StructLayout(LayoutKind.Sequential)] struct SpDeviceInterfaceData{public int CbSize;public Guid InterfaceClassGuid;public int Flags;public nint Reserved;}
    [DllImport("hid.dll")] static extern void HidD_GetHidGuid(out Guid guid);
    [DllImport("hid.dll",SetLastError=true)] static extern bool HidD_GetAttributes(SafeFileHandle h,ref HiddAttributes a);
    [DllImport("hid.dll",SetLastError=true)] static extern bool HidD_GetSerialNumberString(SafeFileHandle h,byte[] buffer,int length);
    [DllImport("setupapi.dll",SetLastError=true)] static extern nint SetupDiGetClassDevs(ref Guid g,nint e,nint p,uint flags);
    [DllImport("setupapi.dll",SetLastError=true)] static extern bool SetupDiEnumDeviceInterfaces(nint set,nint info,ref Guid g,uint index,ref SpDeviceInterfaceData d);
    [DllImport("setupapi.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool SetupDiGetDeviceInterfaceDetail(nint set,ref SpDeviceInterfaceData d,nint detail,uint size,out uint required,nint info);
    [DllImport("setupapi.dll",SetLastError=true)] static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,nint sec,uint mode,uint flags,nint template);
    readonly SafeFileHandle _handle;
    readonly FileStream _stream;
    /// <summary>
    /// The handle was opened overlapped, so the stream is created for async I/O, with a 65-byte
    /// buffer that matches the report size.
    /// </summary>
    private YkushHidTransport(SafeFileHandle handle){_handle=handle;_stream=new FileStream(handle,FileAccess.ReadWrite,65,true);}

    public static YkushHidTransport? Open(string serial)
    {
        // An invalid serial is rejected before any device is opened.
        if(!OperatingSystem.IsWindows()||!YkushXsProtocol.ValidSerial(serial))return null;
        foreach(var path in Enumerate()){
            var h=CreateFile(path,GenericRead|GenericWrite,FileShareRead|FileShareWrite,nint.Zero,OpenExisting,FileFlagOverlapped,nint.Zero);
            // Paths that cannot be opened for read/write are skipped and their handle released.
            if(h.IsInvalid){h.Dispose();continue;}
            var attrs=new HiddAttributes{Size=Marshal.SizeOf<HiddAttributes>()};
            // The serial must match exactly (ordinal). Every rejected handle is disposed, so only
            // the returned instance keeps one open. Returning from inside the loop disposes the
            // Enumerate iterator, which runs its cleanup.
            if(!HidD_GetAttributes(h,ref attrs)||attrs.VendorID!=0x04D8||attrs.ProductID!=0xF0CD||ReadSerial(h)!=serial){h.Dispose();continue;}
            return new YkushHidTransport(h);
        }
        return null;
    }
    public static IReadOnlyList<string> ListSerials()
    {
        var serials=new List<string>();
        if(!OperatingSystem.IsWindows())return serials;
        foreach(var path in Enumerate()){
            // The path is opened with no access rights and without overlapped mode, only to query
            // attributes and the serial. The using declaration closes it on every iteration.
            using var h=CreateFile(path,0,FileShareRead|FileShareWrite,nint.Zero,OpenExisting,0,nint.Zero);
            if(h.IsInvalid)continue;
            var attrs=new HiddAttributes{Size=Marshal.SizeOf<HiddAttributes>()};
            if(HidD_GetAttributes(h,ref attrs)&&attrs.VendorID==0x04D8&&attrs.ProductID==0xF0CD){
                var serial=ReadSerial(h);if(serial is not null&&YkushXsProtocol.ValidSerial(serial))serials.Add(serial);
            }
        }
        return serials;
    }
    public async Task<byte[]> ExchangeAsync(byte[] report,CancellationToken ct)
    {
        await _stream.WriteAsync(report,ct).ConfigureAwait(false);
        // One read per exchange: a full 65-byte reply is returned as the buffer itself, and a
        // shorter one as a trimmed copy.
        byte[] buf=new byte[65];int n=await _stream.ReadAsync(buf,ct).ConfigureAwait(false);
        return n==buf.Length?buf:buf[..n];
    }
    public ValueTask DisposeAsync(){_stream.Dispose();_handle.Dispose();return ValueTask.CompletedTask;}
    static string? ReadSerial(SafeFileHandle h){
        byte[] b=new byte[256];
        if(!HidD_GetSerialNumberString(h,b,b.Length))return null;
        // The serial is UTF-16. Trailing nulls are trimmed, and the string is also cut at the
        // first remaining null, so any bytes after the terminator are ignored.
        string s=Encoding.Unicode.GetString(b).TrimEnd('\0');
        int nul=s.IndexOf('\0');return nul<0?s:s[..nul];
    }
    static IEnumerable<string> Enumerate(){
        HidD_GetHidGuid(out Guid guid);nint set;
        // Zero or -1 (the invalid handle value) means no device set, and the iterator then yields
        // nothing.
        if((set=SetupDiGetClassDevs(ref guid,nint.Zero,nint.Zero,DigcfPresent|DigcfDeviceInterface))==nint.Zero||set==-1)yield break;
        // The device info list is destroyed when iteration ends or when the consumer stops early.
        try{
            for(uint i=0;;i++){
                var data=new SpDeviceInterfaceData{CbSize=Marshal.SizeOf<SpDeviceInterfaceData>()};
                if(!SetupDiEnumDeviceInterfaces(set,nint.Zero,ref guid,i,ref data))break;
                // The first call passes no buffer only to learn the required size. Its false
                // return is expected and ignored, and a size of zero skips the interface.
                SetupDiGetDeviceInterfaceDetail(set,ref data,nint.Zero,0,out uint need,nint.Zero);
                if(need==0)continue;
                nint detail=Marshal.AllocHGlobal((int)need);
                // The cbSize of the detail struct must be 8 on 64-bit and 6 on 32-bit. The path
                // string starts 4 bytes in, right after that field.
                try{Marshal.WriteInt32(detail,IntPtr.Size==8?8:6);
                    if(SetupDiGetDeviceInterfaceDetail(set,ref data,detail,need,out _,nint.Zero)){var p=Marshal.PtrToStringUni(detail+4);if(!string.IsNullOrEmpty(p))yield return p;}}
                finally{Marshal.FreeHGlobal(detail);}}
        }finally{SetupDiDestroyDeviceInfoList(set);}
    }
}
