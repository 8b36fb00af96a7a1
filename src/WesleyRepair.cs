/*
 * Rewrites one known build of a helper assembly so that its DunGen type references point at the
 * game's DunGen.dll, and accepts the result only when its SHA-256 matches a stored value. Apply
 * hashes the file to tell an already repaired copy, an unrecognized build and the expected input
 * apart. It then rewrites the assembly in memory with Mono.Cecil, checks that the DunGen types and
 * members resolve, and compares the output hash. Only after that does it keep a verified backup
 * and swap the file in through a temporary copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Cecil;

namespace Galnovo.WorldFixes
{
    public static class WesleyRepair
    {
        public const string OriginalHash = "67BD403ADAF18F19C12E362B7EB43E0012F6E3BA101681F44CD0926A8F543F53";
        public const string RepairedHash = "FB742025DEA576A998AF504F98AB5E7534B3BA43C1024950B50DBDF95B61FA30";

        public static string Hash(byte[] bytes)
        {
            // Produces uppercase hex with no separators, the same form as the two constants, so
            // plain string comparison works.
            using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        }

        public static string Apply(string file, string managed, string backups)
        {
            var original = File.ReadAllBytes(file);
            var hash = Hash(original);
            // Checking the repaired hash first makes a repeat run a no-op instead of an
            // unrecognized-version skip.
            if (hash == RepairedHash) return "Wesley DunGen repair already present; no duplicate plugin created.";
            if (hash != OriginalHash) return "Unrecognized Wesley helper version; skipped without changes. This release supports the helper shipped with WesleysInteriors 5.0.19.";

            byte[] repaired;
            using (var resolver = new DefaultAssemblyResolver())
            {
                // Searching the managed folder lets DunGen types and their dependencies resolve
                // during validation.
                resolver.AddSearchDirectory(managed);
                var parameters = new ReaderParameters { AssemblyResolver = resolver };
                using (var dungen = AssemblyDefinition.ReadAssembly(Path.Combine(managed, "DunGen.dll"), parameters))
                using (var helper = AssemblyDefinition.ReadAssembly(new MemoryStream(original), parameters))
                {
                    var reference = AssemblyNameReference.Parse(dungen.Name.FullName);
                    helper.MainModule.AssemblyReferences.Add(reference);
                    var references = helper.MainModule.GetTypeReferences()
                        .Where(t => t.FullName.StartsWith("DunGen.", StringComparison.Ordinal)).ToArray();
                    // The known input has exactly eight DunGen type references, so any other count
                    // aborts before anything is written.
                    if (references.Length != 8) throw new InvalidDataException("Unexpected DunGen reference count.");
                    foreach (var type in references)
                    {
                        // Only top-level references get the new scope, and nested ones are left as
                        // they are.
                        if (type.DeclaringType == null) type.Scope = reference;
                    }
                    foreach (var type in references)
                    {
                        var resolved = type.Resolve();
                        if (resolved == null || resolved.Module.Assembly.Name.Name != "DunGen")
                            throw new InvalidDataException("Unresolved type: " + type.FullName);
                    }
                    // Members declared on DunGen types must resolve as well, but references that
                    // are neither methods nor fields are not checked.
                    foreach (var member in helper.MainModule.GetMemberReferences()
                        .Where(m => m.DeclaringType.FullName.StartsWith("DunGen.", StringComparison.Ordinal)))
                    {
                        var method = member as MethodReference;
                        var field = member as FieldReference;
                        if ((method != null && method.Resolve() == null) || (field != null && field.Resolve() == null))
                            throw new InvalidDataException("Unresolved member: " + member.FullName);
                    }
                    using (var output = new MemoryStream())
                    {
                        helper.Write(output);
                        repaired = output.ToArray();
                    }
                }
            }
            // A matching hash means the rewrite reproduced the one validated output, and at this
            // point nothing on disk has changed.
            if (Hash(repaired) != RepairedHash) throw new InvalidDataException("Output differs from the validated repair; original left unchanged.");

            Directory.CreateDirectory(backups);
            var backup = Path.Combine(backups, "WesleysInteriorShenanigans." + OriginalHash + ".bak");
            // An existing backup is kept, but it is rehashed either way, so a damaged backup stops
            // the repair.
            if (!File.Exists(backup)) File.WriteAllBytes(backup, original);
            if (Hash(File.ReadAllBytes(backup)) != OriginalHash) throw new InvalidDataException("Original backup verification failed.");
            var temp = file + ".worldfixes-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, repaired);
                // The target is rehashed just before replacement in case it changed after the
                // first read.
                if (Hash(File.ReadAllBytes(file)) != OriginalHash) throw new IOException("Wesley helper changed during repair; refusing replacement.");
                // The temporary file replaces the original with no extra backup, and the finally
                // block deletes the temporary file if it is still there.
                File.Replace(temp, file, null);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return "Applied validated Wesley DunGen repair. Original Armory/Citadel connection rules preserved; original backed up in BepInEx/cache/WorldFixes.";
        }
    }
}
