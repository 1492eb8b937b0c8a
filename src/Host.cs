using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Simpler.Host
{
  /// <summary>
  /// Runs the requests of one web application in-process: each is answered by the IHttpHandler that
  /// the application's web.config maps to it, else by the file that it names.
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

    // The <httpHandlers> mappings of each application's web.config, by its root folder.
    private static Dictionary<string, XmlNodeList> __Mappings = new Dictionary<string, XmlNodeList>();

    // The handlers that say IsReusable, by their type name.
    private static Dictionary<string, IHttpHandler> __Handlers = new Dictionary<string, IHttpHandler>();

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
    /// Answers context's request from the application in physicalPath and flushes the response.
    /// Returns false when the application's resources can't be loaded (reported through
    /// handleException).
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
      string typeName = null;
      IHttpHandler handler = null;
      try
      {
        handler = __GetHandler(physicalPath, relativePath, context.Request.HttpMethod, out typeName);
      }
      catch(Exception exception)
      {
        __Describe(exception, "an application that cannot be loaded", context, filePath, typeName);
        handleException(exception);
        return false;
      }

      if(traceLevel > 0)
        write(Color.Cyan, "Answered by " + (handler != null ? "the handler " + handler.GetType().FullName : File.Exists(filePath) ? "the file " + filePath : "no file (404)") + ".", true);
      if(handler != null)
      {
        IIdentity identity = context.Items["Identity"] as IIdentity;
        if(identity != null)
          context.User = new GenericPrincipal(identity, null);
        try
        {
          handler.ProcessRequest(context);
        }
        catch(Exception exception)
        {
          context.Response.StatusCode = 500;
          __Describe(exception, "an error in the handler", context, filePath, typeName);
          context.AddError(exception);
        }
      }
      else if(File.Exists(filePath))
      {
        context.Response.StatusCode = 200;
        context.Response.ContentType = MimeMapping.GetMimeMapping(filePath);
        context.Response.BinaryWrite(File.ReadAllBytes(filePath));
        if(context.Response.ContentType == "text/html")
        {
          List<string> urls = __RelatedResourceUrls(File.ReadAllText(filePath), path);
          if(urls.Count > 0)
            context.Items["RelatedResourceUrls"] = urls;
        }
      }
      else
        context.Response.StatusCode = 404;
      context.Response.Flush();
      return true;
    }

    /// <summary>
    /// Releases the mappings and handlers kept by the requests of this run.
    /// </summary>
    public static void Dispose()
    {
      foreach(IHttpHandler handler in __Handlers.Values)
        if(handler is IDisposable)
          ((IDisposable)handler).Dispose();
      __Handlers.Clear();
      __Mappings.Clear();
    }

    /// <summary>
    /// Gives the handler that web.config maps to the verb and path, or null.
    /// </summary>
    private static IHttpHandler __GetHandler(string physicalPath, string relativePath, string verb, out string typeName)
    {
      typeName = null;
      XmlNodeList mappings;
      if(!__Mappings.TryGetValue(physicalPath, out mappings))
      {
        XmlDocument webConfig = new XmlDocument();
        string webConfigPath = Path.Combine(physicalPath, "web.config");
        if(File.Exists(webConfigPath))
          webConfig.Load(webConfigPath);
        mappings = webConfig.SelectNodes("/configuration/system.web/httpHandlers/add");
        __Mappings[physicalPath] = mappings;
      }
      foreach(XmlElement mapping in mappings)
      {
        string mappedVerb = mapping.GetAttribute("verb").Replace(" ", "");
        string mappedPath = mapping.GetAttribute("path").TrimStart('/');
        if(mappedVerb != "*" && !("," + mappedVerb + ",").Contains("," + verb + ","))
          continue;
        if(mappedPath.StartsWith("*") ? !relativePath.EndsWith(mappedPath.Substring(1), StringComparison.OrdinalIgnoreCase) : !string.Equals(mappedPath, relativePath, StringComparison.OrdinalIgnoreCase))
          continue;
        typeName = mapping.GetAttribute("type");
        IHttpHandler handler;
        if(__Handlers.TryGetValue(typeName, out handler))
          return handler;
        // "Namespace.Class, Assembly" loads the assembly from the application's bin folder.
        string[] parts = typeName.Split(new char[] { ',' }, 2);
        Type type = parts.Length == 1
          ? Type.GetType(typeName, true)
          : Assembly.LoadFrom(Path.Combine(physicalPath, "bin", new AssemblyName(parts[1]).Name + ".dll")).GetType(parts[0].Trim(), true);
        handler = (IHttpHandler)Activator.CreateInstance(type);
        if(handler.IsReusable)
          __Handlers[typeName] = handler;
        return handler;
      }
      return null;
    }

    /// <summary>
    /// Gives the local URLs that the page's src and href attributes name, resolved against its path.
    /// A URL with a scheme, or one starting with "//" or "#", is left out.
    /// </summary>
    private static List<string> __RelatedResourceUrls(string page, string path)
    {
      List<string> urls = new List<string>();
      Uri pageUri = new Uri(new Uri("http://localhost"), path);
      foreach(Match match in Regex.Matches(page, @"\b(?:src|href)\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase))
      {
        string url = match.Groups[1].Value;
        if(Regex.IsMatch(url, "^([a-zA-Z][a-zA-Z0-9+.-]*:|//|#)"))
          continue;
        url = new Uri(pageUri, url).PathAndQuery;
        if(!urls.Contains(url))
          urls.Add(url);
      }
      return urls;
    }

    /// <summary>
    /// Gives the exception the reason and context that ConsoleHost reports, where it has none.
    /// </summary>
    private static void __Describe(Exception exception, string reason, HttpContext context, string filePath, string typeName)
    {
      if(exception.Data["Reason"] == null)
        exception.Data["Reason"] = reason;
      if(exception.Data["Context"] == null)
      {
        NameValueCollection exceptionContext = new NameValueCollection();
        // ConsoleHost lists the entries from last added to first.
        exceptionContext.Add("Handler", typeName);
        exceptionContext.Add("Path", filePath);
        exceptionContext.Add("Url", context.Request.RawUrl);
        exception.Data["Context"] = exceptionContext;
      }
    }
  }
}
