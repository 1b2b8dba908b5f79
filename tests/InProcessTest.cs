/*
 * Exercises the library's in-process helpers with no network or UI. It covers LINQ, number, string
 * and enum extensions; compression, serialization and deep copies; MemoryBuffer reads and writes
 * with bit and charset conversions; CRC and Modbus frame builders; and reflection, embedded
 * resource, DataTable and async event helpers. The types declared first are fixtures. Color tests
 * enum descriptions, Node and Leaf build graphs with cycles and shared references, Row is a Poco,
 * and Config is a SingletonBase with public and private members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TORDAFEN.NET.Extensions;
using TORDAFEN.NET.IO;
using TORDAFEN.NET.LINQ;
using TORDAFEN.NET.ObjectBase;
using TORDAFEN.NET.Utils;
using Xunit;
using Assert = Xunit.Assert;
using LibAssert = TORDAFEN.NET.Utils.Assert;

namespace TORDAFEN.NET.Tests
{
    /// <summary>
    /// Only Green carries a Display description, which GetDescriptionFromEnumValue is expected to
    /// return.
    /// </summary>
    public enum Color { Red, [Display(Description = "Light green")] Green, Blue }

    [Serializable]
    public class Node
    {
        public int Id;
        public string Name;
        /// <summary>
        /// Next and Kids let a test build a cycle and a node referenced twice.
        /// </summary>
        public Node Next;
        public Node[] Kids;
        public string Tag { get; set; }
    }

    /// <summary>
    /// Leaf adds nothing, so cloning it checks that an inherited property is copied for a derived
    /// type.
    /// </summary>
    public class Leaf : Node { }

    /// <summary>
    /// Row has no Serializable attribute, so SznUtils.Serialize is expected to reject it.
    /// </summary>
    public class Row : Poco
    {
        public string Name { get; set; }
        public int? Age { get; set; }
        public string Note { get; set; }
        public List<int> Items { get; set; }
        /// <summary>
        /// The test expects ChgNullValue to turn the null Note into "-".
        /// </summary>
        public void Fill() { ChgNullValue("-"); }
    }

    public class Config : SingletonBase<Config>
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to get a Config.
        /// </summary>
        private Config() { }
        /// <summary>
        /// GetConstName is expected to map the value 2 back to this name.
        /// </summary>
        public const int MODE_FAST = 2;
        public int Echo(int v) { return v * 2; }
        /// <summary>
        /// Secret and Hidden are private, so the IsPublic checks must return false for them.
        /// </summary>
        private int Secret { get; set; }
        private void Hidden() { }
    }

    public class InProcessTest
    {
        [Fact]
        public void LinqNumberStringEnumHelpers()
        {
            int[] xs = { 5, 1, 4, 2, 3, 2 };
            // A step of 3 from index 1 takes indices 1 and 4, which are the values 1 and 3.
            Assert.Equal(new[] { 1, 3 }, xs.FwNth(3, 1));
            // Keys come out in order of first appearance, so the second 2 adds nothing.
            Assert.Equal(new[] { 5, 1, 4, 2, 3 }, xs.FwGroupKey(x => x));
            Assert.Equal(2, xs.FwGroupList(x => x)[2].Count);
            // The result follows the order of the given list (4, 5, 1), not the order in xs (5, 1,
            // 4).
            Assert.Equal(new[] { 4, 5, 1 }, xs.FwContains(x => x, new[] { 4, 5, 1 }));
            Assert.Equal(new[] { 1, 4, 2 }, xs.FwTake(x => x, 1, 2));
            Assert.Equal(new[] { 5, 1, 4, 2, 3 }, xs.FwDistinct(x => x));
            // Ids 1 and 2 both have a null Name, so null counts as one key and only Id 1 is kept.
            Assert.Equal(new[] { 1, 3 }, new[] { new Node { Id = 1 }, new Node { Id = 2 }, new Node { Id = 3, Name = "c" } }.FwDistinct(n => n.Name).Select(n => n.Id));
            Assert.True(xs.FwNothing(x => x > 5));
            // For 1291 with 10, the expected result is 1290.
            Assert.Equal(1290, 1291.FwBlur(10));
            Assert.True("4".FwBtw(3, 5));
            // A string that is not a number gives false instead of throwing.
            Assert.False("x".FwBtw(3, 5));
            // With true, "ff" is read as hex and gives 255.
            Assert.Equal(255, "ff".FwIntOf(true));
            // For 2, 4 and 6 the mean is 4, and the squared deviations 4, 0 and 4 sum to 8.
            // Dividing by n - 1 = 2 gives the expected 4, whereas dividing by n would give 8/3.
            Assert.Equal(4.0, new[] { 2, 4, 6 }.FwVariance());
            // Sorted, the values are 1, 3, 5 and 7, and the two middle values average to (3 + 5) /
            // 2 = 4.
            Assert.Equal(4.0, new[] { 7, 1, 5, 3 }.FwMedian());
            // The count comes first in parentheses, followed by the items joined with the
            // separator.
            Assert.Equal("(2) A_B", new[] { "A", "B" }.FwLog(x => x, "_"));
            // The empty piece between the two semicolons is dropped.
            Assert.Equal(new[] { "a", "b" }, "a;;b".FwSplit(';'));
            Assert.True(" ".FwEmpty(true));
            // The name is matched regardless of case, and Red only supplies the enum type.
            Assert.Equal(Color.Blue, Color.Red.FwEnumOf("blue"));
            Assert.Equal(2, Color.Blue.FwIntOf());
            Assert.Equal("Light green", Color.Green.GetDescriptionFromEnumValue());
            // An unknown name gives the enum's default (Red, value 0), or the fallback value when
            // one is given.
            Assert.Equal(Color.Red, "Purple".ToEnum<Color>());
            Assert.Equal(Color.Blue, "Purple".ToEnum(Color.Blue));
            // 7 / 3 is about 2.33, which rounds up to 3.
            Assert.Equal(3, NumUtils.Ceiling(7, 3));
            Assert.True(NumUtils.IsMultiple(6, 3));
            Assert.Equal("bc", StringUtils.Substring("a[bc]d", "[", "]"));
            // When the markers are missing, QuietSubstring returns an empty string instead of
            // throwing.
            Assert.Equal(string.Empty, StringUtils.QuietSubstring("abc", "[", "]"));
            Assert.False(StringUtils.HasTwoParams("ab", "[[[[", "]"));
            // An offset equal to the step is expected to be rejected.
            Assert.Throws<AssertException>(() => xs.FwNth(3, 3));
            Assert.Throws<AssertException>(() => xs.FwTake(x => x, 9, 2));
            Assert.Throws<AssertException>(() => LibAssert.AreEqual(1, 2, "{0} is not {1}", 1, 2));
            // Fail with no arguments keeps the braces literally instead of formatting them.
            Assert.Equal("a {b}", Assert.Throws<AssertException>(() => LibAssert.Fail("a {b}")).Message);
        }

        [Fact]
        public void CompressionSerializationAndCopies()
        {
            string zipped = "hello hello hello".FwZip();
            Assert.StartsWith("H4", zipped);
            Assert.Equal("hello hello hello", zipped.FwUnzip());
            // Text that was never zipped is returned as it is.
            Assert.Equal("plain", "plain".FwUnzip());
            // The byte cast wraps 256 to 0, so the 300 bytes repeat values.
            byte[] raw = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            Assert.Equal(raw, raw.FwZip().FwUnzip());

            // a and b point at each other, and a.Kids holds b twice.
            Node a = new Node { Id = 1, Name = "a" };
            Node b = new Node { Id = 2, Next = a };
            a.Next = b;
            a.Kids = new[] { b, b };
            // After the serialize and deserialize round trip, the cycle still leads back to the
            // same object.
            Node back = (Node)a.FwSz().FwDsz();
            Assert.Same(back, back.Next.Next);
            // The clone keeps shared identity: the cycle, the twice-held kid, and Next being that
            // same kid.
            Node copy = ObjectCopyUtils.DeepClone(a);
            Assert.NotSame(a, copy);
            Assert.Same(copy, copy.Next.Next);
            Assert.Same(copy.Kids[0], copy.Kids[1]);
            Assert.Same(copy.Next, copy.Kids[0]);
            Assert.Equal("a", ObjectCopyUtils.SerializableDeepClone(a).Name);
            // Nested arrays are copied down to their ints.
            Assert.Equal(2, ObjectCopyUtils.DeepClone(new[] { new[] { 1, 2 } })[0][1]);
            Assert.Equal("t", ObjectCopyUtils.DeepClone(new Leaf { Tag = "t" }).Tag);
            Assert.Throws<AssertException>(() => SznUtils.Serialize(new Row()));
        }

        [Fact]
        public void BinaryBuffersAndConversions()
        {
            MemoryBuffer mb = new MemoryBuffer(32);
            // The little-endian int is written 04 03 02 01 and the big-endian one 01 02 03 04, as
            // the hex check confirms.
            mb.AppendLeInt(0x01020304);
            mb.AppendBeInt(0x01020304);
            mb.AppendBeUshort(0xFFFE);
            mb.AppendLeShort(-2);
            mb.AppendBeFloat(1.5f);
            // "ab" is padded with spaces to 4 characters, and "abcd" is cut to 3.
            mb.AppendAscii(4, "ab");
            mb.AppendAscii0x00(3, "abcd");
            Assert.Equal("04 03 02 01 01 02 03 04", HexaUtils.ToString(mb.PeekBytes(0, 8)));
            mb.PosBegin();
            Assert.Equal(0x01020304, mb.ReadLeInt());
            Assert.Equal(0x01020304, mb.ReadBeInt());
            Assert.Equal(65534, mb.ReadBeUshort());
            Assert.Equal(-2, mb.ReadLeShort());
            Assert.Equal(1.5, mb.ReadBeFloat());
            Assert.Equal("ab  ", mb.ReadAscii(4));
            Assert.Equal("abc", mb.ReadAscii(3));
            // >> sets the position to the absolute offset, and the byte at 4 is the big-endian
            // int's leading 01. The read then moves the position to 5.
            mb = mb >> 0;
            Assert.Equal(0, mb.Pos);
            mb = mb >> 4;
            Assert.Equal(1, mb.Read1Byte());
            // Chg overwrites byte 0 and leaves the position where it was.
            mb.Chg(0, new byte[] { 9 });
            Assert.Equal(5, mb.Pos);
            // ToHexLine(2) breaks the line after every 2 bytes, and NewLine is normalised so the
            // check passes on every platform.
            Assert.Equal("09 03\r\n02 01", ((MemoryBuffer)mb.PeekBytes(0, 4)).ToHexLine(2).Replace(Environment.NewLine, "\r\n"));
            Assert.Throws<AssertException>(() => mb.ReadBytes(100));
            // 256 is one more than a byte can hold, so Append is expected to throw.
            Assert.Throws<AssertException>(() => mb.Append(256));

            // 37 is 100101 in binary, and its low four bits are 0101.
            Assert.Equal("0101", BitUtils.ChgString(37, 4));
            Assert.Equal(5, BitUtils.ChgInt32("101"));
            // The Korean character takes 2 bytes in that code page and 'A' takes 1, which makes 3.
            byte[] kor = "가A".Change(CharsetUtils.CODE_PAGE_KOREAN);
            Assert.Equal(3, kor.Length);
            Assert.Equal("가A", kor.Change(CharsetUtils.CODE_PAGE_KOREAN));
            // The zero byte between the two letters comes out as a space.
            Assert.Equal("a b", new byte[] { 97, 0, 98 }.Change());
            Assert.Equal(ConstUtils.ONE_HOUR, 3600 * ConstUtils.ONE_SECOND);
        }

        [Fact]
        public void CrcAndModbusFrames()
        {
            // The frame holds address 1, function 3, start 0 and count 1, followed by the CRC with
            // its low byte first.
            Assert.Equal("01 03 00 00 00 01 84 0A", MbCommUtils.ReadReqCrcRTU(1, 3, 0, 1).ToHex);
            Assert.Equal("11 06 00 01 00 03 9A 9B", MbCommUtils.WriteSingleWordCrcRTU(0x11, 6, 1, 3).ToHex);
            // Four data bytes make 2 registers, so the frame carries the register count 2 and the
            // byte count 4 before the data.
            MemoryBuffer w = MbCommUtils.WriteWordCrcRTU(0x11, 0x10, 1, new byte[] { 0, 0x0A, 1, 2 });
            Assert.Equal("11 10 00 01 00 02 04 00 0A 01 02 C6 F0", w.ToHex);
            MbCommUtils.CrcCheck(w);
            byte[] crc8 = ChksumUtils.Crc8GenTable(0x07);
            // For "123456789", both CRCs start from 0 here, unlike the 0xFFFF start that Modbus
            // framing uses.
            Assert.Equal(0xF4, ChksumUtils.Crc8(crc8, "123456789".Change()));
            ushort[] t16 = ChksumUtils.Crc16GenTable(ChksumUtils.POLY_16_IBM);
            Assert.Equal(0xBB3D, ChksumUtils.Crc16IBM(t16, 0, "123456789".Change()));

            // The CRC bytes are 0, so the check fails, and the position set before the check stays
            // at 3.
            MemoryBuffer bad = new MemoryBuffer(new byte[] { 1, 3, 2, 0, 5, 0, 0 });
            bad.PosChange(3);
            Assert.Throws<AssertException>(() => MbCommUtils.CrcCheck(bad));
            Assert.Equal(3, bad.Pos);
            // A register is 2 bytes, so data of odd length is rejected.
            Assert.Throws<AssertException>(() => MbCommUtils.WriteWordCrcRTU(1, 0x10, 0, new byte[3]));
        }

        [Fact]
        public async Task ReflectionAndObjectHelpers()
        {
            Row row = new Row { Name = "n", Age = 3, Items = new List<int> { 1, 2 } };
            // Each property is shown as name=value, except Note, which is excluded by name. The
            // list shows its count.
            Assert.Equal("Row Name=n Age=3 Items=2 ", AssemblyUtils.ToString(row, "Note"));
            // "N*" drops Name and Note, and "*s" drops Items, which leaves only Age.
            Assert.Equal("Row Age=3 ", AssemblyUtils.ToString(row, "N*", "*s"));
            Assert.Equal("Row Name=n Age=3 Note=null Items=2 ", row.ToString());
            row.Fill();
            Assert.Equal("-", row.Note);
            Row other = new Row { Name = "m", Age = 3, Note = "-" };
            // After Fill, Note is "-" on both rows and Age is 3 on both, and the test expects Name
            // as the only changed property.
            Assert.Equal(new[] { "Name" }, AssemblyUtils.GetChgdProp(row, other).Keys);
            Assert.Equal("MODE_FAST", AssemblyUtils.GetConstName(typeof(Config), 2));
            Assert.Same(Config.Instance, Config.Instance);
            // Echo is found by its name and called with 4, which returns 8.
            Assert.Equal(8, AssemblyUtils.Invoke(Config.Instance, "Echo", 4));
            Assert.Throws<AssertException>(() => AssemblyUtils.Invoke(row, "Nope"));
            Assert.True(AssemblyUtils.IsPublicProperty(typeof(Dictionary<int, int>), "Keys"));
            Assert.False(AssemblyUtils.IsPublicProperty(typeof(Config), "Secret"));
            Assert.False(AssemblyUtils.IsPublicMethod(typeof(Config), "Hidden"));
            Assert.Equal("TORDAFEN.NET utility library", AssemblyUtils.FlowareVersion);
            Assert.Equal(typeof(MemoryBuffer).Assembly.GetName().Version.ToString(), AssemblyUtils.GetVersion(new MemoryBuffer()));

            Assembly me = typeof(InProcessTest).Assembly;
            // Resource names carry a namespace prefix, hence the match on the end of the name.
            // Single fails unless exactly one resource matches.
            string res = me.GetManifestResourceNames().Single(n => n.EndsWith("resource.txt"));
            Assert.Equal("embedded text", AssemblyUtils.EmbedResRead(me, res, System.Text.Encoding.UTF8).Trim());
            string to = System.IO.Path.GetTempFileName();
            AssemblyUtils.EmbedResCopy(me, res, to);
            Assert.Equal("embedded text", System.IO.File.ReadAllText(to).Trim());
            System.IO.File.Delete(to);

            // The int? column is typed int, and the missing Age of the second row becomes DBNull.
            var table = new List<Row> { row, new Row { Name = "x" } }.ToDataTable();
            Assert.Equal(typeof(int), table.Columns["Age"].DataType);
            Assert.Equal(DBNull.Value, table.Rows[1]["Age"]);

            var order = new List<int>();
            // The first handler waits 20 ms, yet 1 is still recorded before 2, so Raise must await
            // the handlers one after another.
            Func<object, EventArgs, Task> handlers = async (s, e) => { await Task.Delay(20); order.Add(1); };
            handlers += (s, e) => { order.Add(2); return Task.CompletedTask; };
            await handlers.Raise(this, EventArgs.Empty);
            Assert.Equal(new[] { 1, 2 }, order);
        }
    }
}
