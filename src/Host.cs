using System;
using System.IO;
using System.Reflection;
using System.Web;

namespace Simpler.Host
{
  /// <summary>
  /// Runs the requests of one web application in-process.
  /// </summary>
  public static class Host
  {
    public enum Color
    {
      None,
      Red,
      Green,
      Blue,
      Yellow,
      Magenta,
      Cyan
    }

    public delegate void Write(Color color, string s, bool newLine);

    public delegate void HandleException(Exception exception);

    /// <summary>
    /// Writes the program's product, version and copyright lines.
    /// </summary>
    public static void WriteLicense(Write write)
    {
      Assembly assembly = typeof(Host).Assembly;
      write(Color.None, assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + " " + assembly.GetName().Version, true);
      write(Color.None, assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, true);
      write(Color.None, "", true);
    }

    /// <summary>
    /// Answers context's request with the file that it names in physicalPath and flushes the
    /// response.
    /// </summary>
    public static bool ProcessRequest(
      string virtualPath, 
      string physicalPath, 
      HttpContext context, 
      HandleException handleException, 
      Write write, 
      int traceLevel)
    {
      string path = context.Request.FilePath;
      string relativePath = path.StartsWith(virtualPath) ? path.Substring(virtualPath.Length) : path.TrimStart('/');
      string filePath = Path.Combine(physicalPath, relativePath);
      if(traceLevel > 0)
        write(Color.Cyan, "Answered by " + (File.Exists(filePath) ? "the file " + filePath : "no file (404)") + ".", true);
      if(File.Exists(filePath))
      {
        context.Response.StatusCode = 200;
        context.Response.ContentType = MimeMapping.GetMimeMapping(filePath);
        context.Response.BinaryWrite(File.ReadAllBytes(filePath));
      }
      else
        context.Response.StatusCode = 404;
      context.Response.Flush();
      return true;
    }

    /// <summary>
    /// Releases what the requests of this run kept.
    /// </summary>
    public static void Dispose()
    {
    }
  }
}
