/*
 * Writes WMI class files into a fresh temp folder and points WMI_REPOSITORY at it, so each
 * SystemInfo reads known values. Several classes hold a second instance after a blank line, so the
 * expected strings show that only the first instance is used and that spaces are dropped from
 * values.
 */
using System;
using System.IO;
using HomeLibrary.Security;
using Xunit;

namespace HomeLibrary.Tests
{
    // Runs against the WMI stand-in (stubs/System.Management), with a repository written here.
    public class SystemInfoTests : IDisposable
    {
        private readonly string repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));

        public SystemInfoTests()
        {
            Directory.CreateDirectory(repository);
            // CPUinfo joins these in order: "IntelCorei5" + "x64Family6" + "GenuineIntel" + "205"
            // + "4" + "8" + the ProcessorId + "2".
            Write("Win32_Processor", "Name=Intel Core i5\nDescription=x64 Family 6\nManufacturer=GenuineIntel\nFamily=205\n"
                + "NumberOfCores=4\nNumberOfLogicalProcessors=8\nProcessorId=BFEBFBFF000906EA\nRevision=2\n\nName=Second CPU");
            Write("Win32_BIOS", "Manufacturer=American Megatrends\nSerialNumber=BIOS 42\nReleaseDate=20190101000000.000000+000");
            Write("Win32_BaseBoard", "Product=Z390 Board\nSerialNumber=MB 7\n\nProduct=Other\nSerialNumber=9");
            Write("Win32_DiskDrive", "Model=Disk One\nInterfaceType=SCSI\nSignature=1234\nSize=500105249280");
            // The padded serial shows that leading and trailing spaces go too, so DiskDriveInfo
            // ends in "WD99".
            Write("Win32_PhysicalMedia", "SerialNumber=  WD 99  \n\nSerialNumber=other");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
        }

        public void Dispose()
        {
            Directory.Delete(repository, true);
        }

        private void Write(string className, string instances)
        {
            File.WriteAllText(Path.Combine(repository, className + ".txt"), instances);
        }

        [Fact]
        public void IdentityIsBuiltFromTheFirstInstancesWithoutSpaces()
        {
            SystemInfo info = new SystemInfo();

            Assert.Equal("IntelCorei5x64Family6GenuineIntel20548BFEBFBFF000906EA2", info.CPUinfo);
            Assert.Equal("AmericanMegatrendsBIOS4220190101000000.000000+000Z390BoardMB7", info.BoardBIOSInfo);
            Assert.Equal("DiskOneSCSI1234500105249280WD99", info.DiskDriveInfo);
        }

        [Fact]
        public void DiskWithoutSignatureStillGivesAnIdentity()
        {
            // A GPT disk has no Signature.
            Write("Win32_DiskDrive", "Model=Disk One\nInterfaceType=SCSI\nSize=500105249280");

            // Without Signature, only "1234" drops out of the expected string; the other values
            // stay in the same order.
            Assert.Equal("DiskOneSCSI500105249280WD99", new SystemInfo().DiskDriveInfo);
        }

        [Fact]
        public void HardInfoListsTheFirstInstanceAndRefusesOtherKeys()
        {
            SystemInfo info = new SystemInfo();

            // A header line "\r\n" + class + ":", then one "Name:Value" line for each property of
            // the first instance in file order; the "Other" instance does not appear.
            Assert.Equal("\r\nWin32_BaseBoard:\r\nProduct:Z390 Board\r\nSerialNumber:MB 7\r\n", info.GetHardInfo("Win32_BaseBoard"));
            // The stub searcher throws on a where clause, yet GetHardInfo still returns the header
            // with no properties.
            Assert.Equal("\r\nWin32_BIOS where 1=1:\r\n", info.GetHardInfo("Win32_BIOS where 1=1"));
        }
    }
}
