/*
 * Round-trips stringJson packets through GetBytes and its two readers: the static
 * ConvertBytesTostringJson, which returns a new packet or null, and ReadFromBytes, which fills an
 * existing packet. Sample uses each AddNameValume overload (string, char array, stream and byte
 * array), so every test covers all four value forms. Input that is refused gives null or an empty
 * packet, while a packet cut inside an entry keeps the whole entries before the cut.
 */
using System;
using System.IO;
using System.Text;
using HomeLibrary.Json;
using HomeLibrary.Type;
using Xunit;

namespace HomeLibrary.Tests
{
    public class StringJsonTests
    {
        private static stringJson Sample()
        {
            stringJson json = new stringJson();
            json.AddNameValume("text", "灯 on");
            json.AddNameValume("chars", "kitchen".ToCharArray());
            json.AddNameValume("stream", new MemoryStream(Encoding.UTF8.GetBytes("22.5")));
            json.AddNameValume("bytes", new byte[] { 1, 2, 250 });
            return json;
        }

        [Fact]
        public void PacketBuiltWithEveryFormComesBackWhole()
        {
            byte[] bytes = Sample().GetBytes();

            // The int at offset 4 holds the packet's total length in bytes.
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 4));
            stringJson back = stringJson.ConvertBytesTostringJson(bytes, SmartHomeChannel.SHFLAG);
            Assert.Equal(new[] { "text", "chars", "stream", "bytes" }, back.GetNames());
            Assert.Equal("灯 on", back.GetValume("text"));
            Assert.Equal("kitchen", back.GetValume("chars"));
            Assert.Equal("22.5", back.GetValume("stream"));
            // Raw bytes come back through GetValumeArray; 250 checks that values above 127
            // survive.
            Assert.Equal(new byte[] { 1, 2, 250 }, back.GetValumeArray("bytes"));
        }

        [Fact]
        public void ReadFromBytesRebuildsThePacketAndUnknownNamesAreNull()
        {
            stringJson json = new stringJson();
            json.AddNameValume("stale", "x");
            // ReadFromBytes replaces what the packet held before, so "stale" is gone afterwards.
            json.ReadFromBytes(Sample().GetBytes(), SmartHomeChannel.SHFLAG);

            Assert.Equal(Sample().ToString(), json.ToString());
            Assert.Null(json.GetValume("stale"));
            Assert.Null(json.GetValumeArray("stale"));
        }

        [Fact]
        public void PacketsWithAnotherFlagOrCutShortAreRefused()
        {
            byte[] bytes = Sample().GetBytes();
            // One byte short, so the length field no longer matches the array.
            byte[] shorter = new byte[bytes.Length - 1];
            Array.Copy(bytes, shorter, shorter.Length);
            stringJson json = new stringJson();

            Assert.Null(stringJson.ConvertBytesTostringJson(bytes, 0x1234));
            Assert.Null(stringJson.ConvertBytesTostringJson(shorter, SmartHomeChannel.SHFLAG));
            // Seven bytes cannot hold the length field at offsets 4 to 7, which needs 8 bytes.
            Assert.Null(stringJson.ConvertBytesTostringJson(new byte[7], SmartHomeChannel.SHFLAG));
            json.ReadFromBytes(bytes, 0x1234);
            Assert.Empty(json.GetNames());
            json.ReadFromBytes(shorter, SmartHomeChannel.SHFLAG);
            Assert.Empty(json.GetNames());
        }

        [Fact]
        public void PacketEndingInsideAnEntryKeepsTheEntriesBeforeIt()
        {
            byte[] whole = Sample().GetBytes();
            // Cut inside the name of the last entry ("bytes"), with the length field fitted to the cut.
            byte[] bytes = new byte[whole.Length - 10];
            Array.Copy(whole, bytes, bytes.Length);
            // Rewriting the length field to fit the cut lets the length check pass, so only the
            // entry parsing meets the cut.
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 4);

            stringJson back = stringJson.ConvertBytesTostringJson(bytes, SmartHomeChannel.SHFLAG);
            Assert.Equal(new[] { "text", "chars", "stream" }, back.GetNames());
            Assert.Equal("kitchen", back.GetValume("chars"));
            stringJson json = new stringJson();
            json.ReadFromBytes(bytes, SmartHomeChannel.SHFLAG);
            Assert.Equal(3, json.GetNames().Length);
        }
    }
}
