/*
 * Exercises the common buffer types, the checked input strings and the node-result bookkeeping
 * through their public members. RawData is the base buffer. MultiRawData and RawVector both read
 * and write through RawData instances, and a ValidationRequest handler or a locked length can
 * refuse a write. NetworkActivityResult collects result codes per node address.
 * MeterCommStatistics turns those codes into XML count files under a per-day folder, so the last
 * test updates first, then loads the files and deletes the folder at its end.
 */
using System;
using System.IO;
using System.Xml.Linq;
using ObvoFen.Common;
using Xunit;
using Code = ObvoFen.Common.NetworkActivityResult.enNetworkErrCode;

namespace ObvoFen.Tests
{
    public class CommonTests
    {
        [Fact]
        public void BuffersGiveHexBytesBitFieldsRangesAndTypedItems()
        {
            // Bit offsets count from the least significant end of the whole hex number 0x0102A0B0,
            // so GetValue(4, 4) takes the high nibble of the last byte B0, which is 0xB.
            RawData rd = new RawData("0102A0B0");
            Assert.Equal(new byte[] { 0x01, 0x02, 0xA0, 0xB0 }, rd.ByteArray);
            Assert.Equal(0xB, rd.GetValue(4, 4));
            // Bits 8 to 15 from the low end are the third byte, so A0 becomes FF.
            rd.SetValue(8, 8, 0xFF);
            Assert.Equal("0102FFB0", rd.HexString);
            // GetRange takes a start byte index and a byte count: from index 1, two bytes give 02
            // FF.
            Assert.Equal("02FF", rd.GetRange(1, 2).HexString);

            // The joined buffer is three bytes. Writing "FFEEDD" is split by the member lengths:
            // FF goes to the first RawData and EEDD to the second, and the indexer counts across
            // the join, so [2] is DD.
            MultiRawData multi = new MultiRawData(new[] { new RawData("0A"), new RawData("1B2C") });
            multi.HexString = "FFEEDD";
            Assert.Equal("EEDD", multi.RawDataList[1].HexString);
            Assert.Equal(0xDD, multi[2]);
            // A non-hex string throws, and the earlier content is still there afterwards.
            Assert.Throws<FormatException>(() => multi.HexString = "11ZZ33");
            Assert.Equal("FFEEDD", multi.HexString);

            // The ref binds the vector to rd itself, covering bits 0 to 31 as two 16-bit shorts,
            // so writing through the vector changes rd; item 1 is the second pair of bytes, 5678.
            RawVector<short> vector = new RawVector<short>(ref rd, 0, 32, 16);
            Assert.Equal("0102FFB0", vector.HexString);
            vector.HexString = "12345678";
            Assert.Equal(0x5678, vector[1]);
            Assert.Equal("12345678", rd.HexString);
        }

        [Fact]
        public void ValidationRequestVetoesAndLockedLengthKeepTheData()
        {
            RawData rd = new RawData("0102");
            // The handler vetoes any new content whose first byte is zero, whichever setter
            // produced it.
            rd.ValidationRequest += (s, e) => e.ValidationOk = e.RawData[0] != 0;
            rd.HexString = "0003";
            // On the two-byte buffer, bits 8 to 15 are the first byte, so this would give 0002 and
            // is vetoed like the two assignments around it.
            rd.SetValue(8, 8, 0);
            rd.ByteArray = new byte[] { 0, 9 };
            Assert.Equal("0102", rd.HexString);
            // Bits 0 to 7 are the last byte, so the result 0122 keeps a non-zero first byte and
            // passes.
            rd.SetValue(0, 8, 0x22);
            Assert.Equal("0122", rd.HexString);

            // Once the length is locked, an array of a different length throws instead of
            // resizing.
            rd.ByteLenIsLocked = true;
            Assert.Throws<InvalidOperationException>(() => rd.ByteArray = new byte[] { 1 });
        }

        [Fact]
        public void CheckedInputsValidateAndFixTheirText()
        {
            // Six hex digits are too short; FixErrors left-pads with zeros to twelve, and any
            // non-hex digit makes the address invalid.
            Adce adce = new Adce("123214");
            Assert.False(adce.IsValid);
            adce.FixErrors();
            Assert.Equal("000000123214", adce.Value);
            Assert.True(adce.IsValid);
            Assert.False(new Adce("00102100ZZ2B").IsValid);
            Assert.True(Adce.IsMulticast("03FF00000000"));

            // Validity depends on the key type: the same 24 hex digits pass as Evvanix and fail as
            // Valbeza until FixLenghtErrors adjusts the length for that type, and a two-digit
            // Evvanix key is fixed the same way.
            AuthenticationKey key = new AuthenticationKey(AuthenticationKey.enType.Evvanix, "00112233445566778899AABB");
            Assert.True(key.IsValid);
            key = new AuthenticationKey(AuthenticationKey.enType.Valbeza, key.Value);
            Assert.False(key.IsValid);
            key.FixLenghtErrors();
            Assert.True(key.IsValid);
            key = new AuthenticationKey(AuthenticationKey.enType.Evvanix, "AB");
            key.FixLenghtErrors();
            Assert.True(key.IsValid);

            // Entries are comma-separated addresses; spaces after the comma are dropped from
            // Value.
            RepeaterChain chain = new RepeaterChain("010203040506, 0A0B0C0D0E0F");
            Assert.True(chain.IsValid);
            Assert.Equal("010203040506,0A0B0C0D0E0F", chain.Value);
            // One entry of only two bytes makes the chain invalid, and FixErrors then clears the
            // whole value rather than dropping just that entry.
            chain = new RepeaterChain("010203040506,0102");
            Assert.False(chain.IsValid);
            chain.FixErrors();
            Assert.Equal("", chain.Value);
        }

        [Fact]
        public void NodeResultsClassifyTheActivityAndStatisticsWriteNodeXml()
        {
            // The repeater's Ack followed by its Timeout classifies the activity as RepeaterError.
            // A Nack on the target then turns it into TargetError.
            RawData repeater = new RawData("010203040506"), target = new RawData("0A0B0C0D0E0F");
            NetworkActivityResult result = new NetworkActivityResult();
            result.AddNodeResult(repeater, Code.Ack);
            result.AddNodeResult(repeater, Code.Timeout);
            Assert.Equal(NetworkActivityResult.enType.RepeaterError, result.Type);
            result.SetTargetNodeResult(target, Code.Nack);
            Assert.Equal(NetworkActivityResult.enType.TargetError, result.Type);
            // Lookup goes by address content, so a new RawData with the same hex finds the
            // repeater, and GetNodeResult gives its latest code, Timeout.
            Assert.Equal(Code.Timeout, result.GetNodeResults(new RawData("010203040506")).GetNodeResult());
            // The result added last, however close together the results come.
            for (int i = 0; i < 500; i++)
            {
                NetworkActivityResult closeTogether = new NetworkActivityResult();
                closeTogether.AddNodeResult(target, Code.Timeout);
                closeTogether.AddNodeResult(target, Code.Ack);
                closeTogether.AddNodeResult(target, Code.Timeout);
                Assert.Equal(Code.Timeout, closeTogether.GetNodeResults(target).GetNodeResult());
            }

            // A fresh folder per run keeps earlier statistics files out of the counts.
            string folder = Path.Combine(Path.GetTempPath(), "obvofen-stat-" + Guid.NewGuid().ToString("N"));
            // With Index 2 and this Aca, the node folder and files are named 003_0A0B0C0D0E0F.
            MeterCommStatistics statistics = new MeterCommStatistics { StorageFolder = folder, Aca = target, Index = 2 };
            // Each target update carries the one Nack, so two updates give NackCount 2. The
            // repeater's results add one Ack and one Timeout to its own file.
            statistics.Update(MeterCommStatistics.enRole.TargetNode, result.GetNodeResults(target));
            statistics.Update(MeterCommStatistics.enRole.TargetNode, result.GetNodeResults(target));
            statistics.Update(MeterCommStatistics.enRole.RepeaterNode, result.GetNodeResults(repeater));

            string node = Path.Combine(folder, DateTime.Now.ToString("yyyy.MM.dd"), "003_0A0B0C0D0E0F");
            XElement targetXml = XElement.Load(Path.Combine(node, "003_0A0B0C0D0E0F.TARGET.xml"));
            XElement repeaterXml = XElement.Load(Path.Combine(node, "003_0A0B0C0D0E0F.REPEATER.xml"));
            Assert.Equal("2", targetXml.Element("NackCount").Value);
            Assert.Equal("1", repeaterXml.Element("AckCount").Value);
            Assert.Equal("1", repeaterXml.Element("TimeoutCount").Value);
            Directory.Delete(folder, true);
        }
    }
}
