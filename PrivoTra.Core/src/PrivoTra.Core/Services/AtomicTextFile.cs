/*
 * Replaces a text file by writing the full UTF-8 content to a uniquely named sibling, flushing it
 * to disk and then moving it over the target.
 */
using System;
using System.IO;
using System.Text;

namespace PrivoTra.Core.Services;

public static class AtomicTextFile
{
    public static void Write(string path, string content)
    {
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
                stream.Flush(flushToDisk: true);
            }
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // The file still exists here only when the write or the move threw, so no temporary
            // file is left behind.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
