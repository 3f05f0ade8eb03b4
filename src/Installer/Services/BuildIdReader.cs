using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace PriteVik.Installer.Services;

public static class BuildIdReader
{
    private const string MetadataKey = "SolvarBuildId";

    public static string ReadFrom(string assemblyPath)
    {
        try
        {
            if (!File.Exists(assemblyPath)) return "";
            using var stream = File.OpenRead(assemblyPath);
            using var reader = new PEReader(stream);
            if (!reader.HasMetadata) return "";
            var md = reader.GetMetadataReader();
            var asm = md.GetAssemblyDefinition();
            foreach (var caHandle in asm.GetCustomAttributes())
            {
                var attr = md.GetCustomAttribute(caHandle);
                var ctorName = attr.Constructor switch
                {
                    { Kind: HandleKind.MethodDefinition } h => md.GetString(md.GetMethodDefinition((MethodDefinitionHandle)h).Name),
                    { Kind: HandleKind.MemberReference } h => md.GetString(md.GetMemberReference((MemberReferenceHandle)h).Name),
                    _ => ""
                };
                if (!ctorName.Equals(".ctor", StringComparison.Ordinal)) continue;
                var ctorType = attr.Constructor switch
                {
                    { Kind: HandleKind.MethodDefinition } h => TypeNameOf(md, md.GetMethodDefinition((MethodDefinitionHandle)h).GetDeclaringType()),
                    { Kind: HandleKind.MemberReference } h => TypeNameOf(md, md.GetMemberReference((MemberReferenceHandle)h).Parent),
                    _ => ""
                };
                if (!ctorType.Equals("System.Reflection.AssemblyMetadataAttribute", StringComparison.Ordinal)) continue;
                var args = DecodeFixedArguments(md, attr);
                if (args is [{ } key, { } value] && key.Equals(MetadataKey, StringComparison.Ordinal))
                    return value;
            }
        }
        catch { }
        return "";
    }

    private static string TypeNameOf(MetadataReader reader, EntityHandle handle)
    {
        switch (handle.Kind)
        {
            case HandleKind.TypeReference:
            {
                var tr = reader.GetTypeReference((TypeReferenceHandle)handle);
                var ns = reader.GetString(tr.Namespace);
                var name = reader.GetString(tr.Name);
                return ns.Length > 0 ? ns + "." + name : name;
            }
            case HandleKind.TypeDefinition:
            {
                var td = reader.GetTypeDefinition((TypeDefinitionHandle)handle);
                var ns = reader.GetString(td.Namespace);
                var name = reader.GetString(td.Name);
                return ns.Length > 0 ? ns + "." + name : name;
            }
            default:
                return "";
        }
    }

    private static string[]? DecodeFixedArguments(MetadataReader reader, CustomAttribute attr)
    {
        if (attr.Value.IsNil) return null;
        var blob = reader.GetBlobBytes(attr.Value);
        int index = 0;
        if (!ReadUInt16(blob, ref index, out var prolog) || prolog != 0x0001)
            return null;
        var values = new List<string>(2);
        while (index < blob.Length)
        {
            if (blob[index] == 0x00 || !ReadSerializedString(blob, ref index, out var s))
                break;
            values.Add(s);
        }
        return values.Count >= 2 ? new[] { values[0], values[1] } : null;
    }

    private static bool ReadUInt16(byte[] blob, ref int index, out ushort value)
    {
        value = 0;
        if (index + 2 > blob.Length) return false;
        value = (ushort)(blob[index] | (blob[index + 1] << 8));
        index += 2;
        return true;
    }

    private static bool ReadSerializedString(byte[] blob, ref int index, out string value)
    {
        value = "";
        if (!ReadCompressedUInt32(blob, ref index, out var byteLength)) return false;
        if (byteLength == uint.MaxValue || index + byteLength > blob.Length) return false;
        value = System.Text.Encoding.UTF8.GetString(blob, index, (int)byteLength);
        index += (int)byteLength;
        return true;
    }

    private static bool ReadCompressedUInt32(byte[] blob, ref int index, out uint value)
    {
        value = 0;
        if (index >= blob.Length) return false;
        var first = blob[index];
        if ((first & 0b1000_0000) == 0)
        {
            value = first;
            index += 1;
            return true;
        }
        if ((first & 0b1100_0000) == 0b1000_0000)
        {
            if (index + 2 > blob.Length) return false;
            value = (uint)(first & 0b0011_1111) << 8 | blob[index + 1];
            index += 2;
            return true;
        }
        if (index + 4 > blob.Length) return false;
        value = (uint)(first & 0b0001_1111) << 24
              | (uint)blob[index + 1] << 16
              | (uint)blob[index + 2] << 8
              | blob[index + 3];
        index += 4;
        return true;
    }
}
