/*
 * Extension helpers for file-system work. One makes sure the folder for a file path exists and
 * reports any failure through an out exception instead of throwing. The other copies an assembly's
 * embedded resource into a rewindable in-memory stream.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Corrade.Helpers.IO
{
    public static class Files
    {
        public static bool CreatePathTo(this string file, out Exception exception)
        {
            try
            {
                var info = new FileInfo(file);
                // The parent folder is created only when the file itself is absent, and
                // CreateDirectory does nothing if the folder already exists.
                if (!info.Exists)
                    Directory.CreateDirectory(info.Directory.FullName);
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static async Task<Stream> LoadManifestResource(Assembly assembly, string resource)
        {
            // This stream is disposed on return, so its bytes are copied into a MemoryStream that
            // the caller owns; an unknown resource name returns null.
            await using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) return null;
            var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
