using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Resolver;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;

namespace Glass.Core;

/// <summary>
/// Loads one assembly with ICSharpCode.Decompiler and exposes the type/member tree plus
/// C# decompilation and IL disassembly on demand. All decompiler calls are serialized
/// through <see cref="Gate"/> because the decompiler is not thread-safe.
/// </summary>
public sealed partial class AssemblySession
{
    private readonly CSharpDecompiler _decompiler;
    private readonly DecompilerSettings _settings;
    /// <summary>
    /// Maps a handle to its rendered C# text. It has its own lock, separate from Gate, so cache
    /// hits never wait on a render.
    /// </summary>
    private readonly Dictionary<EntityHandle, string> _textCache = new();
    /// <summary>
    /// Stays null until the first IL request reads the PeFile property.
    /// </summary>
    private PEFile? _peFile;

    /// <summary>
    /// Gate is internal so that other code in the assembly can take the same lock around
    /// type-system access.
    /// </summary>
    internal readonly object Gate = new();

    public string FilePath { get; }
    public string AssemblyName { get; }

    /// <summary>Top-level (non-nested) types, ordered for flat or namespace-grouped display.</summary>
    public IReadOnlyList<TypeItem> Types { get; }

    private AssemblySession(string filePath, string assemblyName, CSharpDecompiler decompiler, DecompilerSettings settings, IReadOnlyList<TypeItem> types)
    {
        FilePath = filePath;
        AssemblyName = assemblyName;
        _decompiler = decompiler;
        _settings = settings;
        Types = types;
    }

    public static AssemblySession Load(string filePath)
    {
        // Missing referenced assemblies do not abort loading, because ThrowOnAssemblyResolveErrors
        // is false. Types that use them may then resolve only partially.
        var settings = new DecompilerSettings(LanguageVersion.Latest)
        {
            ThrowOnAssemblyResolveErrors = false,
            ShowXmlDocumentation = true,
        };
        var decompiler = new CSharpDecompiler(filePath, settings);
        var main = decompiler.TypeSystem.MainModule;
        // The file name without extension is used when the module reports no assembly name.
        string name = main.AssemblyName ?? Path.GetFileNameWithoutExtension(filePath);

        var top = new List<TypeItem>();
        foreach (var t in main.TypeDefinitions) // top-level types only
        {
            // Nested types are excluded here. Types is only the top level of the tree.
            if (t.DeclaringTypeDefinition != null) continue;
            top.Add(new TypeItem
            {
                Name = t.Name,
                Namespace = string.IsNullOrEmpty(t.Namespace) ? "<global>" : t.Namespace,
                ReflectionName = t.ReflectionName,
                Kind = MapType(t.Kind),
                Handle = t.MetadataToken,
                IsStatic = t.IsStatic,
                Accessibility = MapAccess(t.Accessibility),
                Definition = t,
            });
        }
        // Types are sorted by namespace and then by name, both with ordinal comparison, so "Zeta"
        // comes before "alpha".
        top.Sort((a, b) =>
        {
            int c = string.CompareOrdinal(a.Namespace, b.Namespace);
            return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
        });

        return new AssemblySession(filePath, name, decompiler, settings, top);
    }

    /// <summary>Members (fields, constructors, methods, properties, events) of a type, for the type's child nodes.</summary>
    public List<MemberItem> GetMembers(TypeItem type)
    {
        var list = new List<MemberItem>();
        // A TypeItem without a Definition yields an empty list instead of throwing.
        if (type.Definition == null) return list;

        foreach (var m in type.Definition.Members)
        {
            var kind = MapMember(m);
            // Members whose symbol kind MapMember does not map are left out of the tree.
            if (kind == null) continue;

            // Skip synthetic compiler members that can't be navigated.
            if (m.MetadataToken.IsNil) continue;

            list.Add(new MemberItem
            {
                Name = m.Name,
                Display = MemberDisplay(m),
                Kind = kind.Value,
                Handle = m.MetadataToken,
                IsStatic = m.IsStatic,
                Accessibility = MapAccess(m.Accessibility),
            });
        }

        // Members are ordered by the numeric order of NodeKind and then by name. Overloads share a
        // name, so they keep no defined order among themselves.
        list.Sort((a, b) =>
        {
            int c = a.Kind.CompareTo(b.Kind);
            return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
        });
        return list;
    }

    /// <summary>Decompiled C# for a member or whole type, as a standalone code block.</summary>
    public string Decompile(EntityHandle handle)
    {
        if (handle.IsNil) return "// (no source: synthetic member)" + Environment.NewLine;
        try
        {
            lock (Gate)
            {
                return _decompiler.DecompileAsString(new[] { handle });
            }
        }
        catch (Exception ex)
        {
            // Failures become comment text naming the exception type and message, so callers
            // always get a string.
            return $"// Glass.NET could not fully decompile this member.\n// {ex.GetType().Name}: {ex.Message}\n";
        }
    }

    /// <summary>Cached decompiled text for a type.</summary>
    public string GetTypeText(EntityHandle handle)
    {
        // A hit returns without taking Gate. A miss releases the cache lock before rendering, so
        // two threads may both render the same handle, and the later store wins.
        lock (_textCache)
        {
            if (_textCache.TryGetValue(handle, out var cached)) return cached;
        }
        string text = Decompile(handle);
        lock (_textCache) _textCache[handle] = text;
        return text;
    }

    /// <summary>Decompiles the entire module (all namespaces, all types) into one C# file,
    /// in the same way ILSpy's whole-assembly export works.</summary>
    public string DecompileWholeAssembly()
    {
        try
        {
            // The whole module is rendered into a single string in one call, and any exception
            // becomes a two-line comment.
            return _decompiler.DecompileWholeModuleAsString();
        }
        catch (Exception ex)
        {
            return "// Could not decompile the whole assembly.\n// " + ex.Message + "\n";
        }
    }

    // ---- mapping helpers ----------------------------------------------------

    private static NodeKind MapType(TypeKind kind) => kind switch
    {
        TypeKind.Interface => NodeKind.Interface,
        TypeKind.Struct => NodeKind.Struct,
        TypeKind.Enum => NodeKind.Enum,
        TypeKind.Delegate => NodeKind.Delegate,
        _ => NodeKind.Class,
    };

    /// <summary>
    /// Operators, constructors and destructors all map to Method. Const fields are separated out as
    /// Constant. Any other symbol kind returns null, and GetMembers drops those members.
    /// </summary>
    private static NodeKind? MapMember(IMember m) => m.SymbolKind switch
    {
        SymbolKind.Method or SymbolKind.Operator or SymbolKind.Constructor or SymbolKind.Destructor => NodeKind.Method,
        SymbolKind.Property or SymbolKind.Indexer => NodeKind.Property,
        SymbolKind.Event => NodeKind.Event,
        SymbolKind.Field => m is IField f && f.IsConst ? NodeKind.Constant : NodeKind.Field,
        _ => null,
    };

    private static string MemberDisplay(IMember m)
    {
        if (m is IMethod method)
        {
            // Only parameter type names are shown, without parameter names. For example,
            // Add(Widget w, Gadget g) displays as "Add(Widget, Gadget)".
            string ps = string.Join(", ", method.Parameters.Select(p => p.Type.Name));
            // Constructors display under their declaring type's name instead of the metadata name.
            // The member's own name is used only when there is no declaring type.
            string n = method.IsConstructor ? (m.DeclaringType?.Name ?? m.Name) : m.Name;
            return n + "(" + ps + ")";
        }
        return m.Name;
    }

    /// <summary>
    /// Any accessibility value not listed falls back to Internal.
    /// </summary>
    private static Accessibility MapAccess(ICSharpCode.Decompiler.TypeSystem.Accessibility a) => a switch
    {
        ICSharpCode.Decompiler.TypeSystem.Accessibility.Public => Accessibility.Public,
        ICSharpCode.Decompiler.TypeSystem.Accessibility.Private => Accessibility.Private,
        ICSharpCode.Decompiler.TypeSystem.Accessibility.Protected => Accessibility.Protected,
        ICSharpCode.Decompiler.TypeSystem.Accessibility.Internal => Accessibility.Internal,
        ICSharpCode.Decompiler.TypeSystem.Accessibility.ProtectedOrInternal => Accessibility.ProtectedInternal,
        ICSharpCode.Decompiler.TypeSystem.Accessibility.ProtectedAndInternal => Accessibility.PrivateProtected,
        _ => Accessibility.Internal,
    };

    /// <summary>Decompiled C# for a member with navigation spans over references to other
    /// members/types inside this assembly, so they can render as links.</summary>
    public (string Text, IReadOnlyList<RefSpan> Refs) DecompileWithRefs(EntityHandle handle)
    {
        if (handle.IsNil) return ("// (no source: synthetic member)\n", Array.Empty<RefSpan>());
        try
        {
            SyntaxTree tree;
            lock (Gate) tree = _decompiler.Decompile(handle);

            var sw = new StringWriter();
            var tw = new RefTrackingWriter(sw, _decompiler.TypeSystem.MainModule, MapType, MapMember, MemberDisplay);
            // Formatting follows the session's settings. Every span offset in tw.Refs indexes into
            // the exact string returned with it.
            tree.AcceptVisitor(new CSharpOutputVisitor(tw, _settings.CSharpFormattingOptions));
            return (sw.ToString(), tw.Refs);
        }
        catch (Exception ex)
        {
            return ($"// Glass.NET could not fully decompile this member.\n// {ex.GetType().Name}: {ex.Message}\n", Array.Empty<RefSpan>());
        }
    }

    /// <summary>Types in the loaded assembly that inherit from or implement the given type.</summary>
    public IReadOnlyList<(EntityHandle Handle, string Name, NodeKind Kind)> FindImplementations(EntityHandle typeHandle)
    {
        var list = new List<(EntityHandle, string, NodeKind)>();
        try
        {
            var main = _decompiler.TypeSystem.MainModule;
            lock (Gate)
            {
                // A handle that is not a type definition returns an empty list.
                if (main.ResolveEntity(typeHandle) is not ITypeDefinition typeDef) return list;
                // Types are matched by reflection name, not by object identity, and the type
                // itself is skipped on the next line.
                string target = typeDef.ReflectionName;

                foreach (var t in main.TypeDefinitions)
                {
                    if (t.ReflectionName == target) continue;
                    // Only direct base types and directly listed interfaces are checked. A type
                    // that derives from a derived type is not listed unless it also names the
                    // target directly.
                    foreach (var baseType in t.DirectBaseTypes)
                    {
                        if (baseType.GetDefinition()?.ReflectionName == target)
                        {
                            list.Add((t.MetadataToken, t.Name, MapType(t.Kind)));
                            // Stopping at the first match means each type is added once, even if
                            // it lists the target more than once.
                            break;
                        }
                    }
                }
                // The list is sorted by simple name using ordinal comparison.
                list.Sort((a, b) => string.CompareOrdinal(a.Item2, b.Item2));
            }
        }
        catch { /* best effort */ }
        return list;
    }

    /// <summary>Full canonical source location (namespace, top type, member) for a handle.</summary>
    public (string Namespace, string Type, string? Member)? Locate(EntityHandle handle)
    {
        if (handle.IsNil) return null;
        try
        {
            var main = _decompiler.TypeSystem.MainModule;
            IEntity entity;
            lock (Gate) entity = main.ResolveEntity(handle);
            // A type resolves to its own namespace and name with no member part. A member resolves
            // through its declaring type, with the member shown as its MemberDisplay text.
            if (entity is ITypeDefinition td)
                return (string.IsNullOrEmpty(td.Namespace) ? "<global>" : td.Namespace, td.Name, null);
            if (entity is IMember m && m.DeclaringTypeDefinition is { } owner)
            {
                string ns = string.IsNullOrEmpty(owner.Namespace) ? "<global>" : owner.Namespace;
                return (ns, owner.Name, MemberDisplay(m));
            }
        }
        catch { }
        // Handles that resolve to neither a type nor a member with a declaring type, and any
        // exception, give null.
        return null;
    }
}
