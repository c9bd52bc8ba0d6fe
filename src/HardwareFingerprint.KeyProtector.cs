using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LicenseMode = Enums.LicenseMode;
using StringTable = Resources2.StringTable;

namespace Licensing
{
    internal sealed partial class HardwareFingerprint
    {
        internal sealed partial class KeyProtector
        {
            public bool IsDarkMode;
            public bool IsAnimated;
            public bool IsOffline;
            public bool AllowTrial;
            public bool AllowUpgrade;
            public bool AllowRemote;
            public bool fAPOxWwhod;
            public bool IsBeta;
            public bool IsDimmed;
            public bool Hidden;
            public bool IsLocked;
            public DateTime Created;
            public PayloadBuffer Key = new PayloadBuffer();
            public LicenseMode Badge;
            public int LicenseCount;
            public int MaxActivations;
            public int GraceDays;
            public byte[] Fingerprint;
            public string Comment2;
            public ConfigContext Document;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public string BackgroundPath = "";
            public string CustomerName = "";
            public string CustomerEmail = "";
            public string CustomerCompany = "";
            public string Category = "";
            public string Group = "";

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static byte[] CompressDocument(ConfigContext context)
            {
                // The document's XML, GZip-compressed: the form that Unpack reads.
                var output = new MemoryStream();
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    context.Save(gzip);
                }
                return output.ToArray();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Load(ConfigContext context)
            {
                // Only the six paths are read, from the same section that ApplySettings reads.
                var section = context.GetRoot().GetSection(StringTable.KX0HrYNeb(14510));
                BackgroundPath = section.GetValue(nameof(BackgroundPath)) ?? "";
                CustomerName = section.GetValue(nameof(CustomerName)) ?? "";
                CustomerEmail = section.GetValue(nameof(CustomerEmail)) ?? "";
                CustomerCompany = section.GetValue(nameof(CustomerCompany)) ?? "";
                Category = section.GetValue(nameof(Category)) ?? "";
                Group = section.GetValue(nameof(Group)) ?? "";
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static string ResolvePath(string file, string value)
            {
                // A relative value is taken relative to the folder of file; a rooted one stays.
                if (Path.IsPathRooted(value))
                {
                    return value;
                }
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), value));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ApplySettings(ConfigContext context)
            {
                // Every setting below is read from this one section, so all keys are looked up
                // within it.
                ConfigSection section = context.GetRoot().GetSection(StringTable.KX0HrYNeb(14510));
                try
                {
                    // Unlike the other flags, this one also needs a non-empty value. An absent or
                    // empty value leaves IsDarkMode as it was, and only a value that fails to
                    // parse sets it to false.
                    if (section.GetValue(StringTable.KX0HrYNeb(12508)) != null && section.GetValue(StringTable.KX0HrYNeb(12508)).Length > 0)
                    {
                        IsDarkMode = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(12508)));
                    }
                }
                catch
                {
                    IsDarkMode = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(12550)) != null)
                    {
                        // The date must be in yyyyMMdd form with at least eight characters, e.g.
                        // "20240315" gives year 2024, month 03, day 15. A shorter or invalid value
                        // throws, the empty catch swallows it, and Created keeps its previous
                        // value.
                        string year = section.GetValue(StringTable.KX0HrYNeb(12550)).Substring(0, 4);
                        string month = section.GetValue(StringTable.KX0HrYNeb(12550)).Substring(4, 2);
                        string day = section.GetValue(StringTable.KX0HrYNeb(12550)).Substring(6, 2);
                        Created = new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
                    }
                }
                catch
                {
                }

                // This call is not wrapped in try, so anything it throws stops ApplySettings here.
                // The flags below are then never applied.
                Key.FromXmlString(section.GetValue(StringTable.KX0HrYNeb(11340)));

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13562)) != null)
                    {
                        IsAnimated = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(13562)));
                    }
                    else
                    {
                        IsAnimated = false;
                    }
                }
                catch
                {
                    IsAnimated = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(12352)) != null)
                    {
                        IsOffline = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(12352)));
                    }
                    else
                    {
                        IsOffline = false;
                    }
                }
                catch
                {
                    IsOffline = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(12390)) != null)
                    {
                        AllowTrial = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(12390)));
                    }
                    else
                    {
                        // This flag and the two after it default to true when the value is absent
                        // or unparsable. The other flags default to false.
                        AllowTrial = true;
                    }
                }
                catch
                {
                    AllowTrial = true;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(12428)) != null)
                    {
                        AllowUpgrade = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(12428)));
                    }
                    else
                    {
                        AllowUpgrade = true;
                    }
                }
                catch
                {
                    AllowUpgrade = true;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(12470)) != null)
                    {
                        AllowRemote = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(12470)));
                    }
                    else
                    {
                        AllowRemote = true;
                    }
                }
                catch
                {
                    AllowRemote = true;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13612)) != null)
                    {
                        fAPOxWwhod = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(13612)));
                    }
                    else
                    {
                        fAPOxWwhod = false;
                    }
                }
                catch
                {
                    fAPOxWwhod = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13666)) != null)
                    {
                        Badge =
                            (LicenseMode)
                            Enum.Parse(typeof (LicenseMode), section.GetValue(StringTable.KX0HrYNeb(13666)));
                    }
                    else
                    {
                        // Trial_Days is the badge used when the mode is absent or is not a name of
                        // LicenseMode.
                        Badge = LicenseMode.Trial_Days;
                    }
                }
                catch
                {
                    Badge = LicenseMode.Trial_Days;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13716)) != null)
                    {
                        LicenseCount = Convert.ToInt32(section.GetValue(StringTable.KX0HrYNeb(13716)));
                    }
                    else
                    {
                        // LicenseCount and MaxActivations both fall back to 1 when absent or
                        // non-numeric.
                        LicenseCount = 1;
                    }
                }
                catch
                {
                    LicenseCount = 1;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13348)) != null)
                    {
                        IsBeta = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(13348)));
                    }
                    else
                    {
                        IsBeta = false;
                    }
                }
                catch
                {
                    IsBeta = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13410)) != null)
                    {
                        IsDimmed = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(13410)));
                    }
                    else
                    {
                        IsDimmed = true;
                    }
                }
                catch
                {
                    IsDimmed = true;
                }

                // This block has no try. If IsDimmed is false and the fingerprint value is missing
                // or not valid Base64, the exception leaves ApplySettings, and the settings after
                // it are not applied.
                if (!IsDimmed)
                {
                    Fingerprint =
                        Convert.FromBase64String(section.GetValue(StringTable.KX0HrYNeb(14546)));
                }
                else
                {
                    // When dimmed, which is also the default when the flag is absent, the stored
                    // fingerprint is ignored and a fresh one is generated.
                    Fingerprint = new PayloadBuffer().CreateRandomBytes();
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13482)) != null)
                    {
                        Hidden = bool.Parse(section.GetValue(StringTable.KX0HrYNeb(13482)));
                    }
                    else
                    {
                        Hidden = false;
                    }
                }
                catch
                {
                    Hidden = false;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13038)) != null)
                    {
                        MaxActivations = Convert.ToInt32(section.GetValue(StringTable.KX0HrYNeb(13038)));
                    }
                    else
                    {
                        MaxActivations = 1;
                    }
                }
                catch
                {
                    MaxActivations = 1;
                }

                try
                {
                    if (section.GetValue(StringTable.KX0HrYNeb(13086)) != null)
                    {
                        GraceDays = Convert.ToInt32(section.GetValue(StringTable.KX0HrYNeb(13086)));
                    }
                    else
                    {
                        // Five grace days are used when the value is absent or non-numeric.
                        GraceDays = 5;
                    }
                }
                catch
                {
                    GraceDays = 5;
                }

                try
                {
                    // A missing value leaves Comment2 null rather than empty. The empty string is
                    // only set if the lookup itself throws.
                    Comment2 = section.GetValue(StringTable.KX0HrYNeb(14466));
                }
                catch
                {
                    Comment2 = "";
                }

                try
                {
                    // Document is cleared first, so a malformed value below leaves it null instead
                    // of stale.
                    Document = null;
                    if (section.GetValue(StringTable.KX0HrYNeb(14594)) != null)
                    {
                        var encoded = section.GetValue(StringTable.KX0HrYNeb(14594));
                        // Each byte is written as exactly three decimal digits, e.g. "072101255"
                        // gives bytes 72, 101 and 255. One or two trailing characters are ignored.
                        // A group above 255 or a non-digit throws, and Document stays null.
                        var count = encoded.Length / 3;
                        var bytes = new byte[count];
                        for (var i = 0; i < bytes.Length; i++)
                        {
                            var digits = encoded.Substring(i * 3, 3);
                            bytes[i] = Convert.ToByte(digits);
                        }

                        var stream = new MemoryStream();
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Position = 0L;
                        // The stream is left open because the new context reads from it.
                        Document = new ConfigContext(stream);
                    }
                }
                catch
                {
                }

                try
                {
                    // Attributes are cleared before parsing, so a missing or bad value leaves the
                    // list empty. An exception partway keeps the pairs already added.
                    Attributes.Clear();
                    var items = section.GetValue(StringTable.KX0HrYNeb(11548)).Split('|');
                    // Items form key|value pairs and an odd last item is dropped, e.g. "a|b|c"
                    // adds only a with b. The same substitutions are applied to keys and values.
                    for (var i = 0; i < items.Length/2; i++)
                    {
                        Attributes.Add(
                            items[i*2].Replace(StringTable.KX0HrYNeb(11510), StringTable.KX0HrYNeb(11504))
                                .Replace(StringTable.KX0HrYNeb(11526), StringTable.KX0HrYNeb(4958)),
                            items[i*2 + 1].Replace(StringTable.KX0HrYNeb(11510), StringTable.KX0HrYNeb(11504))
                                .Replace(StringTable.KX0HrYNeb(11526), StringTable.KX0HrYNeb(4958)));
                    }
                }
                catch
                {
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadPackedBytes(byte[] data)
            {
                var memoryStream = new MemoryStream();
                memoryStream.Write(data, 0, data.Length);
                var fingerprint = new HardwareFingerprint();
                var array = fingerprint.Unpack(memoryStream, true);
                var memoryStream2 = new MemoryStream(array.Length);
                memoryStream2.Position = 0L;
                memoryStream2.Write(array, 0, array.Length);
                memoryStream2.Position = 0L;
                var context = new ConfigContext(memoryStream2);
                // The stream is closed before Load runs, so Load works only from what the context
                // already holds.
                memoryStream2.Close();
                // Load is used here, not ApplySettings. LoadWithVerification is the path that goes
                // through ApplySettings.
                Load(context);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadFile(string path)
            {
                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                fileStream.Position = 0L;
                var data = new byte[fileStream.Length];
                fileStream.Read(data, 0, data.Length);
                fileStream.Close();
                var memoryStream = new MemoryStream();
                memoryStream.Write(data, 0, data.Length);
                var fingerprint = new HardwareFingerprint();
                var array = fingerprint.Unpack(memoryStream, true);
                var memoryStream2 = new MemoryStream(array.Length);
                memoryStream2.Position = 0L;
                memoryStream2.Write(array, 0, array.Length);
                memoryStream2.Position = 0L;
                var context = new ConfigContext(memoryStream2);
                memoryStream2.Close();
                Load(context);
                // Only non-empty values are resolved against the licence file path, and empty ones
                // stay empty. A null value here would throw.
                if (BackgroundPath.Length > 0)
                {
                    BackgroundPath = ResolvePath(path, BackgroundPath);
                }
                if (CustomerName.Length > 0)
                {
                    CustomerName = ResolvePath(path, CustomerName);
                }
                if (CustomerEmail.Length > 0)
                {
                    CustomerEmail = ResolvePath(path, CustomerEmail);
                }
                if (CustomerCompany.Length > 0)
                {
                    CustomerCompany = ResolvePath(path, CustomerCompany);
                }
                if (Category.Length > 0)
                {
                    Category = ResolvePath(path, Category);
                }
                if (Group.Length > 0)
                {
                    Group = ResolvePath(path, Group);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadBytes(byte[] data)
            {
                // This does the same as LoadPackedBytes but skips the path resolution that
                // LoadFile performs.
                var memoryStream = new MemoryStream();
                memoryStream.Write(data, 0, data.Length);
                var fingerprint = new HardwareFingerprint();
                var array = fingerprint.Unpack(memoryStream, true);
                var memoryStream2 = new MemoryStream(array.Length);
                memoryStream2.Position = 0L;
                memoryStream2.Write(array, 0, array.Length);
                memoryStream2.Position = 0L;
                var context = new ConfigContext(memoryStream2);
                memoryStream2.Close();
                Load(context);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadWithVerification(byte[] data, bool signed, KeyProtector keySource)
            {
                // The signed block wraps a Base64 payload and a Base64 signature. The payload is
                // checked against keySource's key and, if valid, is passed through again with
                // signed = false so it is unpacked and applied.
                if (signed)
                {
                    var memoryStream = new MemoryStream();
                    memoryStream.Write(data, 0, data.Length);
                    var fingerprint = new HardwareFingerprint();
                    var array = fingerprint.Unpack(memoryStream, true);
                    var memoryStream2 = new MemoryStream(array.Length);
                    memoryStream2.Position = 0L;
                    memoryStream2.Write(array, 0, array.Length);
                    memoryStream2.Position = 0L;
                    var context = new ConfigContext(memoryStream2);
                    memoryStream2.Close();
                    var section = context.GetRoot().GetSection(StringTable.KX0HrYNeb(14634));
                    var payload =
                        Convert.FromBase64String(section.GetValue(StringTable.KX0HrYNeb(14682)));
                    var signature =
                        Convert.FromBase64String(section.GetValue(StringTable.KX0HrYNeb(14712)));
                    if (PayloadBuffer.VerifyData(keySource.Key.GetKey(), payload, signature))
                    {
                        // The inner call sets IsLocked to false, and the line after it sets
                        // IsLocked back to true.
                        LoadWithVerification(payload, false, keySource);
                    }
                    else
                    {
                        // On a failed check no settings are applied and the current key is cleared
                        // and replaced with an empty one.
                        if (Key != null && Key.GetKey() != null)
                        {
                            Key.GetKey().Clear();
                        }
                        Key = new PayloadBuffer();
                    }
                    // IsLocked becomes true whenever the input was marked signed, whether or not
                    // the signature matched.
                    IsLocked = signed;
                    return;
                }
                var memoryStream3 = new MemoryStream();
                memoryStream3.Write(data, 0, data.Length);
                var fingerprint2 = new HardwareFingerprint();
                var array4 = fingerprint2.Unpack(memoryStream3, true);
                var memoryStream4 = new MemoryStream(array4.Length);
                memoryStream4.Position = 0L;
                memoryStream4.Write(array4, 0, array4.Length);
                memoryStream4.Position = 0L;
                var context2 = new ConfigContext(memoryStream4);
                memoryStream4.Close();
                // The unsigned path applies settings directly and does no signature check.
                ApplySettings(context2);
                IsLocked = signed;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ConfigContext DecodeDocument(byte[] data)
            {
                var memoryStream = new MemoryStream();
                memoryStream.Write(data, 0, data.Length);
                var fingerprint = new HardwareFingerprint();
                var array = fingerprint.Unpack(memoryStream, true);
                var memoryStream2 = new MemoryStream(array.Length);
                memoryStream2.Position = 0L;
                memoryStream2.Write(array, 0, array.Length);
                memoryStream2.Position = 0L;
                // The returned context keeps the stream open, so the caller owns it.
                var context = new ConfigContext(memoryStream2);
                return context;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadFileVerified(string path, bool signed, KeyProtector keySource)
            {
                // Any failure in reading, unpacking or verifying resets the key. Settings applied
                // before the failure stay in place.
                try
                {
                    var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                    fileStream.Position = 0L;
                    var array = new byte[fileStream.Length];
                    fileStream.Read(array, 0, array.Length);
                    fileStream.Close();
                    LoadWithVerification(array, signed, keySource);
                }
                catch
                {
                    // Clearing happens before the key is replaced, so the old buffer is emptied
                    // even if something else still holds a reference to it.
                    if (Key != null && Key.GetKey() != null)
                    {
                        Key.GetKey().Clear();
                    }
                    Key = new PayloadBuffer();
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadBytesVerified(byte[] data, bool signed, KeyProtector keySource)
            {
                try
                {
                    // The failure handling is the same as LoadFileVerified, but for bytes already
                    // in memory.
                    LoadWithVerification(data, signed, keySource);
                }
                catch
                {
                    if (Key != null && Key.GetKey() != null)
                    {
                        Key.GetKey().Clear();
                    }
                    Key = new PayloadBuffer();
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ConfigContext ReadDocument(string path)
            {
                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                fileStream.Position = 0L;
                var array = new byte[fileStream.Length];
                fileStream.Read(array, 0, array.Length);
                fileStream.Close();
                // The whole file is read into memory and then unpacked like in-memory data.
                return DecodeDocument(array);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LoadFromPath(string path)
            {
                // This reads the file directly as a context, with no unpacking or signature check.
                // The same fields are then resolved against the path.
                Load(new ConfigContext(path));
                if (BackgroundPath.Length > 0)
                {
                    BackgroundPath = ResolvePath(path, BackgroundPath);
                }
                if (CustomerName.Length > 0)
                {
                    CustomerName = ResolvePath(path, CustomerName);
                }
                if (CustomerEmail.Length > 0)
                {
                    CustomerEmail = ResolvePath(path, CustomerEmail);
                }
                if (CustomerCompany.Length > 0)
                {
                    CustomerCompany = ResolvePath(path, CustomerCompany);
                }
                if (Category.Length > 0)
                {
                    Category = ResolvePath(path, Category);
                }
                if (Group.Length > 0)
                {
                    Group = ResolvePath(path, Group);
                }
            }
        }

        private struct ThreadHandle
        {
        }

        private struct SecurityDescriptor
        {
        }

        /// <summary>
        /// This groups a module, a thread and an address so they can be passed around together.
        /// </summary>
        private struct ResolvedHandles
        {
            public ModuleHandle Module;
            public ThreadHandle Thread;
            public IntPtr Address;
        }

        /// <summary>
        /// Field order and types set the native layout, so fields must not be reordered or retyped.
        /// </summary>
        private struct NativeFileRecord
        {
            public uint Size;
            public uint Flags;
            public char First;
            public char Second;
            public byte Weight;
            public byte CharSet;
            public uint Offset;
            public uint ImageSize;
            public uint DataSize;
            public uint BaseAddress;
            public SecurityDescriptor Security;
            public uint Reserved;
            public IntPtr Callback;
        }

        internal struct NativeEntry
        {
            public IntPtr Handle;
            public int Size;

            /// <summary>
            /// These are fixed inline buffers of 260 and 132 characters. Longer strings are cut off
            /// when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)] public string Name;
            public uint Flags;

            /// <summary>
            /// The array must hold exactly eight bytes for the fixed-size marshalling to succeed.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Reserved;
            public int Index;
            public uint Low;
            public uint High;

            public IntPtr Context;

            /// <summary>
            /// The field order, including where IsValid sits between the volume records, defines
            /// the native layout.
            /// </summary>
            public NativeVolumeInfo PrimaryVolume;
            public NativeVolumeInfo SecondaryVolume;
            public NativeVolumeInfo TertiaryVolume;
            public bool IsValid;
            public NativeVolumeInfo SourceVolume;

            public NativeVolumeInfo TargetVolume;

            public int Major;
            public int Minor;
        }

        internal struct NativeVolumeInfo
        {
            public IntPtr Handle;
            public NativeShortName Label;
            public NativeShortName FileSystem;
            public int SerialNumber;
        }

        internal struct NativeShortName
        {
            /// <summary>
            /// The buffer holds 16 characters inline, and longer values are cut off.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Value;
        }
    }
}
