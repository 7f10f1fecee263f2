/*
 * Reads and patches Intel HEX text records. ConvertToHex splits one line at fixed character
 * positions into a reused HexValues object. The readers here and in the CRC code track the upper
 * 16 address bits from extended linear address records as they go. WriteToHex copies the file line
 * by line to a .tmp sibling, rebuilding only the data records that cover the bytes to store, and
 * then copies that sibling back over the original.
 */
using System;
using System.Text;
using System.IO;

namespace Keil
{
    public enum IntelHexRecordTypes : byte
    {
        DataRecord = 0x00,
        EOFRecord = 0x01,
        ExtAddressRecord = 0x02,
        StartSegmentAddressRecord = 0x03,
        ExtendedLinearAddressRecord = 0x04,
        StartLinearAddressRecord = 0x05
    }

    public class IntelHex
    {

        /// <summary>
        /// Layout: ':' then byte count (2 hex digits), 16-bit address (4), type (2), data (2 per
        /// byte) and checksum (2). Example: ":02001000ABCD76" with upperAddressHex 0x0800 gives
        /// ByteCount 2, Address 0x08000010, type 00, Data AB CD and checksum 76, read at position
        /// 13.
        /// </summary>
        public static void ConvertToHex(string intelHexString, uint upperAddressHex,HexValues targetHexVal)
        {
            string tempString;
            // A line without ':' leaves targetHexVal untouched, so callers still see the previous
            // record, type included.
            if(intelHexString.StartsWith(":"))
            {
                tempString = intelHexString.Substring(1, 2);
                targetHexVal.ByteCount = Byte.Parse(tempString, System.Globalization.NumberStyles.AllowHexSpecifier);
                tempString = intelHexString.Substring(3, 4);
                targetHexVal.Address = (upperAddressHex<<16) + UInt32.Parse(tempString, System.Globalization.NumberStyles.AllowHexSpecifier);
                tempString = intelHexString.Substring(7, 2);
                targetHexVal.RecordType = (IntelHexRecordTypes)Byte.Parse(tempString, System.Globalization.NumberStyles.AllowHexSpecifier);
                // With ByteCount 0, as in an end-of-file record, Data keeps the previous record's
                // array.
                if(targetHexVal.ByteCount > 0)
                {
                    targetHexVal.Data = new byte[targetHexVal.ByteCount];
                    for(int i=0 ; i < targetHexVal.ByteCount ; i++)
                    {
                        tempString = intelHexString.Substring((9 + i*2),2);
                        targetHexVal.Data[i] = Byte.Parse(tempString, System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                // The checksum is stored as read and not compared here. A line that is too short
                // makes Substring throw ArgumentOutOfRangeException, and non-hex digits make Parse
                // throw FormatException.
                tempString = intelHexString.Substring((9 + targetHexVal.ByteCount * 2), 2);
                targetHexVal.Checksum = Byte.Parse(tempString, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
        }


        /// <summary>
        /// Stores value in BitConverter's machine byte order, low byte first on little-endian
        /// hosts. j counts the bytes written and carries across records. Example: with 16-byte
        /// records at 0x1FF0 and 0x2000, address 0x1FFE puts bytes 0 and 1 in the first record and
        /// bytes 2 and 3 in the second. If no data record covers address + j, no later byte is
        /// written either.
        /// </summary>
        public static void WriteToHex(string hexFileName, uint address, uint value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            int j=0;
            using (TextReader sourceHexFile = new StreamReader(hexFileName))
            {
                if (File.Exists(hexFileName + ".tmp"))
                    File.Delete(hexFileName + ".tmp");
                using (TextWriter tempHexFile = new StreamWriter(hexFileName + ".tmp"))
                {
                    string tempString = null;
                    HexValues sourceHexVal = new HexValues();
                    uint upperAddress = 0;

                    while (true)
                    {
                        tempString = sourceHexFile.ReadLine();
                        if (tempString == null)
                            break;
                        ConvertToHex(tempString, upperAddress, sourceHexVal);
                        if (sourceHexVal.RecordType == IntelHexRecordTypes.ExtendedLinearAddressRecord)
                        {
                            upperAddress = (UInt32)((sourceHexVal.Data[0] << 8) + sourceHexVal.Data[1]);
                        }
                        else if (sourceHexVal.RecordType == IntelHexRecordTypes.DataRecord)
                        {
                            // Only a record whose data bytes cover address + j, the next value byte
                            // still to be written, is rebuilt while j < valueBytes.Length; every other
                            // line is copied as read.
                            if ((j < valueBytes.Length) && ((address + j) >= sourceHexVal.Address) && ((address + j) < (sourceHexVal.Address + sourceHexVal.ByteCount)))
                            {
                                // The rebuilt record keeps its byte count, the low 16 address bits
                                // and type 00.
                                tempString = ":" + sourceHexVal.ByteCount.ToString("X2") + sourceHexVal.Address.ToString("X8").Substring(4, 4) + "00";
                                for (uint k = sourceHexVal.Address; k < (sourceHexVal.Address + sourceHexVal.ByteCount); k++)
                                {
                                    if ((k == (address + j)) && (j < valueBytes.Length))
                                    {
                                        tempString += valueBytes[j].ToString("X2");
                                        j++;
                                    }
                                    else
                                    {
                                        tempString += sourceHexVal.Data[(k - sourceHexVal.Address)].ToString("X2");
                                    }
                                }
                                // Reparses the rebuilt line with a placeholder checksum and upper
                                // bits 0, so that Data holds the new bytes and Address holds the
                                // 16-bit field the checksum needs.
                                ConvertToHex(tempString + "00", 0, sourceHexVal);
                                // Example: count 02, address 0010, type 00 and data AB CD sum to
                                // 0x18A; its low byte is 0x8A, and 0x100 - 0x8A = 0x76.
                                uint checksum = sourceHexVal.ByteCount + (sourceHexVal.Address >> 8) + (sourceHexVal.Address & 0xFF) + (byte)sourceHexVal.RecordType;
                                foreach (Byte b in sourceHexVal.Data)
                                    checksum += b;
                                // A low byte of 0 gives 0x100, which the Byte cast below writes as
                                // 00.
                                checksum = (uint)(0x100 - (Byte)checksum);
                                tempString += ((Byte)checksum).ToString("X2");
                            }
                        }
                        tempHexFile.WriteLine(tempString);
                    }
                    tempHexFile.Flush();
                    tempHexFile.Close();
                    // Both files must be closed before the copy, because the reader still holds
                    // hexFileName open and would block File.Copy from overwriting it. The .tmp
                    // file stays on disk afterwards.
                    sourceHexFile.Close();
                    File.Copy(hexFileName + ".tmp", hexFileName, true);
                }
            }
        }
    }

    public struct AddressRange
    {
        public UInt32 StartAddress;
        public UInt32 EndAddress;
    }

    public class HexValues
    {
        private byte _ByteCount = 0;
        public byte ByteCount
        {
            get { return _ByteCount; }
            set { _ByteCount = value; }
        }

        private UInt32 _Address = 0;
        public UInt32 Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        private IntelHexRecordTypes _RecordType = IntelHexRecordTypes.DataRecord;

        public IntelHexRecordTypes RecordType
        {
            get { return _RecordType; }
            set { _RecordType = value; }
        }

        private byte[] _Data = null;

        public byte[] Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        private byte _Checksum = 0;

        public byte Checksum
        {
            get { return _Checksum; }
            set { _Checksum = value; }
        }

    }
}
