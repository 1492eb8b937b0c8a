/*
 * Runs one web request from the command line through an in-process HttpContext and reports the
 * outcome on the console. Main parses the url, response path and cookies, builds a
 * HostWorkerRequest and HttpContext, and hands them to Host.ProcessRequest together with
 * __HandleException and __Write as callbacks. It then prints a message based on the status code
 * and either reports the context's error or saves the response to a file, turning HTML that has
 * related resources into MHTML first. All output goes through the __Write overloads, which set the
 * console color and, while __Messages is non-null, also capture the text. __HandleException turns
 * that capture on, prints the error summary, sends the captured text to the event log and turns
 * capture off.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml;

namespace Simpler.Host.Console
{
  public class ConsoleHost
  {
    /// <summary>
    /// Each value is one bit, so colors combine with |; for example FOREGROUND_INTENSITY |
    /// FOREGROUND_RED is 8 + 4 = 12.
    /// </summary>
    [Flags]
    public enum CharacterAttributes
    {
      FOREGROUND_BLUE = 1,
      FOREGROUND_GREEN = 2,
      FOREGROUND_RED = 4,
      FOREGROUND_INTENSITY = 8,
      BACKGROUND_BLUE = 16,
      BACKGROUND_GREEN = 32,
      BACKGROUND_RED = 64,
      BACKGROUND_INTENSITY = 128,
      COMMON_LVB_LEADING_BYTE = 256,
      COMMON_LVB_TRAILING_BYTE = 512,
      COMMON_LVB_GRID_HORIZONTAL = 1024,
      COMMON_LVB_GRID_LVERTICAL = 2048,
      COMMON_LVB_GRID_RVERTICAL = 4096,
      COMMON_LVB_REVERSE_VIDEO = 16384,
      COMMON_LVB_UNDERSCORE = 32768
    }

    private const int STD_INPUT_HANDLE = -10;
    private const int STD_OUTPUT_HANDLE = -11;
    private const int STD_ERROR_HANDLE = -12;

    /// <summary>
    /// Set in Main once the arguments pass the usage check, and given to SetConsoleTextAttribute on
    /// every __Write.
    /// </summary>
    private static IntPtr __StandardOutputHandle;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleTextAttribute(
      IntPtr hConsoleOutput, 
      CharacterAttributes wAttributes);

    /// <summary>
    /// While non-null, every __Write appends its text here so that __HandleException can send
    /// exactly what was printed to the event log; null means nothing is captured.
    /// </summary>
    private static StringBuilder __Messages;

    /// <summary>
    /// A null or empty stream still leaves an empty file. XML is parsed again and written indented,
    /// and any other content is copied unchanged.
    /// </summary>
    private static void __CreateResponseFile(
      MemoryStream responseStream, 
      string path, 
      string fileName, 
      ContentType contentType)
    {
      // FileMode.Create overwrites any existing file of the same name.
      using(FileStream responseFile = File.Open(Path.Combine(path, fileName), FileMode.Create))
      {
        if(responseStream != null && responseStream.Length > 0)
        {
          // Rewinds the stream so that XmlDocument.Load reads from its start.
          responseStream.Position = 0;

          if(contentType.MediaType == "text/xml")
          {
            XmlWriter writer = XmlWriter.Create(
              responseFile,
              new XmlWriterSettings()
              {
                Indent = true
              }
            );
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(responseStream);
            // Disposing the writer here flushes it into responseFile before the outer using closes
            // the file.
            using(writer)
            {
              writer.WriteNode(xmlDocument.CreateNavigator(), false);
            }
          }
          else
          {
            responseStream.WriteTo(responseFile);
          }
        }
      }
      // The plain concatenation relies on Main having given the path a trailing backslash, so it
      // names the same file as Path.Combine above.
      using(FileStream responseFile = File.OpenRead(path + fileName))
      {
        // The size is grouped by thousands, so 12345 bytes prints as "12,345 bytes".
        __Write("Created " + responseFile.Name + " (" + responseFile.Length.ToString("#,##0") + " bytes).");
      }
    }

    private static void __HandleException(Exception exception)
    {
      __Write("");
      // Capture starts after the blank line, so the event log entry begins with the red headline.
      __Messages = new StringBuilder();
      __Write(Host.Color.Red, "The system cannot process this request", false);
      if(exception.Data["Reason"] != null)
        __Write(Host.Color.Red, " due to " + exception.Data["Reason"].ToString(), false);
      __Write(Host.Color.Red, ".");
      List<string> messages = new List<string>();
      // Walks from the outer exception to the innermost one, skipping empty messages and repeats
      // of the previous message; a chain "A", "A", "B" gives A, B.
      for(Exception ex = exception; ex != null; ex = ex.InnerException)
        if(ex.Message != "" && (messages.Count == 0 || messages[messages.Count - 1] != ex.Message))
          messages.Add(ex.Message);
      __Write("  Messages:");
      for(int i = 0; i < messages.Count; i++)
        __Write("    " + messages[i].Replace(Environment.NewLine, " "));
      // The cast throws if Data["Context"] holds anything other than a NameValueCollection.
      NameValueCollection exceptionContext = (NameValueCollection)exception.Data["Context"];
      __Write("  Details:");
      if(exceptionContext != null && exceptionContext.Count > 0)
      {
        // Keys are printed in reverse order, so the last key added comes first.
        for(int i = exceptionContext.Count - 1; i >= 0; i--)
        {
          string key = exceptionContext.GetKey(i);
          __Write("    " + key + ": " + (exceptionContext[key] != null ? exceptionContext[key].Trim() : ""));
        }
      }
      else
        __WriteException(exception, "    ");
      EventLog.WriteEntry("Simpler Systems", __Messages.ToString(), EventLogEntryType.Error);
      // Capture stops so that later console output stays out of the next log entry.
      __Messages = null;
    }

    #region public static void Main(string[] args)

    public static void Main(string[] args)
    {
      Host.WriteLicense(__Write);
      // Between one and three arguments are accepted; "/?" or "-?" as the first one shows the
      // usage text.
      if(args.Length < 1 || args.Length > 3 || args[0] == "/?" || args[0] == "-?")
      {
        __Write("Usage: ss.exe url responsePath cookies");
        __Write("where: url = the url of the resource to invoke.");
        __Write("       responsePath = the directory in which to create response files (optional, use 'nul' if cookies are necessary).");
        __Write("       cookies = the name/value pairs of the cookies (optional).");
        return;
      }

      string url = null;
      if(args.Length >= 1)
      {
        url = args[0];
        // A leading slash is ensured, so "default.aspx" becomes "/default.aspx".
        if(url.Length == 0 || url[0] != '/')
          url = "/" + url;
      }

      string responsePath = null;
      if(args.Length >= 2)
      {
        responsePath = args[1];
        // "nul" turns off file output; otherwise a trailing backslash is added, so "C:\out"
        // becomes "C:\out\".
        if(responsePath == "nul")
          responsePath = null;
        else
          if(!responsePath.EndsWith("\\"))
            responsePath += "\\";
      }

      string[] cookies = null;
      if(args.Length >= 3)
      {
        // "a=1&b=2" becomes the two entries "a=1" and "b=2".
        cookies = args[2].Split('&');
      }

      __StandardOutputHandle = GetStdHandle(STD_OUTPUT_HANDLE);

      __Write("Requesting '" + url + "'.");

      // The source must exist before __HandleException writes an entry to it.
      if(!EventLog.SourceExists("Simpler Systems"))
        EventLog.CreateEventSource("Simpler Systems", null);

      //locate the root file path of this application.
      string root = ConfigurationManager.AppSettings["RootFilePath"];
      // An unset or empty RootFilePath setting falls back to the working directory.
      if(string.IsNullOrEmpty(root))
        root = Environment.CurrentDirectory;

      try
      {
        HostWorkerRequest workerRequest = new HostWorkerRequest(url, cookies);

        //make a simple http context.
        HttpContext httpContext = new HttpContext(workerRequest);
        httpContext.Items["Identity"] = WindowsIdentity.GetCurrent();

        //attempt to load the resources and write out the response.
        if(Host.ProcessRequest("/", root, httpContext, __HandleException, __Write, 1))
        {
          __Write("");

          //now write a message saying what happened.
          int statusCode = workerRequest.StatusCode;
          // Statuses 200, 302 and 500 get their own messages; any other code is printed as a
          // number.
          if(statusCode == 200)
            __Write("Request succeeded.");
          else if(statusCode == 302)
            __Write("Request redirected to " + workerRequest.RedirectUrl + ".");
          else if(statusCode == 500)
            __Write("Request failed. " + workerRequest.StatusDescription);
          else
            __Write("Request failed. Status code = " + statusCode + ".");


          __Write("");

          // An error recorded on the context is reported in place of saving a response.
          if(httpContext.Error != null)
          {
            __HandleException(httpContext.Error);
          }
          else
          {
            if(responsePath != null)
            {
              // Only the last path segment is kept, so "/reports/a.aspx" gives "a.aspx".
              string filename = Path.GetFileName(workerRequest.GetFilePath().Replace('/', '\\'));
              // Only HTML that lists related resource urls is converted, and the file then gets
              // the .mhtml extension.
              if(workerRequest.ResponseStream != null && workerRequest.ContentType.MediaType == "text/html")
              {
                if(httpContext.Items["RelatedResourceUrls"] != null)
                {
                  workerRequest.ConvertToMhtml(
                    (IEnumerable<string>)httpContext.Items["RelatedResourceUrls"],
                    "/",
                    root,
                    new Dictionary<string, string>(),
                    __HandleException
                  );
                  filename = Path.ChangeExtension(filename, ".mhtml");
                }
              }
              __Write("Creating response files in " + responsePath + ".");
              __CreateResponseFile(workerRequest.ResponseStream, responsePath, filename, workerRequest.ContentType);
            }
            else
            {
              __Write("Response path not specified. No response files created.");
            }
          }
        }
      }
      catch(Exception exception)
      {
        __HandleException(exception);
      }
      finally
      {
        // Runs on every path, including the usage check being passed and exceptions thrown while
        // processing.
        Host.Dispose();
      }
    }

    private static void __Write(string s)
    {
      __Write(s, true);
    }

    private static void __Write(Host.Color color, string s)
    {
      __Write(color, s, true);
    }

    private static void __Write(string s, bool newLine)
    {
      __Write(Host.Color.None, s, newLine);
    }

    /// <summary>
    /// Red, Green, Blue, Yellow, Magenta and Cyan are bright colors, while None and any other value
    /// give plain white (red, green and blue without intensity).
    /// </summary>
    private static void __Write(Host.Color color, string s, bool newLine)
    {
      CharacterAttributes attributes;
      switch(color)
      {
        case Host.Color.Red:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_RED;
          break;
        case Host.Color.Green:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_GREEN;
          break;
        case Host.Color.Blue:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_BLUE;
          break;
        case Host.Color.Yellow:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_RED;
          break;
        case Host.Color.Magenta:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_BLUE | CharacterAttributes.FOREGROUND_RED;
          break;
        case Host.Color.Cyan:
          attributes = CharacterAttributes.FOREGROUND_INTENSITY | CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_BLUE;
          break;
        default:
          attributes = CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_BLUE;
          break;
      }
      SetConsoleTextAttribute(__StandardOutputHandle, attributes);
      // The text is captured before the newline check, so pieces written without a newline join
      // one captured line; a line end adds "\n", not Environment.NewLine.
      if(__Messages != null)
        __Messages.Append(s);
      if(newLine)
      {
        System.Console.WriteLine(s);
        if(__Messages != null)
          __Messages.Append("\n");
      }
      else
      {
        System.Console.Write(s);
      }
    }

    private static void __WriteException(Exception e)
    {
      __WriteException(e, "  ");
    }

    /// <summary>
    /// Recursion prints the type name, then each inner exception with "..." added to the indent,
    /// and only then this exception's stack trace, so inner types come before outer traces.
    /// </summary>
    private static void __WriteException(Exception e, string indent)
    {
      if(e == null)
      {
        return;
      }
      __Write(indent + e.GetType().FullName);
      __WriteException(e.InnerException, indent + "...");
      if(e.StackTrace != null)
      {
        // Splitting on "\n" leaves "\r" at line ends; Trim removes it, and blank lines are
        // dropped.
        string[] lines = e.StackTrace.Split(new string[] { "\n" }, StringSplitOptions.None);
        for(int i = 0; i < lines.Length; i++)
        {
          string line = lines[i];
          if(line.Trim() != string.Empty)
          {
            __Write(indent + " " + line.Trim());
          }
        }
      }
    }

    #endregion public static void Main(string[] args)
  }
}
