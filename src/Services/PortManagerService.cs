/*
 * Reads and adds spooler printer ports. GetInstalledPorts calls EnumPorts twice: first to learn
 * the buffer size, then to fill an unmanaged buffer, from which it copies each PORT_INFO_2 into a
 * managed PortInfo before freeing the buffer. AddNetworkPort goes through WMI instead, creating
 * and saving a Win32_TCPIPPrinterPort instance on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Serilog;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    /// <summary>
    /// Reads and adds the printer ports of the Windows print spooler.
    /// </summary>
    public class PortManagerService : IPortManagerService
    {
        /// <summary>
        /// Field order and Unicode strings must match the native PORT_INFO_2, because
        /// PtrToStructure maps the fields in this sequence.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PORT_INFO_2
        {
            public string pPortName;
            public string pMonitorName;
            public string pDescription;
            public int fPortType;
            public int Reserved;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPorts(string pName, int level, IntPtr pPorts, int cbBuf, out int pcbNeeded, out int pcReturned);

        /// <summary>
        /// The spooler's ports (level 2 of EnumPorts: name and description).
        /// </summary>
        public IEnumerable<PortInfo> GetInstalledPorts()
        {
            int needed, returned;
            // With no buffer, this call only reports the needed size in bytes. Its false result is
            // expected and ignored.
            EnumPorts(null, 2, IntPtr.Zero, 0, out needed, out returned);
            // The buffer holds the structs followed by the strings they point to. PtrToStructure
            // copies those strings into managed ones, so nothing refers to the buffer after it is
            // freed.
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // This fails with a Win32Exception if the size changed between the two calls, for
                // example because a port was added.
                if (!EnumPorts(null, 2, buffer, needed, out needed, out returned))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var ports = new List<PortInfo>();
                var size = Marshal.SizeOf(typeof(PORT_INFO_2));
                // The structs sit back to back. On 64-bit a PORT_INFO_2 is 32 bytes (three
                // pointers and two ints), so the third port is read at buffer + 64.
                for (var i = 0; i < returned; i++)
                {
                    var port = (PORT_INFO_2)Marshal.PtrToStructure(buffer + i * size, typeof(PORT_INFO_2));
                    ports.Add(new PortInfo { Name = port.pPortName, Description = port.pDescription });
                }
                return ports;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Adds a Standard TCP/IP port that prints raw to port 9100 of address.
        /// </summary>
        public Task AddNetworkPort(string name, string address)
        {
            return Task.Run(() =>
            {
                Log.Information("Adding port {Name} for {Address}", name, address);
                // Creates a new Win32_TCPIPPrinterPort instance in root\cimv2. Nothing is stored
                // until Put.
                using (var portClass = new ManagementClass(@"root\cimv2", "Win32_TCPIPPrinterPort", new ObjectGetOptions()))
                using (var port = portClass.CreateInstance())
                {
                    port["Name"] = name;
                    port["HostAddress"] = address;
                    // The u suffixes matter: WMI types PortNumber and Protocol as uint32. Protocol
                    // 1 selects RAW.
                    port["PortNumber"] = 9100u;
                    port["Protocol"] = 1u;
                    port["SNMPEnabled"] = false;
                    // Commits the new port to the spooler.
                    port.Put();
                }
            });
        }
    }
}
