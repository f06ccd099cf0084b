using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Resolver;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.Output;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;

namespace Glass.Core;

public sealed partial class AssemblySession
{
    /// <summary>Tee text writer that records which rendered identifiers refer to other
    /// entities in the same loaded assembly, so the UI can treat them as links.</summary>
    private sealed class RefTrackingWriter : TextWriterTokenWriter
    {
        private readonly StringBuilder _sb;
        private readonly IModule _main;
        private readonly Func<TypeKind, NodeKind> _mapType;
        private readonly Func<IMember, NodeKind?> _mapMember;
        private readonly Func<IMember, string> _display;
        /// <summary>
        /// The cache key is the metadata handle, so every occurrence of the same entity in one
        /// render shares a single NavTarget instance.
        /// </summary>
        private readonly Dictionary<EntityHandle, NavTarget> _cache = new();
        private readonly List<RefSpan> _refs = new();

        public IReadOnlyList<RefSpan> Refs => _refs;

        public RefTrackingWriter(StringWriter sw, IModule main,
            Func<TypeKind, NodeKind> mapType, Func<IMember, NodeKind?> mapMember, Func<IMember, string> display)
            : base(sw)
        {
            // Offsets are taken from this builder, which is the same buffer the base writer fills,
            // so a span's start and length index directly into the final text.
            _sb = sw.GetStringBuilder();
            _main = main;
            _mapType = mapType;
            _mapMember = mapMember;
            _display = display;
        }

        public override void WriteIdentifier(Identifier identifier)
        {
            // The start is captured before writing, and the length is the builder's growth
            // afterwards, so any escaping added by the base writer is included in the span.
            int start = _sb.Length;
            base.WriteIdentifier(identifier);

            var node = identifier.Parent;
            // Identifiers whose parent is a declaration name the entity being declared, so they
            // never become links.
            if (node == null || node is EntityDeclaration) return; // declarations aren't links

            // The resolve result is annotated on the identifier's parent node. For a call target,
            // the surrounding invocation's result is used instead when it exists, and the
            // identifier's own result is kept otherwise.
            var rr = node.Annotation<ResolveResult>();
            // For the target of a call, prefer the enclosing invocation's
            // resolution (constructor, static, virtual call).
            if (rr is null or MethodGroupResolveResult && node is Expression ide
                && ide.Parent is InvocationExpression inv && inv.Target == ide)
                rr = inv.Annotation<ResolveResult>() ?? rr;

            // Identifiers that resolve to nothing local add no span, so Refs holds only
            // in-assembly links, in output order.
            if (Resolve(rr) is { } target)
                _refs.Add(new RefSpan(start, _sb.Length - start, target));
        }

        private NavTarget? Resolve(ResolveResult? rr)
        {
            IEntity? e = rr switch
            {
                MemberResolveResult mr => mr.Member,
                MethodGroupResolveResult mg => mg.Methods.FirstOrDefault(),
                TypeResolveResult tr => tr.Type.GetDefinition(),
                _ => null,
            };
            // Only members and type definitions can be link targets. Namespaces, locals and
            // parameters return null here.
            if (e is not (IMember or ITypeDefinition)) return null;
            // Entities from other assemblies are excluded by an ordinal comparison of assembly
            // names with the main module's.
            if (!string.Equals(e.ParentModule?.AssemblyName, _main.AssemblyName, StringComparison.Ordinal)) return null;

            var handle = e.MetadataToken;
            // Entities without a metadata token cannot be navigated to and produce no link.
            if (handle.IsNil) return null;
            if (_cache.TryGetValue(handle, out var cached)) return cached;

            // Member kinds that MapMember does not know default to Method, so the target always
            // carries some kind.
            var target = e is ITypeDefinition td
                ? new NavTarget(handle, td.Name, _mapType(td.Kind))
                : new NavTarget(handle, _display((IMember)e), _mapMember((IMember)e) ?? NodeKind.Method);
            _cache[handle] = target;
            return target;
        }
    }
}
