/*
 * Checks that MD5Hash.GetMD5HashFromFile gives a file's MD5 as lowercase hex, and the string "0"
 * once the file no longer exists.
 */
using System;
using System.IO;
using HomeLibrary.Security;
using Xunit;

namespace HomeLibrary.Tests
{
    public class MD5HashTests
    {
        [Fact]
        public void FingerprintIsTheFilesMD5AndAMissingFileGivesZero()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "abc");
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Hash.GetMD5HashFromFile(path));
            }
            finally
            {
                File.Delete(path);
            }
            // This runs after the finally block has deleted the file, so it takes the missing-file
            // path of the same path.
            Assert.Equal("0", MD5Hash.GetMD5HashFromFile(path));
        }
    }
}
