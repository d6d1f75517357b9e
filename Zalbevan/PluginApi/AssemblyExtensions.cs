namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Files embedded in an assembly (by resource name; a file name matches the end of a
    /// resource name, with '/' or '\' read as '.') and the classes it holds.
    /// </summary>
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The name of the embedded resource that is the file; null when there is none.
        /// </summary>
        public static String FindFile(this Assembly assembly, String fileName)
        {
            if (assembly == null || String.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var names = assembly.GetManifestResourceNames();
            var dotted = fileName.Replace('/', '.').Replace('\\', '.');
            return names.FirstOrDefault(n => String.Equals(n, dotted, StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(n => n.EndsWith("." + dotted, StringComparison.OrdinalIgnoreCase));
        }

        public static Byte[] ReadBinaryFile(this Assembly assembly, String fileName)
        {
            using var stream = AssemblyExtensions.OpenFile(assembly, fileName);
            if (stream == null)
            {
                return null;
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        public static String ReadTextFile(this Assembly assembly, String fileName)
        {
            using var stream = AssemblyExtensions.OpenFile(assembly, fileName);
            if (stream == null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Writes an embedded file to a file path; false when the assembly has no such file.
        /// </summary>
        public static Boolean ExtractFile(this Assembly assembly, String fileName, String filePath)
        {
            var data = assembly.ReadBinaryFile(fileName);
            if (data == null)
            {
                return false;
            }

            var directoryPath = Path.GetDirectoryName(filePath);
            if (!String.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllBytes(filePath, data);
            return true;
        }

        /// <summary>
        /// Writes an embedded file into a folder under its own name and returns the file's path.
        /// </summary>
        public static String ExtractFileToDirectory(this Assembly assembly, String fileName, String directoryPath)
        {
            var resourceName = assembly.FindFile(fileName) ?? throw new FileNotFoundException($"No embedded file '{fileName}' in {assembly.GetName().Name}");
            var dotted = fileName.Replace('/', '.').Replace('\\', '.');
            var filePath = Path.Combine(directoryPath, resourceName.EndsWith(dotted, StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(fileName.Replace('\\', '/')) : resourceName);
            assembly.ExtractFile(resourceName, filePath);
            return filePath;
        }

        /// <summary>
        /// One instance of each concrete class of the assembly that is a T and has a constructor
        /// without parameters.
        /// </summary>
        public static IEnumerable<T> GetClassInstances<T>(this Assembly assembly) where T : class
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(T).IsAssignableFrom(t)))
            {
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    yield return (T)Activator.CreateInstance(type, true);
                }
            }
        }

        private static Stream OpenFile(Assembly assembly, String fileName)
        {
            var resourceName = assembly.FindFile(fileName);
            return resourceName == null ? null : assembly.GetManifestResourceStream(resourceName);
        }
    }
}
