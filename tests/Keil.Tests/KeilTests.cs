/*
 * Exercises the Keil post-build stamping through the built KeilPostBuild.dll program and through
 * the IntelHex and CRC32 types directly. Each test writes Intel HEX lines into a fresh temporary
 * folder and runs the code under test on them. It then reads the file back and compares record
 * data with bytes built here, checking each record's checksum along the way. Expected CRCs come
 * from System.IO.Hashing.Crc32 over the byte sequence the settings describe, so the program must
 * match standard CRC-32.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Keil;
using Xunit;

namespace Keil.Tests
{
    public class KeilTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it with everything inside.
        /// </summary>
        private readonly string _Folder = Directory.CreateTempSubdirectory("keil-tests").FullName;

        public void Dispose()
        {
            Directory.Delete(_Folder, true);
        }

        private static Byte[] Bytes(int first, int count)
        {
            return Enumerable.Range(first, count).Select(b => (Byte)b).ToArray();
        }

        /// <summary>A record line of type 00, with its checksum.</summary>
        private static string Record(UInt16 address, Byte[] data)
        {
            Byte[] fields = new Byte[] { (Byte)data.Length, (Byte)(address >> 8), (Byte)address, 0 }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum, so all bytes including it add
            // to 0 mod 256. For example, fields summing to 0x1F3 give 0x100 - 0x1F3, which cast to
            // Byte is 0x0D, and 0x1F3 + 0x0D = 0x200.
            return ":" + Convert.ToHexString(fields) + ((Byte)(0x100 - fields.Sum(b => b))).ToString("X2");
        }

        /// <summary>Data bytes of a record line; asserts that its bytes and checksum add to 0 mod 256.</summary>
        private static Byte[] RecordData(string line)
        {
            Byte[] all = Convert.FromHexString(line.Substring(1));
            Assert.Equal(0, all.Sum(b => b) & 0xFF);
            // Skips the length, the two address bytes and the type byte, then takes as many bytes
            // as the length field gives, so the checksum is left out.
            return all.Skip(4).Take(all[0]).ToArray();
        }

        private static UInt32 ExpectedCrc(params Byte[][] parts)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(parts.SelectMany(p => p).ToArray());
        }

        private string Image(params string[] lines)
        {
            string path = Path.Combine(_Folder, "image.hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string RunProgram(int exitCode, params string[] args)
        {
            // When DOTNET_HOST_PATH is set, it names the host that runs the program; otherwise
            // dotnet is looked up on the path.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "KeilPostBuild.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process program = Process.Start(start))
            {
                // Closing standard input means any read by the program ends at once instead of
                // waiting for input.
                program.StandardInput.Close();
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // program while the test waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(exitCode, program.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Each of the two CRC rows covers 0x08000000 up to the end of its own four-byte slot and
        /// ignores that slot, where its result is stored. Gaps are read as 0xA5.
        /// </summary>
        private static readonly string[] SettingsRows =
        {
            "<CRCSettings>",
            "<CRC><CRCAddress>0800003C</CRCAddress><FillData>A5</FillData><CRCRangeID>1</CRCRangeID><IgnoreRangeID>1</IgnoreRangeID></CRC>",
            "<CRC><CRCAddress>0800004C</CRCAddress><FillData>A5</FillData><CRCRangeID>2</CRCRangeID><IgnoreRangeID>2</IgnoreRangeID></CRC>",
            "<CRCRange><ID>1</ID><StartAddress>08000000</StartAddress><EndAddress>0800003F</EndAddress></CRCRange>",
            "<CRCRange><ID>2</ID><StartAddress>08000000</StartAddress><EndAddress>0800004F</EndAddress></CRCRange>",
            "<IgnoreRange><ID>1</ID><StartAddress>0800003C</StartAddress><EndAddress>0800003F</EndAddress></IgnoreRange>",
            "<IgnoreRange><ID>2</ID><StartAddress>0800004C</StartAddress><EndAddress>0800004F</EndAddress></IgnoreRange>",
            "</CRCSettings>",
        };

        private static readonly Byte[] Placeholder = { 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// The first line sets the upper address to 0x0800, so the 16-bit record addresses below
        /// map from 0x08000000 onward.
        /// </summary>
        private static readonly string[] ImageLines =
        {
            ":020000040800F2",
            Record(0x0000, Bytes(0x00, 16)),
            Record(0x0010, Bytes(0x10, 16)),
            // 0x08000020-2F: no data, fed with FillData
            Record(0x0030, Bytes(0x30, 12).Concat(Placeholder).ToArray()),
            Record(0x0040, Bytes(0x40, 12).Concat(Placeholder).ToArray()),
            // A shorter record right after the second checksum must be left as it is.
            Record(0x0050, Bytes(0x50, 4)),
            ":00000001FF",
        };

        [Fact]
        public void ProgramStampsEachCrcRowInOrder()
        {
            string image = Image(ImageLines);
            string settings = Path.Combine(_Folder, "settings.xml");
            File.WriteAllLines(settings, SettingsRows);

            Assert.Equal("", RunProgram(0, image, settings));

            string[] lines = File.ReadAllLines(image);
            // The first CRC covers 0x00-0x1F, then sixteen 0xA5 fill bytes for the gap at
            // 0x20-0x2F, then 0x30-0x3B. Its own slot at 0x3C-0x3F is skipped.
            Byte[] firstCovered = Bytes(0x00, 32).Concat(Enumerable.Repeat((Byte)0xA5, 16)).Concat(Bytes(0x30, 12)).ToArray();
            Byte[] first = BitConverter.GetBytes(ExpectedCrc(firstCovered));
            // The second range includes the first slot, so it must see the stamped first CRC
            // rather than the 0xFF placeholder. That holds only if the rows are stamped in order.
            UInt32 second = ExpectedCrc(firstCovered, first, Bytes(0x40, 12));
            Assert.Equal(Bytes(0x30, 12).Concat(first), RecordData(lines[3]));
            Assert.Equal(Bytes(0x40, 12).Concat(BitConverter.GetBytes(second)), RecordData(lines[4]));
            // Every line except the two stamped records, including the short record at 0x50, must
            // match byte for byte.
            Assert.Equal(ImageLines.Where((line, i) => i != 3 && i != 4), lines.Where((line, i) => i != 3 && i != 4));
        }

        [Fact]
        public void ProgramReportsMissingSettingsAndLeavesImage()
        {
            string image = Image(ImageLines);

            Assert.Contains("Settings XML file not found", RunProgram(1, image, Path.Combine(_Folder, "missing.xml")));
            Assert.Equal(ImageLines, File.ReadAllLines(image));
        }

        [Fact]
        public void WriteToHexContinuesValueInNextRecord()
        {
            // An 8-byte record, then a 32-byte one: each keeps its length and all its bytes.
            string image = Image(":020000040800F2", Record(0x0020, Bytes(0x20, 8)), Record(0x0028, Bytes(0x28, 32)), ":00000001FF");

            // 0x08000026 is offset 6 in the 8-byte record at 0x20, so the low bytes 0x11 and 0x22
            // fill its last two slots, and 0x33 and 0x44 go to the next record's first two.
            IntelHex.WriteToHex(image, 0x08000026, 0x44332211);
            // 0x3C is offset 20 in the 32-byte record starting at 0x28, so AA BB CC DD fill its
            // indexes 20 to 23.
            IntelHex.WriteToHex(image, 0x0800003C, 0xDDCCBBAA);

            string[] lines = File.ReadAllLines(image);
            Assert.Equal(Bytes(0x20, 6).Concat(new Byte[] { 0x11, 0x22 }), RecordData(lines[1]));
            Assert.Equal(new Byte[] { 0x33, 0x44 }.Concat(Bytes(0x2A, 18)).Concat(new Byte[] { 0xAA, 0xBB, 0xCC, 0xDD }).Concat(Bytes(0x40, 8)), RecordData(lines[2]));
        }

        [Fact]
        public void CalculateGivesStandardCheckValue()
        {
            using (CRC32 crc = new CRC32())
            {
                // 0xCBF43926 is the usual CRC-32 check value for the ASCII digits 1 to 9.
                Assert.Equal(0xCBF43926u, crc.Calculate(Encoding.ASCII.GetBytes("123456789")));
            }
        }

        [Fact]
        public void DisposingOneInstanceLeavesOthersWorking()
        {
            // This instance is made before another is created and disposed, and it must still give
            // the check value afterward.
            CRC32 crc = new CRC32();
            using (new CRC32())
            {
            }

            Assert.Equal(0xCBF43926u, crc.Calculate(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
