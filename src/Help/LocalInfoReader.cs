/*
 * Gathers a one-time snapshot of machine details, including hardware model, memory, screen size,
 * OS version, network addresses, locale and several machine identifiers. These come from WMI
 * queries, the registry, network interfaces and a temp-folder file. The first read of Instance
 * builds the single object and runs ReadInfo, which fills the properties with private setters.
 * Lookups that fail leave their property null, zero or empty rather than throwing, because each
 * source is read in its own try/catch or through ReadByWMI, which returns default on errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Globalization;

namespace AutoXSetup.Help
{
    public class LocalInfoReader
    {
        private static LocalInfoReader localInfoReader;
        /// <summary>
        /// 私有构造，防止外部new
        /// </summary>
        private LocalInfoReader()
        {

        }
        /// <summary>
        /// The first access creates the object and runs ReadInfo on the calling thread, blocking on
        /// the WMI and registry reads. Later accesses return the same object.
        /// </summary>
        public static LocalInfoReader Instance
        {
            get
            {
                if (localInfoReader == null)
                {
                    localInfoReader = new LocalInfoReader();
                    localInfoReader.ReadInfo();

                }
                return localInfoReader;
            }
        }
        public string MACAddress
        {
            get;
            private set;
        }
        public string IPAddress
        {
            get;
            private set;
        }
        public string TimeZone
        {
            get;
            private set;
        }
        public string Language
        {
            get;
            private set;
        }
        public string Country
        {
            get;
            private set;
        }
        public long UpdateTime
        {
            get;
            private set;
        }
        public long InstallTime
        {
            get;
            private set;
        }
        public string Category
        {
            get
            {
                return "desk";
            }
        }
        public string OS
        {
            get
            {
                return "Windows";
            }
        }
        public string OSVersion
        {
            get;
            private set;
        }

        public string DeviceBrand
        {
            get;
            private set;
        }
        public string DeviceModels
        {
            get;
            private set;
        }
        public string PhysicalMemory
        {
            get;
            private set;
        }
        public int ScreenHeight
        {
            get;
            private set;
        }
        public int ScreenWidth
        {
            get;
            private set;
        }
        public string ScreenResolution
        {
            get;
            private set;
        }
        /// <summary>
        /// 用户Guid
        /// </summary>
        public string Guid
        {
            get;
            private set;
        }
        public string Uuid
        {
            get;
            private set;
        }
        public string MachineGUID
        {
            get;
            private set;
        }
        public string CpuId { get; set; }
        private T ReadByWMI<T>(string wmiScope, string wmiObjName, string wmiObjProperty, string condition = null)
        {
            // Builds WQL in the form "Select P FROM C" plus an optional "where" clause.
            string wmiQuery = string.IsNullOrWhiteSpace(condition) ? "Select " + wmiObjProperty + " FROM " + wmiObjName
                : "Select " + wmiObjProperty + " FROM " + wmiObjName + " where " + condition;
            try
            {
                using ManagementObjectSearcher info = new ManagementObjectSearcher(wmiScope, wmiQuery);
                using ManagementObjectCollection infos = info.Get();
                // Returns the first non-null property value among the results. No rows, a query
                // error or a failed cast all give default(T), which is 0 for numeric types.
                foreach (ManagementObject Info in infos)
                {
                    var obj = Info[wmiObjProperty];
                    // Each result object is disposed as soon as its property has been read.
                    Info.Dispose();
                    if (obj != null)
                    {
                        // This is a direct unboxing cast, so the WMI value's runtime type must be
                        // exactly T, for example UInt32 for screen sizes. Any other type goes to
                        // the InvalidCastException branch.
                        return (T)obj;
                    }
                }
                return default(T);
            }
            catch (ManagementException)
            {
                Console.WriteLine("查询失败");
                return default(T);
            }
            catch (InvalidCastException)
            {
                Console.WriteLine("转换值失败");
                return default(T);
            }
        }
        private void ReadInfo()
        {
            var systemBrand = this.ReadByWMI<string>("root\\cimv2", "Win32_Computersystem", "Manufacturer", null);
            var systemModel = this.ReadByWMI<string>("root\\cimv2", "Win32_Computersystem", "Model", null);

            // Total memory in bytes; it is converted to whole gigabytes further down.
            var systemMemory = this.ReadByWMI<UInt64>("root\\cimv2", "Win32_Computersystem", "TotalPhysicalMemory", null);




            // The first monitor entry that reports a value is used; with none, the screen sizes
            // stay 0.
            var height = this.ReadByWMI<UInt32>("root\\cimv2", "Win32_DesktopMonitor", "ScreenHeight", null);
            var width = this.ReadByWMI<UInt32>("root\\cimv2", "Win32_DesktopMonitor", "ScreenWidth", null);
            var languageLCID = CultureInfo.CurrentUICulture.Name;
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The standard offset without daylight saving, formatted like "08:00:00" or
            // "-05:00:00".
            var offset = TimeZoneInfo.Local.BaseUtcOffset.ToString();
            var osver = this.ReadByWMI<string>("root\\cimv2", "Win32_OperatingSystem", "Version", null);
            var osarchitecture = this.ReadByWMI<string>("root\\cimv2", "Win32_OperatingSystem", "OSArchitecture", null);
            var macAddress = this.ReadByWMI<string>("root\\cimv2", "Win32_NetworkAdapterConfiguration", "MacAddress", "IPEnabled  = true and MacAddress is not null");
            // Returns the adapter's address array; its first entry becomes IPAddress below.
            var ipAddress0 = this.ReadByWMI<string[]>("root\\cimv2", "Win32_NetworkAdapterConfiguration ", "IPAddress", "IPEnabled  = true and MacAddress is not null");
            // Taken from network interfaces, with the system UUID as fallback; see
            // GetMacByNetworkInterface.
            MACAddress = GetMacByNetworkInterface();
           
            // Guid is the whole text of this temp-folder file when it exists and can be read;
            // otherwise it stays null.
            if (System.IO.File.Exists(Path.Combine(System.IO.Path.GetTempPath(), "Guid.xml")))
            {
                try
                {
                    Guid = System.IO.File.ReadAllText(Path.Combine(System.IO.Path.GetTempPath(), "Guid.xml"));
                }
                catch (Exception )
                {
                } 
            }
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("select * from Win32_ComputerSystemProduct")))
                {
                    using ManagementObjectCollection products = searcher.Get();
                    // Only the first product entry is read. A missing UUID value throws, and the
                    // catch then leaves Uuid null.
                    foreach (ManagementObject mo in products)
                    {

                        using (mo)
                        {
                            Uuid = mo["UUID"].ToString();
                             break;
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
            MachineGUID = GetMachineGUID();
            CpuId = GetCPUId();
            if (ipAddress0 != null && ipAddress0.Length > 0)
            {
                IPAddress = ipAddress0[0];
            }
            // Set only when both parts are known, in the form "<Version>-<OSArchitecture>".
            if (osver != null && osarchitecture != null)
            {
                OSVersion = osver + "-" + osarchitecture;
            }
            //时区偏移，如东八区为08:00:00
            TimeZone = offset;
            //System Language -zh-en
            Language = language;
            //区域名称，如zh-CN
            Country = languageLCID;
            //device level
            ScreenHeight = (int)height;
            ScreenWidth = (int)width;
            // Integer division truncates to whole megabytes, then the result is rounded up to
            // gigabytes. For example, 17,094,762,496 bytes becomes 16302 MB, then 15.92, giving
            // "16GB".
            PhysicalMemory = Math.Ceiling((systemMemory / 1024 / 1024 / 1024d)).ToString() + "GB";
            DeviceModels = systemModel;
            DeviceBrand = systemBrand;
        }

        /// <summary>
        /// 获取CPU序列号
        /// </summary>
        /// <returns></returns>
        public string GetCPUId()
        {
            // Returns the first processor's ProcessorId. No processor, a null value or any WMI
            // error gives "".
            try
            {
                using ManagementClass mc = new ManagementClass("Win32_Processor");
                using ManagementObjectCollection instances = mc.GetInstances();
                foreach (ManagementObject mo in instances)
                {
                    return mo.Properties["ProcessorId"].Value.ToString();
                }
                return "";
            }
            catch (Exception )
            {
                return "";
            }
        }

        /// <summary>
        /// 获取机器GUID
        /// </summary>
        /// <returns></returns>
        public string GetMachineGUID()
        {
            try
            {
                // Opens both the 64-bit and the 32-bit registry views so the value is found
                // whichever view this process runs under.
                Microsoft.Win32.RegistryKey localKey64 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey localKey86 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                Microsoft.Win32.RegistryView.Registry32);
                Microsoft.Win32.RegistryKey key64;
                Microsoft.Win32.RegistryKey key86;
                key64 = localKey64.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                key86 = localKey86.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);


                // "default" is the marker for a missing value. A missing Cryptography key leaves
                // key64 or key86 null, and the resulting exception makes the method return "".
                object val64 = key64.GetValue("MachineGuid", "default");
                object val86 = key86.GetValue("MachineGuid", "default");
                key64.Close();
                key86.Close();
                localKey64.Close();
                localKey86.Close();
                key64.Dispose();
                key86.Dispose();
                localKey64.Dispose();
                localKey86.Dispose();
                key64 = null;
                key86 = null;
                localKey86 = null;
                // The 64-bit view is preferred; the 32-bit value is used only when the 64-bit one
                // is missing.
                if (val64 != null && val64.ToString() != "default")
                {
                    return val64.ToString();
                }
                else if (val86 != null && val86.ToString() != "default")
                {
                    return val86.ToString();
                }
                else
                {

                    return "";
                }
            }
            catch (Exception )
            {

                return "";
            }
        }



        /// <summary>
        /// 获取Mac地址（改进版）
        /// 已排除虚拟机提供的NetworkInterfaceType和VMWare等
        /// </summary>
        /// <returns></returns>
        public string GetMacByNetworkInterface()
        {
            // Walks interfaces in enumeration order and takes the first one that is up and has a
            // non-empty address whose first three bytes are not in the list. The bytes are written
            // with colons, as in "AA:BB:CC:DD:EE:FF". When no interface qualifies, the system UUID
            // is returned instead.
            string text = string.Empty;
            try
            {
                var nicArr = NetworkInterface.GetAllNetworkInterfaces();
                //虚拟机地址开头
                const string baseVirtualMACStr = @"000569,000C29,005056,001c14,001C42,0003FF,000F4B,00163E,080027";
                string[] virtualMacList = baseVirtualMACStr.Split(',');
                foreach (NetworkInterface ni in nicArr)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        //根据MAC地址开头排除虚拟机
                        text = BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                        // An interface with no physical address, such as loopback, formats to ""
                        // and is passed over.
                        if (!string.IsNullOrEmpty(text))
                        {
                            // An address shorter than three bytes makes Substring throw. The outer
                            // catch then ends the scan and returns text as it stood at that point.
                            var virtualMacStr = text.Replace(":", "").Substring(0, 6);
                            // The match ignores case, since the list mixes upper and lower case.
                            if (virtualMacList.Contains(virtualMacStr, StringComparer.OrdinalIgnoreCase))
                            {
                                // Cleared so that a skipped adapter's address cannot be left as
                                // the result when it is the last interface.
                                text = string.Empty;
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                //如果没有获取到mac地址则取UUID
                if (string.IsNullOrEmpty(text))
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("select * from Win32_ComputerSystemProduct")))
                    {
                        using ManagementObjectCollection products = searcher.Get();
                        foreach (ManagementObject mo in products)
                        {

                            using (mo)
                            {
                                text = mo["UUID"].ToString();
                                return text;
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // "" when no interface qualified and the UUID query failed or returned no rows.
            return text;
        }
    }
}
