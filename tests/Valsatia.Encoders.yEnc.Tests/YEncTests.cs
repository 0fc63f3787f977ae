/*
 * xUnit tests that round-trip data through YEncEncoder and YEncDecoder. They check the exact
 * encoded text, line lengths, multi-part handling and the error each bad input raises. Each test
 * instance makes its own random folder under the temp path, with an out subfolder where decoded
 * files land, and Dispose deletes that folder. Helpers write source bytes, decode a file through
 * one DecodeStart/DecodeFinish pair and return the destination's bytes, or check the
 * YEncExceptionType an action throws. One test rewrites the registry values the encoder keeps and
 * restores them afterwards, which is why parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Valsatia.Encoders.yEnc;
using Xunit;

// The demo-limit test changes the stored run count: no test may run beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valsatia.Encoders.yEnc.Tests
{
    public class YEncTests : IDisposable
    {
        // Every byte that must be escaped (it becomes 0, 9, 10, 13, 46 or 61 after adding 42), then 0 and 'A'.
        static readonly byte[] Small = { 214, 223, 224, 227, 4, 19, 0, 65 };
        /// <summary>
        /// Expected output for Small: a header line, one data line of escape pairs plus the encoded
        /// 0 and 'A', and a trailer carrying size and CRC. The header line and the data line
        /// together take 57 characters, which the trailer test relies on.
        /// </summary>
        const string SmallEncoded =
            "=ybegin line=128 size=8 name=small.bin \r\n=@=I=J=M=n=}*k\r\n=yend size=8 crc32=11328eab \r\n";
        /// <summary>
        /// Latin-1 maps every byte 0-255 to one char, so encoded text can be written and read back
        /// without loss.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        private string m_Folder;

        public YEncTests()
        {
            // A random folder per instance keeps the tests' files apart and lets Dispose remove
            // them all at once.
            m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(m_Folder, "out"));
        }
        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private string Out
        {
            get
            {
                return Path.Combine(m_Folder, "out");
            }
        }
        private string Write(string name, byte[] data)
        {
            string path = Path.Combine(m_Folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }
        private string WriteText(string name, string text)
        {
            return Write(name, Latin1.GetBytes(text));
        }
        private static byte[] Sample(int length)		// every byte value, in an order that is not plain
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7 + i / 256);
            return data;
        }
        private byte[] Decode(YEncDecoder decoder, string path)
        {
            decoder.DecodeStart(path, Out);
            decoder.DecodeFinish();
            // The bytes are read from wherever the decoder reports it wrote, not from a guessed
            // path.
            return File.ReadAllBytes(decoder.DestinationFile.FullName);
        }
        private static void AssertFails(YEncExceptionType type, Action action)
        {
            Assert.Equal(type, Assert.Throws<YEncException>(action).Value);
        }

        [Fact]
        public void EncodeToFileFollowsTheRulesAndDecodesBack()
        {
            string encoded = Path.Combine(m_Folder, "small.yenc");
            new YEncEncoder().EncodeToFile(Write("small.bin", Small), encoded);
            // The encoder's text must match SmallEncoded character for character.
            Assert.Equal(SmallEncoded, File.ReadAllText(encoded));

            YEncDecoder decoder = new YEncDecoder();
            Assert.Equal(Small, Decode(decoder, encoded));
            Assert.Equal(8, decoder.OriginalSize);
            // The output name comes from the header's name field, not from the .yenc file name.
            Assert.Equal(Path.Combine(Out, "small.bin"), decoder.DestinationFile.FullName);

            byte[] large = Sample(20000);
            encoded = Path.Combine(m_Folder, "large.yenc");
            new YEncEncoder().EncodeToFile(Write("large.bin", large), encoded);
            Assert.Equal(large, Decode(new YEncDecoder(), encoded));
        }

        [Fact]
        public void EncodeToStreamDecodesBackAndLeavesTheStreamOpen()
        {
            byte[] data = Sample(20000);
            MemoryStream stream = new MemoryStream();
            new YEncEncoder().EncodeToStream(Write("data.bin", data), stream);
            // The stream must still be writable, which shows that EncodeToStream did not close it.
            Assert.True(stream.CanWrite);
            Assert.Equal(data, Decode(new YEncDecoder(), Write("data.yenc", stream.ToArray())));
        }

        [Fact]
        public void PartsDecodeInAnyOrderIntoTheWholeFile()
        {
            byte[] data = Sample(25000);
            YEncEncoder encoder = new YEncEncoder();
            encoder.BeginMultiPart(Write("data.bin", data), 10000);
            List<string> parts = new List<string>();
            while (!encoder.PartsDone)
            {
                string part = Path.Combine(m_Folder, "data.yenc." + (parts.Count + 1));
                // The second part is written through a caller-owned stream, so both part-writing
                // paths are covered.
                if (parts.Count == 1)
                    using (FileStream stream = File.Create(part))
                        encoder.EncodePartToStream(stream);
                else
                    encoder.EncodePartToFile(part);
                parts.Add(part);
            }
            encoder.EndMultiPart();
            // 25000 bytes in parts of 10000 give parts of 10000, 10000 and 5000 bytes, so three
            // parts.
            Assert.Equal(3, parts.Count);

            YEncDecoder decoder = new YEncDecoder();
            // Parts are decoded from last to first on one decoder, all into Out/data.bin. The
            // assertion after the loop shows the whole file still comes out right.
            for (int i = parts.Count; i > 0; i--)
            {
                Decode(decoder, parts[i - 1]);
                Assert.True(decoder.Multipart);
                Assert.Equal(i, decoder.PartNumber);
            }
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Out, "data.bin")));

            // a file no bigger than one part comes out as a single-part file
            encoder.BeginMultiPart(Write("small.bin", Small), 10000);
            encoder.EncodePartToFile(Path.Combine(m_Folder, "small.yenc"));
            Assert.True(encoder.PartsDone);
            encoder.EndMultiPart();
            // A one-part run must produce exactly the single-part format, with no part fields.
            Assert.Equal(SmallEncoded, File.ReadAllText(Path.Combine(m_Folder, "small.yenc")));
            decoder = new YEncDecoder();
            Assert.Equal(Small, Decode(decoder, Path.Combine(m_Folder, "small.yenc")));
            Assert.False(decoder.Multipart);
        }

        [Fact]
        public void LineLengthBoundsTheDataLines()
        {
            byte[] data = Sample(5000);
            string encoded = Path.Combine(m_Folder, "data.yenc");
            YEncEncoder encoder = new YEncEncoder();
            encoder.LineLength = 64;
            encoder.EncodeToFile(Write("data.bin", data), encoded);

            string[] lines = File.ReadAllLines(encoded, Latin1);
            // Only data lines are checked; the first and last lines are header and trailer. One
            // character over LineLength is accepted, since yEnc lets an escape pair end one past
            // the limit.
            for (int i = 1; i < lines.Length - 1; i++)
                Assert.InRange(lines[i].Length, 1, 65);
            Assert.Equal(data, Decode(new YEncDecoder(), encoded));
        }

        [Fact]
        public void DecoderReportsWhatIsWrong()
        {
            AssertFails(YEncExceptionType.CouldNotFindYEncHeader,
                () => new YEncDecoder().DecodeStart(WriteText("plain.txt", "no header\r\n"), Out));
            // Cutting at 57 keeps the header and data line but drops the =yend line.
            AssertFails(YEncExceptionType.CouldNotFindYEncTrailer,
                () => Decode(new YEncDecoder(), WriteText("a.yenc", SmallEncoded.Substring(0, 57))));
            // Changing the last data character alters one decoded byte while the size stays 8, so
            // only the CRC can disagree.
            AssertFails(YEncExceptionType.CRCChecksumMismatch,
                () => Decode(new YEncDecoder(), WriteText("b.yenc", SmallEncoded.Replace("*k", "*l"))));
            // Only the trailer's size changes, so the 8 decoded bytes disagree with the declared
            // 9.
            AssertFails(YEncExceptionType.FileSizeMismatch,
                () => Decode(new YEncDecoder(), WriteText("c.yenc", SmallEncoded.Replace("=yend size=8", "=yend size=9"))));
            YEncDecoder large = new YEncDecoder();		// the header of a file over 2 GB, cut short
            AssertFails(YEncExceptionType.FileSizeMismatch,
                () => Decode(large, WriteText("e.yenc", SmallEncoded.Replace("size=8", "size=3000000000"))));
            Assert.Equal(3000000000L, large.OriginalSize);
            AssertFails(YEncExceptionType.CouldNotFindMultiPartHeader,
                () => Decode(new YEncDecoder(), WriteText("d.yenc", SmallEncoded.Replace("=ybegin", "=ybegin part=1"))));
            AssertFails(YEncExceptionType.DecodingHasNotStarted, () => new YEncDecoder().DecodeFinish());
            Exception e = Assert.Throws<YEncException>(
                () => new YEncDecoder().DecodeStart(Path.Combine(m_Folder, "missing.yenc"), Out));
            Assert.Equal(YEncExceptionType.CouldNotOpenSourceFile, ((YEncException)e).Value);
            // Message is read through Exception, so the text must come back through the base type
            // too.
            Assert.Equal("Could not open source file.", e.Message);		// read as the base type
            // The file system's own FileNotFoundException is kept as the inner exception.
            Assert.IsType<FileNotFoundException>(e.InnerException);
        }

        [Fact]
        public void EncoderReportsWhatIsWrong()
        {
            string source = Write("small.bin", Small);
            AssertFails(YEncExceptionType.DestinationFileAllreadyExists,
                () => new YEncEncoder().EncodeToFile(source, source));
            AssertFails(YEncExceptionType.CouldNotOpenSourceFile,
                () => new YEncEncoder().EncodeToFile(Path.Combine(m_Folder, "missing.bin"), Path.Combine(m_Folder, "x.yenc")));
        }

        [Fact]
        public void DecoderStartsAfreshOnEachFile()
        {
            YEncDecoder decoder = new YEncDecoder();
            // The failed start leaves the decoder in use; the next two decodes must still succeed
            // on it.
            AssertFails(YEncExceptionType.CouldNotFindYEncHeader,
                () => decoder.DecodeStart(WriteText("plain.txt", "no header\r\n"), Out));
            // Part 1 of a 16-byte file carries Small as bytes 1-8, checked by pcrc32 instead of
            // crc32.
            string part = "=ybegin part=1 line=128 size=16 name=part.bin \r\n=ypart begin=1 end=8\r\n" +
                "=@=I=J=M=n=}*k\r\n=yend size=8 part=1 pcrc32=11328eab \r\n";
            Assert.Equal(Small, Decode(decoder, WriteText("part.yenc", part)));
            Assert.Equal(Small, Decode(decoder, WriteText("small.yenc", SmallEncoded)));
        }

        [Fact]
        public void DemoLimitRefusesTheRunAfterTheLast()
        {
            // Creating an encoder here makes sure the registry key exists before it is opened for
            // writing.
            new YEncEncoder();		// this process's own run, which makes the key
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\DState\Comp1", true))
            {
                // The current values are saved so the finally block can put them back.
                object value = key.GetValue("Value");
                object version = key.GetValue("Version");
                AppDomain domain = null;
                try
                {
                    // With the stored value set to 250 and the version matching this assembly, a
                    // fresh domain's encoder is expected to fail with LicenseException.
                    key.SetValue("Value", 250);
                    key.SetValue("Version", typeof(YEncEncoder).Assembly.GetName().Version.ToString());
                    // Flush writes the values out before the new domain reads them.
                    key.Flush();
                    // A new AppDomain runs the encoder's constructor again in a fresh domain,
                    // which this process's own domain cannot do a second time.
                    domain = AppDomain.CreateDomain("demo", null, AppDomain.CurrentDomain.SetupInformation);
                    domain.DoCallBack(CreateEncoder);
                    Assert.Equal(typeof(LicenseException).FullName, domain.GetData("outcome"));
                }
                finally
                {
                    // The domain is unloaded and the registry restored even when the assertion
                    // fails, so later runs see the old values.
                    if (domain != null)
                        AppDomain.Unload(domain);
                    key.SetValue("Value", value);
                    key.SetValue("Version", version);
                    key.Flush();
                }
            }
        }
        private static void CreateEncoder()
        {
            try
            {
                new YEncEncoder();
                AppDomain.CurrentDomain.SetData("outcome", "created");
            }
            catch (Exception e)
            {
                // Only the exception's type name crosses back through the domain data, so the test
                // compares names, not objects.
                AppDomain.CurrentDomain.SetData("outcome", e.GetType().FullName);
            }
        }
    }
}
