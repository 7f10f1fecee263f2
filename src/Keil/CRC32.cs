/*
 * Computes a table-driven CRC-32 over a byte array or over address ranges of an Intel HEX image.
 * The constructor builds a 256-entry lookup table once per instance. Every calculation folds bytes
 * into a running value seeded with 0xFFFFFFFF and complements it at the end. CalcHexFileCRC first
 * loads each data record of the file into an address-to-byte map. It then walks the requested
 * ranges address by address, skipping ignored addresses and using a fill byte wherever the image
 * has no data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Keil
{
    /// <summary>
    /// CRC-32 (Ethernet ITU-T V.42) 	0x04C11DB7 	0xFFFFFFFF 	true 	0xFFFFFFFF
    ///CRC-32/BZIP2 	0x04C11DB7 	0xFFFFFFFF 	false 	0xFFFFFFFF
    ///CRC-32/MPEG-2 	0x04C11DB7 	0xFFFFFFFF 	false 	0x00000000
    ///CRC-32/POSIX 	0x04C11DB7 	0x00000000 	false 	0xFFFFFFFF
    ///CRC-32Q 	0x814141AB 	0x00000000 	false 	0x00000000
    ///CRC-32/JAMCRC 	0x04C11DB7 	0xFFFFFFFF 	true 	0x00000000
    ///CRC-32/XFER 	0x000000AF 	0x00000000 	false 	0x00000000
    /// </summary>
    public class CRC32 : IDisposable
    {
        /// <summary>
        /// Bit-reversed generator: because the table shifts right, bits are taken least-significant
        /// first, which with the 0xFFFFFFFF seed and final complement gives the reflected CRC-32 in
        /// the summary's first row.
        /// </summary>
        private const UInt32 CRC32_POLYNOMIAL = 0xEDB88320;

        /// <summary>
        /// Belongs to the instance; built by its constructor.
        /// </summary>
        private UInt32[] _CrcLookupTable;

        /// <summary>
        /// Address-to-byte image of the last file read by CalcHexFileCRC; each call replaces it and
        /// it is kept afterwards.
        /// </summary>
        Dictionary<UInt32, Byte> _HexFile = null;

        public CRC32()
        {
            InitializeTable();
        }

        /* Make the table for a fast CRC. */
        void InitializeTable()
        {
            UInt32 i, mask;
            int j;

            /* Set up the table, 8 bits at a time.  1 Kbyte total. */
            if (_CrcLookupTable == null)
            {
                // Entry n is the remainder of byte n after eight reflected shift steps, so each
                // lookup during calculation replaces eight per-bit steps.
                _CrcLookupTable = new UInt32[256];
                for (UInt32 n = 0; n <= 255; n++)
                {

                    i = n;
                    for (j = 7; j >= 0; j--)
                    {
                        // -(i & 1) is all ones when the low bit is set and zero otherwise, so the
                        // polynomial is XORed in only after a 1 bit is shifted out, with no
                        // branch. Example: n = 0 never sets the mask, so entry 0 stays 0.
                        mask = (UInt32)(-(i & 1));
                        i = (i >> 1) ^ (CRC32_POLYNOMIAL & mask);
                    }

                    _CrcLookupTable[n] = i;
                }
            }
        }

        /// <summary>
        /// CRCAddressRange must hold at least one range because element 0 is read at once;
        /// ignoreRanges may be null. Both bounds of every range are inclusive.
        /// </summary>
        public UInt32 CalcHexFileCRC(string intelHexFile, AddressRange[] CRCAddressRange, AddressRange[] ignoreRanges, Byte fillData)
        {
            UInt32 crc = UInt32.MaxValue;
            UInt32 tByte = CRCAddressRange[0].StartAddress;
            _HexFile = new Dictionary<uint, byte>();
            using (TextReader sourceHexFile = new StreamReader(intelHexFile))
            {
                string tempString = null;
                HexValues sourceHexVal = new HexValues();
                UInt32 upperAddress = 0;

                while (true)
                {
                    tempString = sourceHexFile.ReadLine();
                    if (tempString == null)
                        break;
                    // The current upper 16 address bits are applied here, so data records get full
                    // 32-bit addresses.
                    IntelHex.ConvertToHex(tempString, upperAddress, sourceHexVal);
                    if (sourceHexVal.RecordType == IntelHexRecordTypes.ExtendedLinearAddressRecord)
                    {
                        // Extended linear address record: its two data bytes become the upper 16
                        // bits for the records that follow. Example: data 08 00 gives 0x0800, so a
                        // later record at 0x1000 lands at 0x08001000.
                        upperAddress = (UInt32)((sourceHexVal.Data[0] << 8) + sourceHexVal.Data[1]);
                    }
                    else if (sourceHexVal.RecordType == IntelHexRecordTypes.DataRecord)
                    {
                        // Only the record's first address is checked. A record starting at an
                        // address already loaded is skipped whole, so the first record wins; if
                        // only a later byte of it was loaded, Dictionary.Add throws
                        // ArgumentException.
                        if (!_HexFile.ContainsKey(sourceHexVal.Address))
                        {
                            for (UInt32 i = 0; i < sourceHexVal.ByteCount; i++)
                                _HexFile.Add(sourceHexVal.Address + i, sourceHexVal.Data[i]);
                        }
                    }
                }

                foreach (AddressRange calculateRange in CRCAddressRange)
                {
                    // Ranges run in array order and are not merged, so an address inside two
                    // ranges is fed twice.
                    for (tByte = calculateRange.StartAddress; tByte <= calculateRange.EndAddress; tByte++)
                    {
 
                        Boolean ignoreByte = false;
                        // Ignored addresses add nothing, not even fill. Example: range
                        // 0x0000-0x0003, ignore 0x0002-0x0002, image bytes only at 0x0000 and
                        // 0x0001: the CRC is fed those two bytes, then fillData for 0x0003.
                        if (ignoreRanges != null)
                        {
                            foreach (AddressRange hR in ignoreRanges)
                            {
                                if (tByte >= hR.StartAddress && tByte <= hR.EndAddress)
                                {
                                    ignoreByte = true;
                                    break;
                                }
                            }
                        }
                        if (ignoreByte)
                            continue;
                        // Addresses missing from the image count as fillData, so gaps give the
                        // same CRC as a filled image.
                        byte crcValue = fillData;
                        if (_HexFile.ContainsKey(tByte))
                        {
                            crcValue = _HexFile[tByte];
                        }
                        crc = (crc >> 8) ^ _CrcLookupTable[(crc ^ crcValue) & 0xFF];
                    }
                }
            }

            return (~crc);  // same as crc ^ 0xFFFFFFFF
        }

        /// <summary>
        /// Single-pass variant that feeds bytes in file order while reading. It takes every byte of
        /// a data record whose start address lies in some CRC range, even bytes past that range's
        /// end, and skips ignored addresses. Gaps between records add no fill; fillData is fed
        /// afterwards, up to but not including each range's EndAddress.
        /// </summary>
        public UInt32 CalcHexFileCRCOld(string intelHexFile, AddressRange[] CRCAddressRange, AddressRange[] ignoreRanges, Byte fillData)
        {
            UInt32 crc = UInt32.MaxValue;
            UInt32 tByte = CRCAddressRange[0].StartAddress;
            using (TextReader sourceHexFile = new StreamReader(intelHexFile))
            {
                string tempString = null;
                HexValues sourceHexVal = new HexValues();
                UInt32 upperAddress = 0;

                while (true)
                {
                    tempString = sourceHexFile.ReadLine();
                    if (tempString == null)
                        break;
                    IntelHex.ConvertToHex(tempString, upperAddress, sourceHexVal);
                    if (sourceHexVal.RecordType == IntelHexRecordTypes.ExtendedLinearAddressRecord)
                    {
                        upperAddress = (UInt32)((sourceHexVal.Data[0] << 8) + sourceHexVal.Data[1]);
                    }
                    else if (sourceHexVal.RecordType == IntelHexRecordTypes.DataRecord)
                    {
                        Boolean crcAddress = true;
                        if (CRCAddressRange != null)
                        {
                            crcAddress = false;
                            foreach (AddressRange hR in CRCAddressRange)
                            {
                                if (sourceHexVal.Address >= hR.StartAddress && sourceHexVal.Address <= hR.EndAddress)
                                {
                                    // tByte follows the address of each byte fed, so the ignore
                                    // check works per byte inside the record.
                                    tByte = sourceHexVal.Address;
                                    crcAddress = true;
                                    break;
                                }
                            }
                        }
                        if (crcAddress)
                        {
                            foreach (Byte b in sourceHexVal.Data)
                            {
                                Boolean ignoreByte = false;
                                if (ignoreRanges != null)
                                {
                                    foreach (AddressRange hR in ignoreRanges)
                                    {
                                        if (tByte >= hR.StartAddress && tByte <= hR.EndAddress)
                                        {
                                            ignoreByte = true;
                                            break;
                                        }
                                    }
                                }
                                if (ignoreByte)
                                {
                                    tByte++;
                                    continue;
                                }
                                crc = (crc >> 8) ^ _CrcLookupTable[(crc ^ b) & 0xFF];
                                tByte++;
                            }
                            // Steps back so that tByte holds the record's last address rather than
                            // the next one.
                            tByte--;
                        }
                    }
                }
                foreach (AddressRange calculateRange in CRCAddressRange)
                {
                    if (tByte > calculateRange.EndAddress)
                        // already calculated
                        continue;

                    if (tByte < calculateRange.StartAddress)
                        tByte = calculateRange.StartAddress;
                    for (; tByte < calculateRange.EndAddress; tByte++)
                    {
                        crc = (crc >> 8) ^ _CrcLookupTable[(crc ^ fillData) & 0xFF];
                    }
                    tByte--;
                }
            }
            return (~crc);  // same as crc ^ 0xFFFFFFFF
        }

        /* Return the CRC of the bytes in message. */
        public UInt32 Calculate(Byte[] message)
        {
            UInt32 crc = UInt32.MaxValue;
            // An empty message leaves crc at 0xFFFFFFFF, so it returns ~0xFFFFFFFF = 0, the same
            // as for null.
            if (message != null)
            {
                foreach (Byte b in message)
                {
                    crc = (crc >> 8) ^ _CrcLookupTable[(crc ^ b) & 0xFF];
                }
                return (~crc);	// same as crc ^ 0xFFFFFFFF
            }
            else
                return 0;
        }


        /// <summary>
        /// Clears this instance's table; other instances keep working.
        /// </summary>
        public void Dispose()
        {
            // Only the constructor builds the table, so any calculation after this throws
            // NullReferenceException.
            _CrcLookupTable = null;
        }
    }
}
