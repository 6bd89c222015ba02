using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{

    /// <summary>
    /// Represents distinguished name.
    /// </summary>
    [Serializable]
    public class DistinguishedName
    {
        /// <summary>
        /// All members read from this wrapped value; it is assigned only in the constructors.
        /// </summary>
        private X500DistinguishedName _dn;

        /// <summary>
        /// Creates a DN from a byte array.
        /// </summary>
        /// <param name="rawDn">DN value</param>
        public DistinguishedName(byte[] rawDn)
        {
            _dn = new X500DistinguishedName(rawDn);
        }

        /// <summary>
        /// Creates a DN from a <see cref="System.String"/>.
        /// </summary>
        /// <param name="dn">DN value</param>
        public DistinguishedName(string dn)
        {
            if (null == dn)
                throw new System.ArgumentNullException("dn");
            // The Reversed flag makes the RDN order in the encoding the reverse of the order in
            // the text.
            _dn = new X500DistinguishedName(dn, X500DistinguishedNameFlags.Reversed);

            // Rebuilding from the encoded bytes makes a name built from text behave like one built
            // from the same bytes, so ToString, Equals and hashing all follow the encoding.
            _dn = new X500DistinguishedName(_dn.RawData);
        }
        /// <summary>
        /// Gets the ASN.1 encoded value of this DN.
        /// </summary>

        private byte[] RawData
        {
            get { return _dn.RawData; }
        }

        internal NativeBlock ToNativeBuffer()
        {
            NativeBlock ret;
            byte[] dn = _dn.RawData;

            // Layout: Int32 length at offset 0, a pointer at offset IntPtr.Size, and the DN bytes
            // from offset 2 * IntPtr.Size. With 8-byte pointers, a 50-byte DN gives a 66-byte
            // block with data at 16.
            ret = new NativeBlock(dn.Length + 2 * System.IntPtr.Size);
            ret.WriteInt32(0, dn.Length);
            // This pointer is an absolute address inside the block itself, so it only stays valid
            // while the block's memory stays where it was allocated.
            ret.WriteIntPtr(System.IntPtr.Size, new System.IntPtr(ret.GetAddress().ToInt64() + 2 * System.IntPtr.Size));
            ret.Write(dn, 0, dn.Length, 2 * System.IntPtr.Size);
            return ret;
        }

        /// <summary>
        /// Retrieves the common name (CN) from the distinguished name.
        /// </summary>
        public string GetCommonName()
        {
            byte[] data = RawData;
            RdnSequence rdns = new RdnSequence();
            Asn1Helper.Decode(rdns, data);

            // Walks the RDNs in encoding order and returns the first CN found, or null when there
            // is none.
            foreach (RelativeDistinguishedName rdn in rdns)
            {
                foreach (AttributeEntry entry in rdn)
                {
                    // find tag according to OID
                    if (entry.Oid.Value == "2.5.4.3")
                    {
                        return Challenge.Decode(entry.Value).Text;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns every e-mail attribute in encoding order, skipping values whose Text is null.
        /// The result is an empty array when none are present.
        /// </summary>
        public string[] GetEmailAddresses()
        {
            byte[] data = RawData;
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            RdnSequence rdns = new RdnSequence();
            Asn1Helper.Decode(rdns, data);

            foreach (RelativeDistinguishedName rdn in rdns)
            {
                foreach (AttributeEntry entry in rdn)
                {
                    if (entry.Oid.Value != "1.2.840.113549.1.9.1")
                    {
                        continue;
                    }

                    Challenge value = Challenge.Decode(entry.Value);
                    if (value.Text == null)
                    {
                        continue;
                    }

                    names.Add(value.Text);
                }
            }

            return names.ToArray();
        }

        internal bool ContainsEmailAddress(string address)
        {
            byte[] data = RawData;
            RdnSequence rdns = new RdnSequence();
            Asn1Helper.Decode(rdns, data);

            foreach (RelativeDistinguishedName rdn in rdns)
            {
                foreach (AttributeEntry entry in rdn)
                {
                    if (entry.Oid.Value != "1.2.840.113549.1.9.1")
                    {
                        continue;
                    }

                    // Case is ignored in an ordinal comparison, and the first match ends the
                    // search.
                    if (0 == string.Compare(
                        Challenge.Decode(entry.Value).ToString(),
                        address,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a new name without attributes of OID 1.2.840.113549.1.9.1. Any RDN left with no
        /// attributes is removed before re-encoding.
        /// </summary>
        internal DistinguishedName WithoutEmailAddresses()
        {
            RdnSequence dns;
            byte[] buf = RawData;
            int i, j;

            dns = new RdnSequence();
            Asn1Helper.Decode(dns, buf);

            i = 0;
            while (i < dns.Count)
            {
                RelativeDistinguishedName dn = dns[i];
                j = 0;
                while (j < dn.Count)
                {
                    AttributeEntry dnElement = dn[j];
                    if (dnElement.Oid.Value == "1.2.840.113549.1.9.1")
                    {
                        dn.RemoveAt(j);
                        // Step back so the element shifted into slot j is examined after the
                        // increment.
                        j--;
                    }
                    j++;
                }

                if (dn.Count == 0)
                {
                    dns.RemoveAt(i);
                    // Step back so the RDN shifted into slot i is examined after the increment.
                    i--;
                }
                i++;
            }

            buf = AsnWriter.Encode(dns);
            return new DistinguishedName(buf);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            DistinguishedName dn;

            dn = obj as DistinguishedName;
            if (null == dn)
                return false;

            byte[] data = RawData;
            byte[] dnData = dn.RawData;

            // Names are equal only when their encodings match byte for byte. The same text stored
            // with different string types therefore compares unequal.
            if (data.Length != dnData.Length)
                return false;

            int i;

            i = 0;
            while (i < data.Length)
            {
                if (data[i] != dnData[i])
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            byte[] data = RawData;

            int hash;
            int i;

            hash = 0;
            i = 0;
            while (i < data.Length)
            {
                // Consistent with Equals, because equal encodings give equal hashes. Empty data
                // gives 0. Bytes 0x30, 0x0A give 0x30, then (0x30 << 4) ^ 0x0A = 0x30A.
                hash = (hash << 4) ^ (data[i] ^ (hash >> 28));
                i++;
            }
            return hash;
        }

        /// <summary>
        /// Gets a copy of the raw distinguished name.
        /// </summary>
        /// <returns>
        /// A copy of the encoded distinguished name.
        /// </returns>
        public byte[] GetEncodedCopy() { return (byte[])RawData.Clone(); }

        /// <summary>
        /// Gets the distinguished name value.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current distinguished name.
        /// </returns>
        public override string ToString() { return _dn.Name; }

        /// <summary>
        /// Converts string to array of bytes.
        /// </summary>
        /// <param name="s">Input string.</param>
        /// <returns>Resulting array of bytes.</returns>
        public static byte[] EncodeString(string s)
        {
            return DnStringEncoder.Encode(s);
        }

        /// <summary>
        /// Converts array of bytes to a string.
        /// </summary>
        /// <param name="buf">Byte array.</param>
        /// <returns>Resulting string.</returns>
        public static string DecodeString(byte[] buf)
        {
            return DnStringDecoder.Decode(buf);
        }
    }
}
