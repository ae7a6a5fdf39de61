/*
 * Persists and seeds two lookup tables keyed by serial number: one maps to a serial address, the
 * other to a 6-byte Bluetooth address. The tables are static fields of CRenmenoPacket reached
 * through the two properties, so Load and Init replace them for every user. Each Save first adds
 * entries for keys 0xFFFFFFFFFFFF and 0 if they are missing. It then writes the table with
 * BinaryFormatter and rewrites a text file of C# Add statements, one line per entry. Each Load
 * reads the binary file back through CAddressTableBinder and replaces the table, or does nothing
 * if the file is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace RenmenoBtRaw.Packets
{
    //class
    public static class CRenmenoPacketAddressing
    {
        /// <summary>
        /// Fixed paths: the folder must already exist, or the writes throw
        /// DirectoryNotFoundException, which Save rethrows.
        /// </summary>
        private const string strFilePath_SerailNoToSerialAddressTable_Dat = @"c:\temp\RenmenoNavigator-SerailNoToSerialAddress.dat";
        private const string strFilePath_SerailNoToSerialAddressTable_Cs = @"c:\temp\RenmenoNavigator-SerailNoToSerialAddress.cs";

        private const string strFilePath_SerailNoToBtAddressTable_Dat = @"c:\temp\RenmenoNavigator-SerailNoToBtAddressTable.dat";
        private const string strFilePath_SerailNoToBtAddressTable_Cs = @"c:\temp\RenmenoNavigator-SerailNoToBtAddressTable.cs";

        /// <summary>
        /// The setter swaps the reference held by CRenmenoPacket, so code still holding the old
        /// dictionary keeps seeing the old contents.
        /// </summary>
        public static Dictionary<ulong, ulong> dctSerialNo_SerialAddr
        {
            get { return CRenmenoPacket.dctSerialNo_SerialAddr; }
            set { CRenmenoPacket.dctSerialNo_SerialAddr = value; }
        }
        public static Dictionary<ulong, byte[]> dctSerialNo_BtAddress
        {
            get { return CRenmenoPacket.dctSerialNo_BtAddress; }
            set { CRenmenoPacket.dctSerialNo_BtAddress = value; }
        }

        //Only the table types may be read back from disk;
        private sealed class CAddressTableBinder : SerializationBinder
        {
            /// <summary>
            /// The types a serialized Dictionary graph refers to: the dictionary, its pair and
            /// pair-array types, its default comparer and the element types. Any other type in the
            /// stream is refused.
            /// </summary>
            private static readonly Type[] atAllowedTypes = new Type[]
            {
                typeof(Dictionary<ulong, ulong>), typeof(Dictionary<ulong, byte[]>),
                typeof(KeyValuePair<ulong, ulong>), typeof(KeyValuePair<ulong, ulong>[]),
                typeof(KeyValuePair<ulong, byte[]>), typeof(KeyValuePair<ulong, byte[]>[]),
                EqualityComparer<ulong>.Default.GetType(), typeof(ulong), typeof(byte[])
            };

            /// <summary>
            /// Resolves the name without throwing, then accepts it only if it is listed. An unknown
            /// or unlisted type raises SerializationException, which stops Deserialize and is
            /// rethrown by the Load methods.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type objType = Type.GetType(typeName + ", " + assemblyName, false);
                if (objType != null && Array.IndexOf(atAllowedTypes, objType) >= 0) { return objType; }
                throw new SerializationException("Unexpected type in address table: " + typeName);
            }
        }

        #region Src/Dest Key-Value Pairs, and Load/Save to disk.

        /// <summary>
        /// Adds the fixed keys to the live table before writing, so saving changes the in-memory
        /// table too. An exception is logged and rethrown, which can leave a new .dat file beside a
        /// partly written .cs file.
        /// </summary>
        public static void SaveSerailNoToSerialAddress()
        //Binary
        {
            try
            {   //Add 'always' destinations;
                // ContainsKey guards each Add, since Add throws ArgumentException on a duplicate
                // key; a second Save adds nothing.
                if (!dctSerialNo_SerialAddr.ContainsKey(0xFFFFFFFFFFFF)) { dctSerialNo_SerialAddr.Add(0xFFFFFFFFFFFF, 0xFFFFFFFFFFFF); }  //Broadcast.
                //Add 'wild-card' source;
                if (!dctSerialNo_SerialAddr.ContainsKey(0)) { dctSerialNo_SerialAddr.Add(0, 0); }

                using (var ms = new MemoryStream())
                {   //Serialize;
                    // Serializing to memory first means the .dat file is written only after the
                    // whole table has serialized.
                    new BinaryFormatter().Serialize(ms, dctSerialNo_SerialAddr);
                    File.WriteAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat, ms.ToArray());
                }   //Store to *.cs;
                // AppendAllText creates the file on first use, so deleting it first leaves only
                // the current entries.
                if (File.Exists(strFilePath_SerailNoToSerialAddressTable_Cs)) { File.Delete(strFilePath_SerailNoToSerialAddressTable_Cs); }
                foreach (var kvp in dctSerialNo_SerialAddr)
                {   //Inject a line of code;
                    // Keys and values print in decimal, e.g. key 0xFFFFFFFFFFFF appears as
                    // 281474976710655.
                    File.AppendAllText(strFilePath_SerailNoToSerialAddressTable_Cs, string.Format("dctSerialNo_SerialAddr.Add({0},{1});", kvp.Key, kvp.Value) + System.Environment.NewLine);
                }
                Debug.Print("CRenmenoPacket::SaveSerailNoToSerialAddress() Number of items: " + dctSerialNo_SerialAddr.Count);
            }
            catch (Exception ex)
            {   Debug.Print("CSMAPacket::SaveSerailNoToMacAddressTable() Exception " + ex);
                throw;
            }
        }

        /// <summary>
        /// The binder allows both dictionary types, so a file holding the Bluetooth table would
        /// deserialize and then fail the cast with InvalidCastException, which is rethrown.
        /// </summary>
        public static void LoadSerailNoToSerialAddress()
        {
            try
            {   if (!File.Exists(strFilePath_SerailNoToSerialAddressTable_Dat))
                {   Debug.Print("CSMAPacket::LoadSerailNoToSerialAddress() File not found.");
                    return;
                }
                using (var ms = new MemoryStream(File.ReadAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat)))
                {   dctSerialNo_SerialAddr = (Dictionary<ulong, ulong>)new BinaryFormatter { Binder = new CAddressTableBinder() }.Deserialize(ms); }
            }
            catch (Exception ex)
            {   Debug.Print("CSMAPacket::LoadSerailNoToSerialAddress() Exception " + ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces the table with five fixed entries; key 0 is not among them, so Init followed by
        /// Save writes six entries.
        /// </summary>
        public static void InitSerailNoToSerialAddress()
        {
            dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
            dctSerialNo_SerialAddr.Add(2100605282, 137665267761230);
            dctSerialNo_SerialAddr.Add(2110196153, 138293815083136);
            dctSerialNo_SerialAddr.Add(18025, 1181286536);
            dctSerialNo_SerialAddr.Add(2110134604, 138289781407872);
            dctSerialNo_SerialAddr.Add(0xFFFFFFFFFFFF, 0xFFFFFFFFFFFF);
        }

        /// <summary>
        /// Follows the same steps as SaveSerailNoToSerialAddress for the Bluetooth table; each .cs
        /// line prints its key in decimal.
        /// </summary>
        public static void SaveSerailNoToBtAddressTable()
        //Binary
        {
            try
            {   //Add 'always' destinations;
                if (!dctSerialNo_BtAddress.ContainsKey(0xFFFFFFFFFFFF))
                {   //Double-check these;
                    dctSerialNo_BtAddress.Add(0xFFFFFFFFFFFF, new byte[] { 255, 255, 255, 255, 255, 255 });
                }                                                                
                //Add 'wild-card' destination;
                if (!dctSerialNo_BtAddress.ContainsKey(0)) { dctSerialNo_BtAddress.Add(0, new byte[6]); }    //Initialized to zeroes.

                using (var ms = new MemoryStream())
                {   //Serialize;
                    new BinaryFormatter().Serialize(ms, dctSerialNo_BtAddress);
                    File.WriteAllBytes(strFilePath_SerailNoToBtAddressTable_Dat, ms.ToArray());
                }   //Store to *.cs;
                if (File.Exists(strFilePath_SerailNoToBtAddressTable_Cs)) { File.Delete(strFilePath_SerailNoToBtAddressTable_Cs); }
                foreach (var kvp in dctSerialNo_BtAddress)
                {   //Inject a line of code;
                    // The generated line names dctSerialDest_1To, not dctSerialNo_BtAddress, and
                    // the values are formatted by CRenmenoPacket.strBytes0x.
                    File.AppendAllText(strFilePath_SerailNoToBtAddressTable_Cs, string.Format("dctSerialDest_1To.Add({0},{1});", kvp.Key, CRenmenoPacket.strBytes0x(kvp.Value, 0)) + System.Environment.NewLine);
                }
                Debug.Print("CRenmenoPacket::SaveSerailNoToBtAddressTable() Number of items: " + dctSerialNo_BtAddress.Count);
            }
            catch (Exception ex)
            {   Debug.Print("CSMAPacket::SaveSerailNoToBtAddressTable() Exception " + ex);
                throw;
            }
        }

        /// <summary>
        /// Behaves like LoadSerailNoToSerialAddress: a missing file leaves the current table in
        /// place, and a file holding the other table type fails the cast.
        /// </summary>
        public static void LoadSerailNoToBtAddressTable()
        {
            try
            {   if (!File.Exists(strFilePath_SerailNoToBtAddressTable_Dat))
                {   Debug.Print("CSMAPacket::LoadSerailNoToBtAddressTable() File not found.");
                    return;
                }
                using (var ms = new MemoryStream(File.ReadAllBytes(strFilePath_SerailNoToBtAddressTable_Dat)))
                {   dctSerialNo_BtAddress = (Dictionary<ulong, byte[]>)new BinaryFormatter { Binder = new CAddressTableBinder() }.Deserialize(ms); }
            }
            catch (Exception ex)
            {   Debug.Print("CSMAPacket::LoadSerailNoToBtAddressTable() Exception " + ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces the table with six fixed entries, each value its own array; both fixed keys are
        /// included, so a Save right after Init adds nothing.
        /// </summary>
        public static void InitSerailNoToBtAddressTable()
        {
            dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();
            dctSerialNo_BtAddress.Add(2100605282, new byte[] {0x55, 0xA7, 0x27, 0x25, 0x80, 0x00});
            dctSerialNo_BtAddress.Add(2110196153, new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 });
            dctSerialNo_BtAddress.Add(18025, new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 });
            dctSerialNo_BtAddress.Add(2110134604, new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x00 });
            dctSerialNo_BtAddress.Add(0xFFFFFFFFFFFF, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            dctSerialNo_BtAddress.Add(0, new byte[6]);
        }

        #endregion Src/Dest Key-Value Pairs, and Load/Save to disk.
    }   //EoC
}   //EoN
