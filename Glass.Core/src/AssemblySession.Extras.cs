using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.Output;
using ICSharpCode.Decompiler.TypeSystem;

namespace Glass.Core;

public sealed partial class AssemblySession
{
    /// <summary>The assembly file opened lazily for IL disassembly.</summary>
    private PEFile PeFile => _peFile ??= new PEFile(FilePath, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections);

    /// <summary>IL for a member or type, as text, via the ILSpy disassembler.</summary>
    public string DecompileIL(EntityHandle handle)
    {
        // A nil handle has no definition to disassemble, so it returns a placeholder and never
        // touches the file.
        if (handle.IsNil) return "// (no IL for this member)";
        try
        {
            var sw = new StringWriter();
            var output = new PlainTextOutput(sw);
            // The disassembler writes through PlainTextOutput into the StringWriter, and the
            // collected text becomes the result once the switch finishes.
            var dis = new ReflectionDisassembler(output, CancellationToken.None);

            lock (Gate)
            {
                // Reading PeFile opens the assembly only on the first IL request, and later calls
                // reuse the cached _peFile.
                var file = PeFile;
                switch (handle.Kind)
                {
                    case HandleKind.TypeDefinition:
                        dis.DisassembleType(file, (TypeDefinitionHandle)handle);
                        break;
                    case HandleKind.MethodDefinition:
                        dis.DisassembleMethod(file, (MethodDefinitionHandle)handle);
                        break;
                    case HandleKind.FieldDefinition:
                        dis.DisassembleField(file, (FieldDefinitionHandle)handle);
                        break;
                    case HandleKind.PropertyDefinition:
                        dis.DisassembleProperty(file, (PropertyDefinitionHandle)handle);
                        break;
                    case HandleKind.EventDefinition:
                        dis.DisassembleEvent(file, (EventDefinitionHandle)handle);
                        break;
                    // Handle kinds with no case here, such as references or parameters, return
                    // this message from inside the lock, so sw is never read.
                    default:
                        return "// IL view is not available for this element.";
                }
            }
            return sw.ToString();
        }
        catch (Exception ex)
        {
            // Any exception during opening or disassembly becomes a comment line that carries the
            // exception message instead of propagating.
            return "// Glass.NET could not disassemble IL. " + ex.Message;
        }
    }

    /// <summary>Hover signature for any entity (class, method, field...).</summary>
    public string QuickInfo(EntityHandle handle)
    {
        // An empty string means no hover text, both for a nil handle and for the unresolved or
        // failed cases below.
        if (handle.IsNil) return string.Empty;
        try
        {
            IEntity? entity;
            // Resolution goes through the main module's type system under Gate. A handle that
            // resolves to nothing yields an empty string on the next line.
            lock (Gate) entity = _decompiler.TypeSystem.MainModule.ResolveEntity(handle);
            if (entity == null) return string.Empty;
            var amb = new CSharpAmbience
            {
                ConversionFlags = ConversionFlags.ShowParameterList
                    | ConversionFlags.ShowParameterNames
                    | ConversionFlags.ShowAccessibility
                    | ConversionFlags.ShowDeclaringType
                    | ConversionFlags.ShowModifiers
                    | ConversionFlags.ShowReturnType
                    | ConversionFlags.ShowTypeParameterList
                    | ConversionFlags.UseNullableSpecifierForValueTypes
                    | ConversionFlags.ShowTypeParameterVarianceModifier,
            };
            // Formatting reads the entity's type-system data again, so it takes the lock a second
            // time. The flags add parameters, accessibility, modifiers, return type, type
            // parameters with variance and the declaring type to the plain name.
            lock (Gate) return amb.ConvertSymbol(entity);
        }
        catch { return string.Empty; }
    }

    /// <summary>Base types and interfaces of a type (inside this assembly), and the reverse direction (implementations).</summary>
    public (IReadOnlyList<HierarchyItem> Bases, IReadOnlyList<HierarchyItem> Impls) TypeHierarchy(EntityHandle typeHandle)
    {
        var bases = new List<HierarchyItem>();
        try
        {
            var main = _decompiler.TypeSystem.MainModule;
            lock (Gate)
            {
                // If the handle is not a type definition, both lists come back empty and
                // FindImplementations is never called.
                if (main.ResolveEntity(typeHandle) is not ITypeDefinition def) return (bases, Array.Empty<HierarchyItem>());
                foreach (var bt in def.DirectBaseTypes)
                {
                    var d = bt.GetDefinition();
                    // A base counts as local only when it resolves to a definition whose assembly
                    // name matches the main module's, using ordinal comparison. Framework bases
                    // such as System.Object therefore get a default handle and InThisAssembly
                    // false.
                    bool inAsm = d != null && string.Equals(d.ParentModule?.AssemblyName, main.AssemblyName, StringComparison.Ordinal);
                    // An unresolved base falls back to its own name and guesses Interface or Class
                    // from its TypeKind. A global-namespace or unresolved base gets a null Detail
                    // instead of an empty string.
                    bases.Add(new HierarchyItem(
                        inAsm ? d!.MetadataToken : default,
                        d?.Name ?? bt.Name,
                        d != null ? MapType(d.Kind) : bt.Kind == TypeKind.Interface ? NodeKind.Interface : NodeKind.Class,
                        inAsm,
                        d == null || string.IsNullOrEmpty(d.Namespace) ? null : d.Namespace));
                }
            }
        }
        catch { }

        // Implementations are always local and come from FindImplementations already sorted by
        // name. An exception in the base loop still leaves this lookup to run.
        var impls = FindImplementations(typeHandle).Select(x => new HierarchyItem(x.Handle, x.Name, x.Kind, InThisAssembly: true)).ToList();
        return (bases, impls);
    }

    /// <summary>Methods elsewhere in the assembly that reference <paramref name="target"/> (call hierarchy).
    /// Decompiles each top-level type once, so it can take a moment on large assemblies.</summary>
    public IReadOnlyList<HierarchyItem> Callers(EntityHandle target, CancellationToken ct = default, Action<int, int>? progress = null)
    {
        var result = new List<HierarchyItem>();
        var added = new HashSet<EntityHandle>();
        // The scan runs in two passes. It first renders each top-level type whole and checks its
        // link spans for the target, and only for a matching type does it render each method or
        // constructor on its own to find which member holds the reference. Types with no hit cost
        // a single render.
        var types = Types;
        for (int i = 0; i < types.Count; i++)
        {
            // Cancellation is checked once per top-level type. Work already done on the current
            // type is not interrupted.
            ct.ThrowIfCancellationRequested();
            var item = types[i];
            var (_, refs) = DecompileWithRefs(item.Handle);
            if (refs.Any(r => r.Target.Handle.Equals(target)))
            {
                foreach (var m in GetMembers(item))
                {
                    if (m.Kind is not (NodeKind.Method or NodeKind.Constructor)) continue;
                    // The target's own body is skipped, so a recursive method does not list itself
                    // as its own caller.
                    if (m.Handle.Equals(target)) continue;
                    var (_, mrefs) = DecompileWithRefs(m.Handle);
                    // added ensures that a member handle appears at most once, even when
                    // GetMembers returns it more than once.
                    if (mrefs.Any(r => r.Target.Handle.Equals(target)) && added.Add(m.Handle))
                        result.Add(new HierarchyItem(m.Handle, item.Name + "." + m.Display, NodeKind.Method, InThisAssembly: true, Detail: item.Namespace));
                }
            }
            // Progress reports the count of finished top-level types against the total, for
            // example (3, 40) after the third of forty. It fires for every type, whether or not it
            // matched.
            progress?.Invoke(i + 1, types.Count);
        }
        // Results are ordered by their "Type.Member(...)" label using ordinal comparison, so
        // uppercase letters sort before lowercase.
        result.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return result;
    }

    /// <summary>Assembly-level metadata report (the Glass.NET equivalent of ILSpy's <i>Show Assembly Information</i>).</summary>
    public string GetAssemblyInfoReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("ASSEMBLY INFORMATION");
        sb.Append("  ").AppendLine(AssemblyName);

        // Attributes not handled specially are kept by full type name. The Attr lookups in the
        // product section read them back later.
        var attrs = new Dictionary<string, string?>(StringComparer.Ordinal);
        var metadataPairs = new List<(string Key, string Value)>();
        var internalsVisibleTo = new List<string>();
        string? targetFramework = null, frameworkDisplay = null;
        // Attribute reading is a separate best-effort step. If it throws, the collections stay
        // partly or wholly empty, and the product fields below are then skipped because Field
        // ignores null values.
        try
        {
            lock (Gate)
            {
                foreach (var a in _decompiler.TypeSystem.MainModule.GetAssemblyAttributes())
                {
                    string aname = a.AttributeType.FullName;
                    var args = a.FixedArguments;
                    switch (aname)
                    {
                        case "System.Runtime.Versioning.TargetFrameworkAttribute":
                            // Only the first positional argument is used as the framework moniker,
                            // and the display name comes from the named FrameworkDisplayName
                            // argument.
                            if (args.Length > 0) targetFramework = args[0].Value?.ToString();
                            foreach (var na in a.NamedArguments)
                                if (na.Name == "FrameworkDisplayName") frameworkDisplay = na.Value?.ToString();
                            break;
                        case "System.Reflection.AssemblyMetadataAttribute":
                            // Key/value pairs are kept in attribute order and may repeat, and null
                            // arguments become empty strings.
                            if (args.Length >= 2) metadataPairs.Add((args[0].Value?.ToString() ?? "", args[1].Value?.ToString() ?? ""));
                            break;
                        case "System.Runtime.CompilerServices.InternalsVisibleToAttribute":
                            if (args.Length > 0 && args[0].Value is string ivt) internalsVisibleTo.Add(ivt);
                            break;
                        default:
                            // The default case keeps only single-argument attributes whose value
                            // is a string or a bool, with bools shown as Yes or No. A repeated
                            // attribute type overwrites the earlier value. Any other argument
                            // shape is dropped.
                            if (args.Length == 1 && args[0].Value is string s)
                                attrs[aname] = s;
                            else if (args.Length == 1 && args[0].Value is bool b)
                                attrs[aname] = b ? "Yes" : "No";
                            break;
                    }
                }
            }
        }
        catch { /* best-effort attribute reading */ }

        // PE/metadata-level facts the decompiler doesn't surface
        try
        {
            // The file is opened with FileShare.ReadWrite, so the open does not fail when another
            // handle already has the file open for writing. The stream and reader are disposed
            // when the try block ends.
            using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var pe = new PEReader(fs);
            var md = pe.GetMetadataReader();
            var ad = md.GetAssemblyDefinition();
            var module = md.GetModuleDefinition();
            var headers = pe.PEHeaders;
            var cor = headers.CorHeader;

            // ---- Identity ----
            Section("Identity");
            Field("Name", md.GetString(ad.Name));
            Field("Version", ad.Version.ToString());
            string culture = md.GetString(ad.Culture);
            // An empty culture string stands for the invariant culture and is shown as "neutral".
            Field("Culture", string.IsNullOrEmpty(culture) ? "neutral" : culture);

            byte[] publicKeyBlob = md.GetBlobBytes(ad.PublicKey);
            // A public key in the assembly table without the StrongNameSigned flag in the CLR
            // header is reported as public key present but not signed or delay-signed.
            bool signed = cor != null && (cor.Flags & CorFlags.StrongNameSigned) != 0;
            if (publicKeyBlob.Length > 0)
            {
                // The token is derived from the full key blob by PublicKeyToken. The key itself is
                // summarised only by its byte count.
                Field("Public key token", PublicKeyToken(publicKeyBlob));
                Field("Public key", publicKeyBlob.Length + " bytes");
                Field("Strong-named", signed ? "Yes (signed)" : "Yes (public key present, not signed / delay-signed)");
            }
            else Field("Strong-named", "No");

            Field("Hash algorithm", ad.HashAlgorithm.ToString());
            // Assembly flags are listed only when at least one is set.
            if (ad.Flags != 0) Field("Assembly flags", ad.Flags.ToString());

            // ---- File ----
            Section("File");
            Field("Path", FilePath);
            // fs.Length is the on-disk size of the opened file, formatted by HumanSize.
            Field("Size", HumanSize(fs.Length));
            Field("Module name", md.GetString(module.Name));
            Field("MVID", md.GetGuid(module.Mvid).ToString());
            Field("Metadata version", md.MetadataVersion);

            // ---- Runtime / PE ----
            Section("Runtime / PE");
            Field("Kind", DescribeKind(pe));
            // Both framework values come from the attribute pass above and are skipped when that
            // pass found nothing.
            Field("Target framework", targetFramework);
            Field("Framework name", frameworkDisplay);
            Field("Architecture", DescribeArch(pe));
            // Only a PE32+ magic reports 64-bit. A missing optional header also fails the pattern
            // and prints as PE32.
            Field("PE format", headers.PEHeader is { Magic: PEMagic.PE32Plus } ? "PE32+ (64-bit)" : "PE32 (32-bit)");
            if (cor != null)
            {
                Field("CLR header version", cor.MajorRuntimeVersion + "." + cor.MinorRuntimeVersion);
                Field("IL only", (cor.Flags & CorFlags.ILOnly) != 0 ? "Yes" : "No");
                // Prefers 32-bit is printed only when set, so its absence means the flag is clear.
                if ((cor.Flags & CorFlags.Prefers32Bit) != 0) Field("Prefers 32-bit", "Yes");
            }
            // ---- Product / branding ----
            Section("Product information");
            Field("Title", Attr("System.Reflection.AssemblyTitleAttribute", attrs));
            Field("Description", Attr("System.Reflection.AssemblyDescriptionAttribute", attrs));
            Field("Company", Attr("System.Reflection.AssemblyCompanyAttribute", attrs));
            Field("Product", Attr("System.Reflection.AssemblyProductAttribute", attrs));
            Field("Copyright", Attr("System.Reflection.AssemblyCopyrightAttribute", attrs));
            Field("Trademark", Attr("System.Reflection.AssemblyTrademarkAttribute", attrs));
            Field("Configuration", Attr("System.Reflection.AssemblyConfigurationAttribute", attrs));
            Field("Informational version", Attr("System.Reflection.AssemblyInformationalVersionAttribute", attrs));
            Field("File version", Attr("System.Reflection.AssemblyFileVersionAttribute", attrs));
            Field("COM visible", Attr("System.Runtime.InteropServices.ComVisibleAttribute", attrs));
            Field("CLS compliant", Attr("System.CLSCompliantAttribute", attrs));
            Field("GUID", Attr("System.Runtime.InteropServices.GuidAttribute", attrs));
            Field("Neutral language", Attr("System.Resources.NeutralResourcesLanguageAttribute", attrs));

            // ---- Custom assembly metadata ----
            if (metadataPairs.Count > 0)
            {
                // Custom metadata is printed only when present, in attribute order, and pairs with
                // an empty value are skipped by Field.
                Section($"Assembly metadata ({metadataPairs.Count})");
                foreach (var (name, value) in metadataPairs) Field(name, value);
            }

            // ---- InternalsVisibleTo ----
            if (internalsVisibleTo.Count > 0)
            {
                Section($"Internals visible to ({internalsVisibleTo.Count})");
                // Only the text before the first comma is kept. For example, "Foo.Tests,
                // PublicKey=00a1..." prints as "Foo.Tests".
                foreach (var ivt in internalsVisibleTo)
                    // strip the public-key part when present for a cleaner read
                    sb.Append("  ").AppendLine(ivt.Split(',')[0].Trim());
            }

            // ---- Referenced assemblies ----
            var refs = md.AssemblyReferences.Select(h => md.GetAssemblyReference(h))
                .Select(r => (Name: md.GetString(r.Name), r.Version, Token: RefToken(md.GetBlobBytes(r.PublicKeyOrToken))))
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Referenced assemblies are sorted by name without regard to case. The name column is
            // padded to 42 characters and the version to 14, then the token or "(no key)" follows.
            Section($"Referenced assemblies ({refs.Count})");
            foreach (var r in refs)
                sb.Append("  ").Append(r.Name.PadRight(42)).Append(r.Version.ToString().PadRight(14)).AppendLine(r.Token);

            // ---- Resources ----
            if (md.ManifestResources.Count > 0)
            {
                Section($"Resources ({md.ManifestResources.Count})");
                foreach (var h in md.ManifestResources)
                {
                    var res = md.GetManifestResource(h);
                    string rName = md.GetString(res.Name);
                    // Visibility is decided by testing the Public bit alone.
                    string vis = (res.Attributes & ManifestResourceAttributes.Public) != 0 ? "public" : "private";
                    // A nil Implementation means the resource data is stored in this file.
                    // Otherwise it points elsewhere and is labelled linked.
                    string impl = res.Implementation.IsNil ? "embedded" : "linked";
                    sb.Append("  ").Append(rName.PadRight(48)).AppendLine($"({impl}, {vis})");
                }
            }

            // ---- Counts & header details ----
            Section("Statistics");
            // The counts are raw metadata table row counts formatted with group separators.
            // TypeDefinitions includes nested types and the module's special type row, so it can
            // exceed Types.Count.
            Field("Types", md.TypeDefinitions.Count.ToString("N0"));
            Field("Methods", md.MethodDefinitions.Count.ToString("N0"));
            Field("Fields", md.FieldDefinitions.Count.ToString("N0"));
            Field("Properties", md.PropertyDefinitions.Count.ToString("N0"));
            Field("Events", md.EventDefinitions.Count.ToString("N0"));
            Field("Type references", md.TypeReferences.Count.ToString("N0"));
            Field("Member references", md.MemberReferences.Count.ToString("N0"));
            Field("Custom attributes", md.CustomAttributes.Count.ToString("N0"));
        }
        catch (Exception ex)
        {
            // Sections already appended before the failure stay in the report, and the error note
            // is added after them.
            sb.AppendLine();
            sb.AppendLine("// Glass.NET could not read the full PE/metadata for this assembly:");
            sb.AppendLine("//   " + ex.Message);
        }

        return sb.ToString();

        // Attr returns null for a missing attribute, which Field then drops.
        static string? Attr(string full, Dictionary<string, string?> a) => a.TryGetValue(full, out var v) ? v : null;

        // Each section starts with a blank line, then its title, then a rule of 60 '=' characters.
        void Section(string title)
        {
            sb.AppendLine();
            sb.AppendLine(title);
            sb.AppendLine(new string('=', 60));
        }
        void Field(string key, object? value)
        {
            // Field prints the key left-aligned in 24 columns followed by the value. A null or
            // empty value prints no line at all, which is how missing facts disappear from the
            // report.
            string? text = value?.ToString();
            if (string.IsNullOrEmpty(text)) return;
            sb.Append("  ").Append(key.PadRight(24)).AppendLine(text);
        }
    }

    private static string PublicKeyToken(byte[] publicKey)
    {
        // token = last 8 bytes of SHA-1(public key), reversed
        byte[] hash = System.Security.Cryptography.SHA1.HashData(publicKey);
        var tok = new byte[8];
        // The SHA-1 hash is 20 bytes, so tok[0] is hash[19] and tok[7] is hash[12].
        for (int i = 0; i < 8; i++) tok[i] = hash[hash.Length - 1 - i];
        return Convert.ToHexString(tok).ToLowerInvariant();
    }

    /// <summary>
    /// A blob of 0 bytes means the reference has no key. A blob of exactly 8 bytes is already a
    /// token and is hex-printed as is. Any other length is treated as a full public key and hashed
    /// into a token.
    /// </summary>
    private static string RefToken(byte[] blob) => blob.Length switch
    {
        0 => "(no key)",
        8 => Convert.ToHexString(blob).ToLowerInvariant(),
        _ => PublicKeyToken(blob),
    };

    private static string HumanSize(long bytes)
    {
        string[] units = { "bytes", "KB", "MB", "GB" };
        double v = bytes; int i = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches GB. For example, 1536
        // bytes gives 1.5 at index 1, so the result is "1.5 KB (1,536 bytes)". Anything under 1024
        // prints only the byte count.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes:N0} bytes" : $"{v:0.#} {units[i]} ({bytes:N0} bytes)";
    }

    private static string DescribeKind(PEReader pe)
    {
        var cor = pe.PEHeaders.CorHeader;
        var subsystem = pe.PEHeaders.PEHeader?.Subsystem ?? Subsystem.Unknown;
        // A non-zero entry-point token or RVA in the CLR header marks an executable. Without a CLR
        // header, the file is reported as a library.
        bool isExe = cor != null && cor.EntryPointTokenOrRelativeVirtualAddress != 0;
        if (!isExe) return "Dynamic-link library (.dll)";
        // Only the WindowsGui subsystem is called a Windows application, and every other subsystem
        // of an executable is labelled console.
        return subsystem == Subsystem.WindowsGui ? "Windows application (.exe)" : "Console application (.exe)";
    }

    private static string DescribeArch(PEReader pe)
    {
        var machine = pe.PEHeaders.CoffHeader.Machine;
        var cor = pe.PEHeaders.CorHeader;
        // Both CLR flags are read only when a CLR header exists, otherwise both are false.
        bool req32 = cor != null && (cor.Flags & CorFlags.Requires32Bit) != 0;
        bool pref32 = cor != null && (cor.Flags & CorFlags.Prefers32Bit) != 0;
        return machine switch
        {
            Machine.Amd64 => "x64",
            Machine.Arm64 => "ARM64",
            Machine.Arm => "ARM",
            Machine.IA64 => "Itanium",
            Machine.I386 => pref32 ? "AnyCPU (prefers 32-bit)" : (req32 ? "x86" : "AnyCPU"),
            _ => machine.ToString(),
        };
    }
}
