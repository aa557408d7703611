/*
 * Reads resources embedded in an assembly by prefixing the file name with the assembly's simple
 * name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Common
{
    public static class AssemblyUtilities
    {
        public static byte[] GetResourceFile(Assembly self, String filename)
        {
            Byte[] content = null;
            // The resource name is "<assembly name>.<filename>", so assembly Common with
            // "data.bin" looks up "Common.data.bin".
            using (Stream reader = self.GetManifestResourceStream(String.Join(".", self.GetName().Name, filename)))
            {
                // Sizes the buffer from the stream length and fills it with one Read call.
                content = new byte[reader.Length];
                reader.Read(content, 0, (int)reader.Length);
            }

            return content;
        }

        public static Stream GetResourceFileAsStream(Assembly self, String filename)
        {
            return self.GetManifestResourceStream(String.Join(".", self.GetName().Name, filename));
        }

    }
}
