/*
 * Produces identifying strings for the machine. MD5Hash hashes a file's contents, and SystemInfo
 * reads processor, BIOS, baseboard and disk properties through WMI queries. Each hardware getter
 * uses only the first object its query returns, joins selected property values and strips space
 * characters from the result. The constructor runs the three getters once and keeps their results
 * in public fields. GetHardInfo lists every non-null property of the first object of any named WMI
 * class.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;

namespace HomeLibrary.Security
{
    /// <summary>
    /// MD5算法文件指纹
    /// </summary>
    public class MD5Hash
    {
        /// <summary>
        /// Returns the hash as 32 lowercase hex characters, two per byte; any failure, such as a
        /// missing file, is written to the console and returns the string "0".
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // Read access with FileShare.Read lets other processes keep reading the file while
                // it is hashed.
                System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
                System.Security.Cryptography.MD5 md = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[]  retVal = md.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                     sb.Append(retVal[i].ToString("x2"));
                 }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "0";
 
            }
        }
    }

    /// <summary>
    /// 获取各硬件标识信息
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// These hold the getters' results from the constructor; calling a getter later does not
        /// update them.
        /// </summary>
        public string CPUinfo = "";
        public string BoardBIOSInfo = "";
        public string DiskDriveInfo = "";
        /// <summary>
        /// All three queries run in the constructor through WMI, so creating the object can be slow
        /// and throws if a queried property other than the disk's Signature is null.
        /// </summary>
        public SystemInfo()
        {
            CPUinfo = GetCPUInfo();
            BoardBIOSInfo = GetBoardBIOSInfo();
            DiskDriveInfo = GetDiskDriveInfo();
        }
        public string GetCPUInfo()
        {
            string strCpuInfo = string.Empty;
            // If the query returns no processor, the loop body never runs and an empty string is
            // returned.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor");
            foreach (ManagementObject mo in searcher.Get())
            {
                strCpuInfo = mo["Name"].ToString().Trim(); ;//使用自带的.Trim()方法翻译过来是“修剪”
                strCpuInfo += mo["Description"].ToString().Trim();//移除两端空白
                strCpuInfo += mo["Manufacturer"].ToString().Trim();
                strCpuInfo += mo["Family"].ToString().Trim();
                strCpuInfo += mo["NumberOfCores"].ToString().Trim();
                strCpuInfo += mo["NumberOfLogicalProcessors"].ToString().Trim();
                strCpuInfo += mo["ProcessorId"].ToString().Trim();
                strCpuInfo += mo["Revision"].ToString().Trim();

                // Stops after the first processor, so on a machine with several only one is
                // described.
                break;//只取第一个处理器
            }

            string NewString = "";
            // Removes only the space character; tabs and other whitespace stay. Example: "Intel
            // Core" becomes "IntelCore".
            for (int i = 0; i < strCpuInfo.Length; i++)//去除空格
            {
                if (strCpuInfo[i] != ' ')
                {
                    NewString += strCpuInfo[i];
                }
            }
            return NewString;
        }
        public string GetBoardBIOSInfo()
        {
            string strBoardInfo = string.Empty;
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("select * From Win32_BIOS");
            ManagementObjectCollection col = searcher.Get();
            //获取BIOS信息
            if (col.Count > 0)
            {
                foreach (ManagementObject mo in col)
                {

                    // ToString on a null WMI value throws, so a BIOS with no serial number or
                    // release date makes the whole call fail.
                    strBoardInfo = mo["Manufacturer"].ToString();
                    strBoardInfo += mo["SerialNumber"].ToString();
                    strBoardInfo += mo["ReleaseDate"].ToString();
                    break;//循环一次表示主板 一个也够了
                }
            }
            //获取Baseboard信息
            searcher = new ManagementObjectSearcher("select * From Win32_BaseBoard");
            col = searcher.Get();
            if (col.Count > 0)
            {
                foreach (ManagementObject mo in col)
                {
                    strBoardInfo += mo["Product"].ToString();
                    strBoardInfo += mo["SerialNumber"].ToString();
                    break;
                }
            }

            string NewString = "";
            for (int i = 0; i < strBoardInfo.Length; i++)
            {
                if (strBoardInfo[i] != ' ')
                {
                    NewString += strBoardInfo[i];
                }
            }
            return NewString;
        }
        public string GetDiskDriveInfo()
        {
            string strDiskInfo = string.Empty;
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("select * From Win32_DiskDrive");
            ManagementObjectCollection col = searcher.Get();
            if (col.Count > 0)
            {
                foreach (ManagementObject mo in col)
                {
                    strDiskInfo = mo["Model"].ToString();
                    strDiskInfo += mo["InterfaceType"].ToString();
                    // Convert.ToString turns a null Signature into an empty string, which is why
                    // only this property may be absent.
                    strDiskInfo += Convert.ToString(mo["Signature"]);
                    strDiskInfo += mo["Size"].ToString();

                     break;
                }
            }

            // Appends the serial number of the first physical media entry, which is not matched to
            // the drive described above.
            searcher = new ManagementObjectSearcher("select * From Win32_PhysicalMedia");
            col = searcher.Get();
            if (col.Count > 0)
            {
                foreach (ManagementObject mo in col)
                {
                    strDiskInfo += mo["SerialNumber"].ToString();
                     break;
                }
            }
            string NewString = "";
            for (int i = 0; i < strDiskInfo.Length; i++)
            {
                if (strDiskInfo[i] != ' ')
                {
                    NewString += strDiskInfo[i];
                }
            }
            return NewString;
        }
 
        /// <summary>
        /// 获取硬件信息
        /// </summary>
        /// <param name="Key">要获取的主键，只需指定一个值</param>
        /// <returns></returns>
        public string GetHardInfo(string Key)
        {
            // The header is built first so that a rejected key still returns it. Example:
            // "Win32_BIOS" gives CRLF, "Win32_BIOS:", CRLF, then one Name:Value line per property.
            string strHardInfo = "\r\n" + Key + ":\r\n";
            // The key is joined into the WQL query text, so only letters, digits and underscores
            // are allowed; any other key, or an empty one, returns just the header.
            if (string.IsNullOrEmpty(Key) || !System.Text.RegularExpressions.Regex.IsMatch(Key, "^[A-Za-z0-9_]+$"))
                return strHardInfo;
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("select * From " + Key);

            ManagementObjectCollection col = searcher.Get();
            if (col.Count > 0)
            {
                foreach (ManagementObject mo in col)
                {
                    if (mo == null) break;
                    foreach (PropertyData propData in mo.Properties)
                    {
                        // Properties whose value is null are skipped, so they produce no line at
                        // all.
                        if (propData.Value != null && propData.Name != "")
                            strHardInfo += propData.Name + ":" + propData.Value + "\r\n";
                    }
                    break;//去一次
                }
            }
            return strHardInfo;
        }
    }
}
