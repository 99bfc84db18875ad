// Stand-in for the maker's memory map reader (FileHandler.MemoryMap). It reads one plain XML
// layout: data containers by name and number, their fields by name with address, element size and
// element count, and a big-endian flag:
//   <MemoryMap BigEndian="true">
//     <DataContainer Name="MB0" Number="0">
//       <Field Name="GTIN" Address="3" Size="1" Count="6" />
//     </DataContainer>
//   </MemoryMap>
// The maker's encryption of layout files is not rebuilt: an encrypted file is read as plain XML.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FileHandler.MemoryMap
{
    public class MemoryBankItem
    {
        public MemoryBankItem(string container, string name, int dc, int addr, int size, int count)
        {
            Container = container;
            Name = name;
            DC = dc;
            Addr = addr;
            Size = size;
            Count = count;
        }

        internal string Container { get; }

        internal string Name { get; }

        public int DC { get; }

        public int Addr { get; }

        public int Count { get; }

        public int Size { get; }
    }

    public class MemoryMapper
    {
        private List<MemoryBankItem> _items = new List<MemoryBankItem>();

        public bool BigEndian { get; private set; }

        public void Initialize(string content)
        {
            var map = XElement.Parse(content);
            BigEndian = (bool?)map.Attribute("BigEndian") ?? false;
            _items = map.Elements("DataContainer")
                .SelectMany(dc => dc.Elements("Field").Select(field => new MemoryBankItem(
                    (string)dc.Attribute("Name"),
                    (string)field.Attribute("Name"),
                    (int)dc.Attribute("Number"),
                    (int)field.Attribute("Address"),
                    (int?)field.Attribute("Size") ?? 1,
                    (int?)field.Attribute("Count") ?? 1)))
                .ToList();
        }

        public void Initialize(string filePath, bool isEncrypted)
        {
            Initialize(File.ReadAllText(filePath));
        }

        public bool ItemExists(string dc, string fieldName)
        {
            return GetItem(dc, fieldName) != null;
        }

        public MemoryBankItem GetItem(string dc, string fieldName)
        {
            return _items.FirstOrDefault(item => item.Container == dc && item.Name == fieldName);
        }

        /// <summary>
        /// The field that starts at that address of that data container.
        /// </summary>
        public MemoryBankItem GetItem(int dc, int addr)
        {
            return _items.FirstOrDefault(item => item.DC == dc && item.Addr == addr);
        }
    }
}
