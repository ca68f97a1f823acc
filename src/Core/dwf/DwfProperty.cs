/*
 * Reads a property's name, value and category from the attributes of the current XML element and
 * stores each string beside its vim.Hash.Int hash. Code working through IDefinedProperty, such as
 * ObjectDBWriter, compares and stores the hashes, so each hash is set in the same step as its
 * string. An attribute that is absent leaves its string null and its hash 0.
 */
using System.Xml;
using vim;

namespace dwf
{
	sealed class DwfProperty : IDefinedProperty
	{
		public string Name { get; set; } = null;
		public string Value { get; set; } = null;
        public string Category { get; set; } = null;
        public uint HashName { get; set; } = 0;
        public uint HashValue { get; set; } = 0;
        public uint HashCategory { get; set; } = 0;

        public void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
		{
			// Bit 0b001 marks name, 0b010 value and 0b100 category. Once a bit is set, a later
			// attribute with the same name is ignored, so the first occurrence wins.
			uint nFound = 0;

            // The callback runs once per attribute. reader.Name is the qualified name, so a
            // prefixed attribute such as x:name does not match Attribute_Name, and any attribute
            // other than the three is skipped.
            Utils.parseAttributes(reader, () => {
                if((nFound & 0b001) == 0 && reader.Name == DwfXml.Attribute_Name)
                {
					nFound |= 0b001;
					Name = reader.Value;
                    HashName = vim.Hash.Int(Name);
                }
				else if((nFound & 0b010) == 0 && reader.Name == DwfXml.Attribute_Value)
                {
					nFound |= 0b010;
					Value = reader.Value;
                    HashValue = vim.Hash.Int(Value);
				}
				else if((nFound & 0b100) == 0 && reader.Name == DwfXml.Attribute_Category)
                {
					nFound |= 0b100;
					Category = reader.Value;
                    HashCategory = vim.Hash.Int(Category);
				}
			});
		}
	} // class DwfProperty
}
