/*
 * Builds machine identifiers from Windows Management Instrumentation queries and writes one of
 * them, hashed, into a protected file. The Compose methods join up to four raw identifiers with a
 * separator from the string table. The HashIdentifierChain methods reduce four slots to pairs of
 * hash bytes and end with a pair taken from a hash of everything before it. Every identifier comes
 * from QueryManagementValue or from one of two cached serial lookups, whose static flags make each
 * of those queries run at most once per process. SaveProtectedFile sends the full hashed chain
 * through CreateKeyDocument and KeyProtector before writing it to disk.
 */
namespace Licensing {
    using System;
    using StringTable = Resources2.StringTable;
    using System.Windows.Forms;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.IO.Compression;
    using System.Xml.Linq;

    using System.Security.Cryptography;

    internal sealed partial class HardwareFingerprint {
        /// <summary>
        /// Set before the query runs, so a failed or empty lookup is not repeated and
        /// QueryManagementSerial keeps returning cachedSerial for the rest of the process.
        /// </summary>
        private static bool serialLoaded;
        /// <summary>
        /// The same once-only flag for QueryManagementFiltered's own cache; it is independent of
        /// serialLoaded, so each lookup runs its query separately.
        /// </summary>
        private static bool filteredSerialLoaded;
        /// <summary>
        /// Holds the text after the last backslash of the accepted value, or "" when nothing was
        /// accepted; it is only meaningful once serialLoaded is true.
        /// </summary>
        private static string cachedSerial;
        private static string cachedFilteredSerial;

        /// <summary>
        /// Builds the document from the chain with all four slots on and passes it to
        /// KeyProtector.CompressDocument. The returned bytes are then written as the whole file,
        /// because FileMode.Create replaces any existing file at path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SaveProtectedFile(string path) {
            ConfigContext context = CreateKeyDocument();
            byte[] data = KeyProtector.CompressDocument(context);
            FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
            stream.Write(data, 0, data.Length);
            stream.Close();
        }

        /// <summary>
        /// Joins processor id, baseboard serial, BIOS serial and MAC address, in that fixed order,
        /// for each flag that is set. A separator goes in only when the key is already non-empty,
        /// so flags false, true, false, true give baseboard serial, separator, MAC. An empty lookup
        /// adds nothing but still lets later parts add a separator: processor "P", an empty
        /// baseboard and BIOS "B" give P, separator, separator, B. All flags false return "".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ComposeHardwareKey(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";
            if (useFirst) {
                key = GetProcessorId();
            }
            if (useSecond) {
                // The test is on the text built so far, not on which flags were set, so a chosen
                // part that came back empty adds no leading separator for the next part.
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetBaseBoardSerial();
            }
            if (useThird) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetBiosSerial();
            }
            if (useFourth) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetMacAddress();
            }
            return key;
        }

        /// <summary>
        /// Follows the same joining rules as ComposeHardwareKey, but the first slot holds the
        /// product UUID instead of the processor id. The two methods therefore return the same text
        /// whenever useFirst is false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ComposeHardwareKeyAlt(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";
            if (useFirst) {
                key = GetProductUuid();
            }
            if (useSecond) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetBaseBoardSerial();
            }
            if (useThird) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetBiosSerial();
            }
            if (useFourth) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetMacAddress();
            }
            return key;
        }


        /// <summary>
        /// Applies the same joining rules to processor id, operating-system serial, computer name
        /// and product UUID. Because the computer name fills the third slot, the result follows the
        /// machine's current name whenever useThird is set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ComposeSystemKey(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";

            if (useFirst) {
                key = GetProcessorId();
            }
            if (useSecond) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetOperatingSystemSerial();
            }
            if (useThird) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetComputerName();
            }
            if (useFourth) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetProductUuid();
            }
            return key;
        }

        /// <summary>
        /// Matches ComposeSystemKey except in the fourth slot, which uses the cached
        /// QueryManagementSerial result rather than the product UUID. With useFourth false, the two
        /// methods return the same text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ComposeSystemKeyAlt(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";

            if (useFirst) {
                key = GetProcessorId();
            }
            if (useSecond) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetOperatingSystemSerial();
            }
            if (useThird) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += GetComputerName();
            }
            if (useFourth) {
                if (key.Length > 0) {
                    key += StringTable.KX0HrYNeb(3494);
                }
                key += QueryManagementSerial();
            }
            return key;
        }

        /// <summary>
        /// Turns four slots into a key of fixed shape: each slot adds two formatted hash bytes and
        /// a separator, and a closing pair comes from a hash of all that went before. An enabled
        /// slot hashes its identifier's UTF-16 bytes and keeps bytes 3 and 11. A disabled slot
        /// hashes the key built so far and keeps its own pair of bytes, so its output depends on
        /// the earlier slots. Indices reach 15, so StringTable.ComputeHash must return at least 16
        /// bytes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string HashIdentifierChain(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";

            // This sets a process-wide static, so RSA providers created later in this process
            // without explicit parameters use the machine key store rather than the user's.
            RSACryptoServiceProvider.UseMachineKeyStore = true;
            byte[] firstHash;
            if (useFirst) {
                // An empty identifier from a failed query is hashed like any other text, so a
                // failure changes the pair of bytes but not the length of the key.
                firstHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetProcessorId()));
                key += firstHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + firstHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);

            } else {
                // With the first slot off, the key starts from a fixed string-table entry; unlike
                // the enabled branch, no separator follows it.
                key = StringTable.KX0HrYNeb(3508);
            }
            byte[] secondHash;
            byte[] secondFallback;
            if (useSecond) {
                secondHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetOperatingSystemSerial()));
                key += secondHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                // The fallback hashes the key as it stands, so switching slot one on or off also
                // changes what a disabled slot two contributes.
                secondFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += secondFallback[15].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondFallback[7].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] thirdHash;
            byte[] thirdFallback;
            if (useThird) {
                thirdHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetComputerName()));
                key += thirdHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                // Bytes 2 and 14 differ from the second slot's fallback pair, so two disabled
                // slots in a row take different positions from their hashes.
                thirdFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += thirdFallback[2].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdFallback[14].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] fourthHash;
            byte[] fourthFallback;
            if (useFourth) {
                // The filtered management serial is cached after its first lookup, so this slot
                // keeps the same input for the life of the process, even if a later query would
                // find a different value.
                fourthHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(QueryManagementSerialFiltered()));
                key += fourthHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                // Bytes 1 and 9 are the same indices the closing step uses, but here they come
                // from the hash of a shorter key.
                fourthFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += fourthFallback[1].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthFallback[9].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            // No separator follows this last pair, so with every slot on the key is four
            // pair-plus-separator groups and one closing pair.
            byte[] finalHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
            key += finalHash[1].ToString(StringTable.KX0HrYNeb(3500));
            key += finalHash[9].ToString(StringTable.KX0HrYNeb(3500));
            return key;
        }

        /// <summary>
        /// Identical to HashIdentifierChain except that an enabled fourth slot hashes the volume
        /// serial of the first logical disk that reports one. With useFourth false, both methods
        /// return the same key.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string HashIdentifierChainAlt(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";

            RSACryptoServiceProvider.UseMachineKeyStore = true;
            byte[] firstHash;
            if (useFirst) {
                firstHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetProcessorId()));
                key += firstHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + firstHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);

            } else {
                key = StringTable.KX0HrYNeb(3508);
            }
            byte[] secondHash;
            byte[] secondFallback;
            if (useSecond) {
                secondHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetOperatingSystemSerial()));
                key += secondHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                secondFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += secondFallback[15].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondFallback[7].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] thirdHash;
            byte[] thirdFallback;
            if (useThird) {
                thirdHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetComputerName()));
                key += thirdHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                thirdFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += thirdFallback[2].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdFallback[14].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] fourthHash;
            byte[] fourthFallback;
            if (useFourth) {
                fourthHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetVolumeSerial()));
                key += fourthHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                fourthFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += fourthFallback[1].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthFallback[9].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] finalHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
            key += finalHash[1].ToString(StringTable.KX0HrYNeb(3500));
            key += finalHash[9].ToString(StringTable.KX0HrYNeb(3500));
            return key;
        }

        /// <summary>
        /// Identical to HashIdentifierChain except that an enabled fourth slot hashes the first
        /// physical-media serial reported. For the same flags with useFourth false, all three chain
        /// methods give the same key.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string HashIdentifierChainExtended(bool useFirst, bool useSecond, bool useThird, bool useFourth) {
            string key = "";

            RSACryptoServiceProvider.UseMachineKeyStore = true;
            byte[] firstHash;
            if (useFirst) {
                firstHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetProcessorId()));
                key += firstHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + firstHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);

            } else {
                key = StringTable.KX0HrYNeb(3508);
            }
            byte[] secondHash;
            byte[] secondFallback;
            if (useSecond) {
                secondHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetOperatingSystemSerial()));
                key += secondHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                secondFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += secondFallback[15].ToString(StringTable.KX0HrYNeb(3500));
                key = key + secondFallback[7].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] thirdHash;
            byte[] thirdFallback;
            if (useThird) {
                thirdHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetComputerName()));
                key += thirdHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                thirdFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += thirdFallback[2].ToString(StringTable.KX0HrYNeb(3500));
                key = key + thirdFallback[14].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] fourthHash;
            byte[] fourthFallback;
            if (useFourth) {
                fourthHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(GetPhysicalMediaSerial()));
                key += fourthHash[3].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthHash[11].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            } else {
                fourthFallback = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
                key += fourthFallback[1].ToString(StringTable.KX0HrYNeb(3500));
                key = key + fourthFallback[9].ToString(StringTable.KX0HrYNeb(3500)) + StringTable.KX0HrYNeb(3494);
            }
            byte[] finalHash = StringTable.ComputeHash(Encoding.Unicode.GetBytes(key));
            key += finalHash[1].ToString(StringTable.KX0HrYNeb(3500));
            key += finalHash[9].ToString(StringTable.KX0HrYNeb(3500));
            return key;
        }

        /// <summary>
        /// Searches the instances of one management class for the first usable value of a property,
        /// caches it and returns it. A candidate is dropped if its text contains a given
        /// string-table entry, if a second property, upper-cased, contains another entry, or if a
        /// third property equals either of two entries. When a candidate is dropped, the next
        /// instance is tried.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string QueryManagementSerial() {
            if (!serialLoaded) {
                // Because the flag is set before the query, an exception or an empty result is
                // cached as "" and never retried.
                serialLoaded = true;
                try {
                    string serial = string.Empty;
                    System.Management.ManagementClass managementClass = new System.Management.ManagementClass(StringTable.KX0HrYNeb(3522));
                    System.Management.ManagementObjectCollection instances = managementClass.GetInstances();
                    foreach (System.Management.ManagementObject instance in instances) {
                        try {
                            // The empty test makes the loop skip instances after a value has been
                            // accepted. If a later check on this instance throws after the value
                            // was read, the value is kept, the inner catch swallows the exception,
                            // and the loop runs on without replacing it.
                            if (serial == string.Empty && instance.Properties[StringTable.KX0HrYNeb(3556)] != null && instance.Properties[StringTable.KX0HrYNeb(3556)].Value != null) {
                                serial = instance.Properties[StringTable.KX0HrYNeb(3556)].Value.ToString();
                                if (serial.Length > 0 && serial.IndexOf(StringTable.KX0HrYNeb(3582)) >= 0) {
                                    serial = "";
                                }
                                if (instance.Properties[StringTable.KX0HrYNeb(3600)] != null && instance.Properties[StringTable.KX0HrYNeb(3600)].Value != null && instance.Properties[StringTable.KX0HrYNeb(3600)].Value.ToString().ToUpper().IndexOf(StringTable.KX0HrYNeb(3622)) >= 0) {
                                    serial = "";
                                }
                                if (instance.Properties[StringTable.KX0HrYNeb(3644)] != null && instance.Properties[StringTable.KX0HrYNeb(3644)].Value != null) {
                                    if (instance.Properties[StringTable.KX0HrYNeb(3644)].Value.ToString() == StringTable.KX0HrYNeb(3674)) {
                                        serial = "";
                                    }
                                    if (instance.Properties[StringTable.KX0HrYNeb(3644)].Value.ToString() == StringTable.KX0HrYNeb(3684)) {
                                        serial = "";
                                    }
                                }
                                // The loop stops at the first candidate that survives every check;
                                // a cleared candidate leaves serial empty, so the next instance is
                                // read.
                                if (serial.Length > 0) {
                                    break;
                                }
                            }
                        } catch {
                        }
                    }
                    cachedSerial = serial;
                    if (cachedSerial.Length > 0) {
                        // Keeps only the text after the last backslash: a value such as A\B\C
                        // becomes C, and a value with no backslash is kept whole.
                        string[] parts = cachedSerial.Split('\\');
                        cachedSerial = parts[parts.Length - 1];
                    }
                } catch {
                    // If creating the class or listing its instances fails, "" is cached as the
                    // result.
                    cachedSerial = "";
                }
            }
            return cachedSerial;
        }

        /// <summary>
        /// Uses the same search and caching as QueryManagementSerial, under its own flag and cache,
        /// but without the upper-cased property check. It can therefore accept a value that method
        /// rejects, and the two may return different text on one machine.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string QueryManagementSerialFiltered() {
            if (!filteredSerialLoaded) {
                filteredSerialLoaded = true;
                try {
                    string serial = string.Empty;
                    System.Management.ManagementClass managementClass = new System.Management.ManagementClass(StringTable.KX0HrYNeb(3522));
                    System.Management.ManagementObjectCollection instances = managementClass.GetInstances();
                    foreach (System.Management.ManagementObject instance in instances) {
                        try {
                            if (serial == string.Empty && instance.Properties[StringTable.KX0HrYNeb(3556)] != null && instance.Properties[StringTable.KX0HrYNeb(3556)].Value != null) {
                                serial = instance.Properties[StringTable.KX0HrYNeb(3556)].Value.ToString();
                                if (serial.Length > 0 && serial.IndexOf(StringTable.KX0HrYNeb(3582)) >= 0) {
                                    serial = "";
                                }
                                if (instance.Properties[StringTable.KX0HrYNeb(3644)] != null && instance.Properties[StringTable.KX0HrYNeb(3644)].Value != null) {
                                    if (instance.Properties[StringTable.KX0HrYNeb(3644)].Value.ToString() == StringTable.KX0HrYNeb(3674)) {
                                        serial = "";
                                    }
                                    if (instance.Properties[StringTable.KX0HrYNeb(3644)].Value.ToString() == StringTable.KX0HrYNeb(3684)) {
                                        serial = "";
                                    }
                                }
                                if (serial.Length > 0) {
                                    break;
                                }
                            }
                        } catch {
                        }
                    }
                    cachedFilteredSerial = serial;
                    if (cachedFilteredSerial.Length > 0) {
                        string[] parts = cachedFilteredSerial.Split('\\');
                        cachedFilteredSerial = parts[parts.Length - 1];
                    }
                } catch {
                    cachedFilteredSerial = "";
                }
            }
            return cachedFilteredSerial;
        }

        /// <summary>
        /// The chain is always computed with all four slots on, so the stored value equals
        /// HashIdentifierChain(true, true, true, true) at the time of the call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ConfigContext CreateKeyDocument() {
            // A new settings document that holds this machine's hashed key.
            XElement root = new XElement("root", new XElement(StringTable.KX0HrYNeb(14510), new XElement("HardwareId", HashIdentifierChain(true, true, true, true))));
            MemoryStream stream = new MemoryStream();
            root.Save(stream);
            // Saving into memory leaves the stream at its end; the position is reset so that a
            // reader starting at the current position sees the whole document.
            stream.Position = 0L;
            return new ConfigContext(stream);
        }

        /// <summary>
        /// Returns the stream's raw bytes or, when compressed is true, those bytes after GZip
        /// decompression. Data that is not valid GZip makes GZipStream throw, and this method does
        /// not catch the exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private byte[] Unpack(MemoryStream stream, bool compressed) {
            // All of the stream's bytes are taken, whatever its position.
            byte[] data = stream.ToArray();
            if (!compressed) {
                return data;
            }
            MemoryStream output = new MemoryStream();
            // The using block disposes the GZip stream once copying ends, and with it the inner
            // MemoryStream that wraps data.
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) {
                gzip.CopyTo(output);
            }
            return output.ToArray();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string QueryManagementValue(string className, string propertyName) {
            // The value of the first instance that has one, as text; "" when none has one or the
            // query throws.
            try {
                // The catch sits outside the loop, so an exception on any instance ends the search
                // with "", even if later instances would have had a value.
                foreach (System.Management.ManagementObject instance in new System.Management.ManagementClass(className).GetInstances()) {
                    System.Management.PropertyData property = instance.Properties[propertyName];
                    if (property != null && property.Value != null) {
                        return property.Value.ToString();
                    }
                }
            } catch {
            }
            return "";
        }

        /// <summary>
        /// A failed query returns "" rather than throwing, so callers cannot tell a failure from an
        /// empty value.
        /// </summary>
        private static string GetProcessorId() {
            return QueryManagementValue("Win32_Processor", "ProcessorId");
        }

        private static string GetBaseBoardSerial() {
            return QueryManagementValue("Win32_BaseBoard", "SerialNumber");
        }

        private static string GetBiosSerial() {
            return QueryManagementValue("Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// Only the first adapter configuration with a non-null MAC address is used, so the result
        /// depends on the order in which the instances are listed.
        /// </summary>
        private static string GetMacAddress() {
            return QueryManagementValue("Win32_NetworkAdapterConfiguration", "MACAddress");
        }

        private static string GetProductUuid() {
            return QueryManagementValue("Win32_ComputerSystemProduct", "UUID");
        }

        private static string GetOperatingSystemSerial() {
            return QueryManagementValue("Win32_OperatingSystem", "SerialNumber");
        }

        /// <summary>
        /// The name is read fresh on each call, unlike the two cached serial lookups, so a renamed
        /// machine gives a different name to the next caller.
        /// </summary>
        private static string GetComputerName() {
            return QueryManagementValue("Win32_ComputerSystem", "Name");
        }

        private static string GetVolumeSerial() {
            return QueryManagementValue("Win32_LogicalDisk", "VolumeSerialNumber");
        }

        private static string GetPhysicalMediaSerial() {
            return QueryManagementValue("Win32_PhysicalMedia", "SerialNumber");
        }
    }
}
