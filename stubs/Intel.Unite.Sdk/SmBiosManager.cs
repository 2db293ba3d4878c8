// Stand-in for the Intel Unite SDK's SMBIOS reader: parses a raw SMBIOS structure table, such as Linux's /sys/firmware/dmi/tables/DMI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Intel.Unite.Windows.Core.VproAndPlatformCheck
{
    public class SmBiosManager : ISmBiosManager
    {
        private readonly List<ISmBiosTable> _tables = new List<ISmBiosTable>();

        public SmBiosManager(byte[] table)
        {
            var offset = 0;
            while (offset + 4 <= table.Length && table[offset] != 127)
            {
                var formattedData = new byte[table[offset + 1]];
                Array.Copy(table, offset, formattedData, 0, formattedData.Length);
                offset += formattedData.Length;
                var strings = new List<string>();
                while (table[offset] != 0)
                {
                    var end = Array.IndexOf(table, (byte)0, offset);
                    strings.Add(Encoding.ASCII.GetString(table, offset, end - offset));
                    offset = end + 1;
                }

                offset += strings.Count == 0 ? 2 : 1;
                _tables.Add(new SmBiosTable(formattedData, strings));
            }
        }

        public List<ISmBiosTable> GetTablesByType(byte type)
        {
            return _tables.Where(table => table.FormattedData[0] == type).ToList();
        }

        private class SmBiosTable : ISmBiosTable
        {
            public SmBiosTable(byte[] formattedData, List<string> strings)
            {
                FormattedData = formattedData;
                this.strings = strings;
            }

            public byte[] FormattedData { get; }
            public List<string> strings { get; }
        }
    }
}
