/*
 * Drives the CRC step from an XML settings file read into a DataSet. Each row of its CRC table
 * names a CRC range set, an ignore range set, a fill byte and a target address, all as hexadecimal
 * text. PerformCRC turns each row into AddressRange arrays, computes the CRC over the hex file and
 * writes it back at the target address. Rows run in table order, each reading the file as the
 * previous row left it.
 */
using System;
using System.Data;

namespace Keil
{
    public class KeilHelper : IDisposable
    {
        private string _SettingsFile = "CRCSettings.Xml";

        public string SettingsFile
        {
            get { return _SettingsFile; }
            // Setting the path reloads the settings at once, so a missing or malformed file throws
            // from ReadXml here.
            set {
                _SettingsFile = value;
                LoadSettings(_SettingsFile);
            }
        }

        private DataSet _Settings = null;
        private CRC32 _CRC32 = null;

        public KeilHelper(string settingsFile)
        {
            SettingsFile = settingsFile;
            _CRC32 = new CRC32();
        }

        public void PerformCRC(string intelHexFileName)
        {
            AddressRange[] ignoreRange = null;
            AddressRange[] crcRange = null;
            foreach (DataRow dr in _Settings.Tables["CRC"].Rows)
            {
                // DataTable.Select returns an empty array, not null, when nothing matches, so an
                // unmatched IgnoreRangeID gives no ignore ranges.
                DataRow[] drrs = _Settings.Tables["IgnoreRange"].Select("ID=" + dr["IgnoreRangeID"]);
                if (drrs != null)
                {
                    ignoreRange = new AddressRange[drrs.Length];
                    for (int i = 0; i < drrs.Length; i++)
                    {
                        ignoreRange[i].StartAddress = UInt32.Parse((String)drrs[i]["StartAddress"], System.Globalization.NumberStyles.AllowHexSpecifier);
                        ignoreRange[i].EndAddress = UInt32.Parse((String)drrs[i]["EndAddress"], System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                // An unmatched CRCRangeID gives an empty array, and CalcHexFileCRC then throws
                // when it reads the first range.
                DataRow[] drcrs = _Settings.Tables["CRCRange"].Select("ID=" + dr["CRCRangeID"]);
                if (drcrs != null)
                {
                    crcRange = new AddressRange[drcrs.Length];
                    for (int i = 0; i < drcrs.Length; i++)
                    {
                        crcRange[i].StartAddress = UInt32.Parse((String)drcrs[i]["StartAddress"], System.Globalization.NumberStyles.AllowHexSpecifier);
                        crcRange[i].EndAddress = UInt32.Parse((String)drcrs[i]["EndAddress"], System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                UInt32 crcValue = _CRC32.CalcHexFileCRC(intelHexFileName, crcRange, ignoreRange, Byte.Parse((String)dr["FillData"], System.Globalization.NumberStyles.AllowHexSpecifier));
                // The CRC lands at CRCAddress only where existing data records already cover those
                // addresses.
                IntelHex.WriteToHex(intelHexFileName, UInt32.Parse((String)dr["CRCAddress"], System.Globalization.NumberStyles.AllowHexSpecifier), crcValue);
            }
        }

        private void LoadSettings(String settingsFile)
        {
            _Settings = new DataSet();
            _Settings.ReadXml(settingsFile);
        }

        public void Dispose()
        {
            if (_Settings != null)
            {
                _Settings.Dispose();
            }
        }
    }
}
