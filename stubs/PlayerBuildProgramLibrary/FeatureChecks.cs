// Stand-in for the shared player build library's feature check (PlayerBuildProgramLibrary): which engine APIs the game's assemblies use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public abstract class FeatureChecks
    {
        public virtual bool IgnoreSystemAssemblies => false;
        public abstract IEnumerable<string> Features { get; }

        internal static bool IsSystemAssembly(NPath assembly)
        {
            var name = assembly.FileNameWithoutExtension;
            return name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.") || name.StartsWith("Mono.");
        }

        /// <summary>
        /// A "Namespace.Type" or namespace feature matches a type that the assembly references, a
        /// "Namespace.Type::member" feature a member that it references.
        /// </summary>
        internal static IEnumerable<string> UsedFeatures(NPath assembly, IEnumerable<string> features)
        {
            using (var stream = File.OpenRead(assembly.ToString()))
            using (var peReader = new PEReader(stream))
            {
                var reader = peReader.GetMetadataReader();
                string TypeName(EntityHandle handle)
                {
                    if (handle.Kind != HandleKind.TypeReference)
                        return null;
                    var type = reader.GetTypeReference((TypeReferenceHandle)handle);
                    return reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
                }

                var namespaces = new HashSet<string>();
                var names = new HashSet<string>();
                foreach (var handle in reader.TypeReferences)
                {
                    names.Add(TypeName(handle));
                    namespaces.Add(reader.GetString(reader.GetTypeReference(handle).Namespace));
                }
                foreach (var handle in reader.MemberReferences)
                {
                    var member = reader.GetMemberReference(handle);
                    var typeName = TypeName(member.Parent);
                    if (typeName != null)
                        names.Add(typeName + "::" + reader.GetString(member.Name));
                }
                return features.Where(f => names.Contains(f) || namespaces.Any(n => n == f || n.StartsWith(f + "."))).ToList();
            }
        }
    }

    public class FeatureValidator
    {
        readonly HashSet<string> m_UsedFeatures;
        readonly Dictionary<string, string[]> m_FeaturesByAssembly;

        /// <summary>
        /// Each checklist file lists the features that one assembly uses, one a line, and is
        /// named after the assembly.
        /// </summary>
        public FeatureValidator(HashSet<string> usedFeatures, string[] featureChecklist)
        {
            m_UsedFeatures = usedFeatures;
            m_FeaturesByAssembly = featureChecklist.ToDictionary(f => f.ToNPath().FileNameWithoutExtension, File.ReadAllLines);
        }

        public bool IsUsed(string featureName, out IEnumerable<string> paths)
        {
            if (!m_UsedFeatures.Contains(featureName))
                throw new ArgumentException($"Feature '{featureName}' is not among the checked features");
            paths = m_FeaturesByAssembly.Where(a => a.Value.Contains(featureName)).Select(a => a.Key).ToList();
            return paths.Any();
        }
    }
}
