/*
 * The safety guard that every tool shares. It names methods by stable signatures, says why a
 * method cannot be instrumented, keeps which owner holds each instrumented method (one MethodBase
 * is never instrumented by two tools), remembers methods that failed so they are not retried in
 * this process, and holds the restart requirement once recovery became uncertain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace ValheimProfiler.Core.Profiling
{
    /// <summary>
    /// A single lock guards the instance state: owners, failures and the restart flag. The static
    /// members only name and classify methods and hold no state.
    /// </summary>
    internal sealed class InstrumentationSafety
    {
        /// <summary>
        /// This table is used only by GetTypeName. Signatures use full CLR names such as
        /// System.Int32 instead.
        /// </summary>
        private static readonly Dictionary<Type, string> Keywords = new Dictionary<Type, string>
        {
            { typeof(void), "void" }, { typeof(bool), "bool" }, { typeof(byte), "byte" }, { typeof(sbyte), "sbyte" },
            { typeof(char), "char" }, { typeof(short), "short" }, { typeof(ushort), "ushort" }, { typeof(int), "int" },
            { typeof(uint), "uint" }, { typeof(long), "long" }, { typeof(ulong), "ulong" }, { typeof(float), "float" },
            { typeof(double), "double" }, { typeof(decimal), "decimal" }, { typeof(string), "string" }, { typeof(object), "object" }
        };

        /// <summary>
        /// Because one lock covers every field, TryReserve's checks and its write of the owner
        /// happen as one step against concurrent callers.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ManualLogSource _logger;
        /// <summary>
        /// Maps each method to the ownerId that reserved it in TryReserve.
        /// </summary>
        private readonly Dictionary<MethodBase, string> _owners = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Keeps the first reason per method. Nothing here removes entries, so a failed method
        /// stays refused for the life of this instance.
        /// </summary>
        private readonly Dictionary<MethodBase, string> _failures = new Dictionary<MethodBase, string>();

        internal InstrumentationSafety(ManualLogSource logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Only RequireRestart sets this, and nothing here clears it.
        /// </summary>
        internal bool RestartRequired { get; private set; }
        internal string RestartMessage { get; private set; }

        /// <summary>
        /// Return type, declaring type, name with generic arguments and parameter types, all with
        /// their namespaces, for example "System.Void Mod.Worker::Work(System.Int32&amp;)".
        /// </summary>
        internal static string GetSignature(MethodBase method)
        {
            // Constructors are not MethodInfo, so they read as returning void, for example
            // "System.Void Mod.Worker::.ctor()".
            Type returnType = (method as MethodInfo)?.ReturnType ?? typeof(void);
            string generic = method.IsGenericMethod
                ? "<" + string.Join(", ", method.GetGenericArguments().Select(GetFullTypeName)) + ">"
                : string.Empty;
            return GetFullTypeName(returnType) + " " + GetFullTypeName(method.DeclaringType) + "::" + method.Name + generic
                + "(" + string.Join(", ", method.GetParameters().Select(parameter => GetFullTypeName(parameter.ParameterType))) + ")";
        }

        /// <summary>
        /// The signature, or the declaring type's full name, "::" and the method name when the
        /// signature can't be read, for example when a parameter type's assembly is missing.
        /// </summary>
        internal static string GetSignatureOrName(MethodBase method)
        {
            try
            {
                return GetSignature(method);
            }
            catch (Exception)
            {
                // This is only reached when GetSignature throws. It needs just the declaring type
                // and the name.
                return method.DeclaringType?.FullName + "::" + method.Name;
            }
        }

        /// <summary>
        /// A readable C# name, for example "List&lt;string&gt;", "int[]" or "ref int".
        /// </summary>
        internal static string GetTypeName(Type type)
        {
            // By-ref, pointer and array are unwrapped before the keyword lookup, so int[,] gives
            // "int[,]": rank 2 adds one comma.
            if (type.IsByRef)
                return "ref " + GetTypeName(type.GetElementType());
            if (type.IsPointer)
                return GetTypeName(type.GetElementType()) + "*";
            if (type.IsArray)
                return GetTypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (Keywords.TryGetValue(type, out string keyword))
                return keyword;
            // A non-generic type gives only its own name, without namespace or enclosing type.
            if (!type.IsGenericType)
                return type.Name;
            // For example, List`1 of string gives "List<string>".
            return StripArity(type.Name) + "<" + string.Join(", ", type.GetGenericArguments().Select(GetTypeName)) + ">";
        }

        /// <summary>
        /// Null when the method can be instrumented, else the first reason that applies.
        /// </summary>
        internal static string GetUnsupportedReason(MethodBase method)
        {
            // The checks run in order and the first match wins. An abstract method on a struct
            // therefore reports no body rather than the struct reason.
            MethodImplAttributes implementation = method.GetMethodImplementationFlags();
            if (method.IsAbstract || (method.Attributes & MethodAttributes.PinvokeImpl) != 0
                || (implementation & MethodImplAttributes.InternalCall) != 0 || method.GetMethodBody() == null)
                return "No method body to patch (abstract, extern, internal call or P/Invoke).";
            // One example is a method of List<T> taken from the open type instead of a closed type
            // such as List<int>.
            if (method.ContainsGenericParameters || method.DeclaringType.ContainsGenericParameters)
                return "Open generic method or declaring type; there is no single body to patch.";
            if (method.DeclaringType.IsValueType)
                return "Declared on a value type (struct); struct methods, operators included, are excluded.";
            MethodInfo info = method as MethodInfo;
            if ((method.CallingConvention & CallingConventions.VarArgs) != 0
                || method.GetParameters().Any(parameter => IsUnsupportedType(parameter.ParameterType))
                || (info != null && IsUnsupportedType(info.ReturnType)))
                return "Unsupported signature (varargs, pointer or by-ref-like parameter or return).";
            // This comes last, so an infrastructure method that fails an earlier check reports
            // that earlier reason instead.
            if (IsInfrastructureAssembly(method.DeclaringType.Assembly))
                return "Declared in profiler, Harmony, BepInEx, Unity or runtime infrastructure.";
            return null;
        }

        internal static bool IsInfrastructureAssembly(Assembly assembly)
        {
            string name = assembly.GetName().Name ?? string.Empty;
            // Prefixes are compared ordinally and include the dot, so "System.Core" matches while
            // a name such as "SystemTools" does not.
            return assembly == typeof(InstrumentationSafety).Assembly
                || name == "0Harmony" || name.StartsWith("MonoMod", StringComparison.Ordinal)
                || name.StartsWith("BepInEx", StringComparison.Ordinal)
                || name == "UnityEngine" || name.StartsWith("UnityEngine.", StringComparison.Ordinal) || name.StartsWith("Unity.", StringComparison.Ordinal)
                || name == "System" || name.StartsWith("System.", StringComparison.Ordinal) || name == "mscorlib" || name == "netstandard"
                || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        /// <summary>
        /// The first reason stays, and only it is logged as a restart warning.
        /// </summary>
        internal void RequireRestart(string reason)
        {
            // The message is set under the lock and logged outside it. Only the first caller gets
            // past the check, so only one warning is logged.
            lock (_sync)
            {
                if (RestartRequired)
                    return;
                RestartMessage = "Recovery uncertain: " + reason + " Restart the game before profiling again.";
                RestartRequired = true;
            }
            _logger.LogWarning(RestartMessage);
        }

        internal void RecordFailure(MethodBase method, string reason)
        {
            lock (_sync)
            {
                if (!_failures.ContainsKey(method))
                    _failures[method] = reason;
            }
        }

        internal string GetPreviousFailure(MethodBase method)
        {
            lock (_sync)
                return _failures.TryGetValue(method, out string reason) ? "Failed earlier in this process and not retried: " + reason : null;
        }

        /// <summary>
        /// True once the method is held for ownerId; false with the reason otherwise.
        /// </summary>
        internal bool TryReserve(MethodBase method, string ownerId, InstrumentationCatalog catalog, out string reason)
        {
            lock (_sync)
            {
                // Checks run in this order: restart required, earlier failure, Harmony callback,
                // other owner. A repeat reservation by the same owner passes and is simply
                // rewritten.
                reason = RestartRequired ? RestartMessage : GetPreviousFailure(method);
                if (reason == null && method is MethodInfo info && catalog.IsPatchCallback(info))
                    reason = "Registered Harmony callback; it is not instrumented.";
                if (reason == null && _owners.TryGetValue(method, out string owner) && owner != ownerId)
                    reason = "Already instrumented by " + owner + ".";
                if (reason != null)
                    return false;
                _owners[method] = ownerId;
                return true;
            }
        }

        /// <summary>
        /// Only the holding owner can release a method. A release with any other id, or for an
        /// unreserved method, does nothing.
        /// </summary>
        internal void Release(MethodBase method, string ownerId)
        {
            lock (_sync)
            {
                if (_owners.TryGetValue(method, out string owner) && owner == ownerId)
                    _owners.Remove(method);
            }
        }

        private static bool IsUnsupportedType(Type type)
        {
            // A by-ref is unwrapped first, so "ref Span<int>" is caught through its by-ref-like
            // element.
            Type element = type.IsByRef ? type.GetElementType() : type;
            return element.IsPointer || element.IsByRefLike || element.IsFunctionPointer;
        }

        private static string GetFullTypeName(Type type)
        {
            if (type.IsByRef)
                return GetFullTypeName(type.GetElementType()) + "&";
            if (type.IsPointer)
                return GetFullTypeName(type.GetElementType()) + "*";
            if (type.IsArray)
                return GetFullTypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (type.IsGenericParameter)
                return type.Name;
            // Nested types chain with "+", for example "Mod.Outer+Inner". Arity is stripped only
            // after the full name is built.
            string name = type.IsNested
                ? GetFullTypeName(type.DeclaringType) + "+" + type.Name
                : (string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name);
            if (!type.IsGenericType)
                return name;
            return StripArity(name) + "<" + string.Join(", ", type.GetGenericArguments().Select(GetFullTypeName)) + ">";
        }

        /// <summary>
        /// Keeps the part before the last backtick, so "Dictionary`2" becomes "Dictionary", and a
        /// name without one is returned unchanged.
        /// </summary>
        private static string StripArity(string name)
        {
            int mark = name.LastIndexOf('`');
            return mark < 0 ? name : name.Substring(0, mark);
        }
    }
}
