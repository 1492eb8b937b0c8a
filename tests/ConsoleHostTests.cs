/*
 * Integration tests that launch the console host under mono in a fresh temporary folder laid out
 * as a web application. Its web.config maps *.aspx to ApplicationHandler, from this assembly
 * copied into bin, and maps missing.ashx to a type that doesn't exist. Each test writes input
 * files and runs the program with url, response path and cookie arguments. It then checks the
 * standard output, the files saved in out, and the event log folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Xunit;

namespace Simpler.Host.Tests
{
  // The handler of the tests' application: its web.config maps *.aspx here and its bin folder holds
  // this assembly.
  public class ApplicationHandler : IHttpHandler, IDisposable
  {
    /// <summary>
    /// True makes Host cache the instance and dispose it at the end of a run;
    /// TheHandlerGetsCookiesAndUser looks for "Disposed." to confirm this.
    /// </summary>
    public bool IsReusable
    {
      get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
      if(context.Request.FilePath == "/redirect.aspx")
        context.Response.Redirect("/other.aspx");
      else if(context.Request.FilePath == "/fail.aspx")
        throw new InvalidOperationException("The report failed.", new ArgumentException("The date is missing."));
      else
      {
        // Writes one line per cookie, then the user, which is the exact text
        // TheHandlerGetsCookiesAndUser compares.
        foreach(string name in context.Request.Cookies.AllKeys)
          context.Response.Write(name + "=" + context.Request.Cookies[name].Value + "\n");
        context.Response.Write("user=" + context.User.Identity.Name);
      }
    }

    public void Dispose()
    {
      // Written to the console so the test can see it in the process output.
      Console.Write("Disposed.");
    }
  }

  // Each test runs ss.exe as a user would, in an application folder of its own.
  public class ConsoleHostTests
  {
    /// <summary>
    /// Path of the program under test, read from the assembly metadata entry "ss"; First throws if
    /// there is none.
    /// </summary>
    private static string __Ss = typeof(ConsoleHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ss").Value;

    /// <summary>
    /// A unique folder per instance keeps each test's files apart.
    /// </summary>
    private string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public ConsoleHostTests()
    {
      Directory.CreateDirectory(In("out"));
      Directory.CreateDirectory(In("bin"));
      Directory.CreateDirectory(In("data"));
      // The handler type names the assembly ss.Tests, which Host loads from the application's bin
      // folder.
      File.Copy(typeof(ConsoleHostTests).Assembly.Location, In("bin/ss.Tests.dll"));
      // The missing.ashx mapping names a type that the copied assembly lacks, so loading it
      // throws.
      File.WriteAllText(In("web.config"), "<configuration><system.web><httpHandlers>" +
        "<add verb='*' path='*.aspx' type='Simpler.Host.Tests.ApplicationHandler, ss.Tests'/>" +
        "<add verb='GET' path='missing.ashx' type='Simpler.Host.Tests.Missing, ss.Tests'/></httpHandlers></system.web></configuration>");
    }

    private string Run(params string[] args)
    {
      // Each argument is wrapped in double quotes; quotes inside an argument are not escaped.
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + __Ss + "\"" + string.Concat(args.Select(a => " \"" + a + "\"")))
      {
        WorkingDirectory = _root,
        UseShellExecute = false,
        RedirectStandardOutput = true
      };
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      // Mono's local event log writes files under this folder, which
      // AHandlerExceptionIsReportedAndLogged searches for *.log.
      start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + In("log");
      using(Process process = Process.Start(start))
      {
        // Only standard output is captured; reading to the end waits for the process to close it.
        return process.StandardOutput.ReadToEnd();
      }
    }

    private string In(string name)
    {
      return Path.Combine(_root, name);
    }

    [Fact]
    public void UsageFollowsTheLicense()
    {
      // The help flag, no arguments and four arguments all print the usage after the license
      // lines.
      foreach(string[] args in new[] { new[] { "/?" }, new string[0], new[] { "a", "b", "c", "d" } })
        Assert.Matches("^Simpler Systems Console Host .*\nCopyright .*\n\nUsage: ss.exe url responsePath cookies\n", Run(args));
    }

    [Fact]
    public void XmlIsSavedIndented()
    {
      File.WriteAllText(In("data/report.xml"), "<a><b>t</b></a>");
      // The doubled backslashes in the pattern match one backslash in "out\".
      Assert.Matches("Requesting '/data/report.xml'.\n(.|\n)*Request succeeded.\n\nCreating response files in out\\\\.\nCreated .*report.xml \\(", Run("/data/report.xml", "out"));
      Assert.EndsWith("<a>\n  <b>t</b>\n</a>", File.ReadAllText(In("out/report.xml")));
    }

    [Fact]
    public void OtherFilesAreSavedByteForByteOrNotAtAll()
    {
      // Arbitrary bytes, including 0, 255, 10 and 13, show that no text conversion happens.
      byte[] image = { 137, 80, 78, 71, 0, 255, 10, 13 };
      File.WriteAllBytes(In("logo.png"), image);
      Run("logo.png", "out");
      Assert.Equal(image, File.ReadAllBytes(In("out/logo.png")));
      // "nul" as the response path saves nothing, so out still holds only the first file.
      Assert.Contains("Response path not specified. No response files created.", Run("logo.png", "nul"));
      Assert.Single(Directory.GetFiles(In("out")));
    }

    [Fact]
    public void AMissingFileIsNotFound()
    {
      Assert.Contains("Request failed. Status code = 404.", Run("/none.xml"));
    }

    [Fact]
    public void TheHandlerGetsCookiesAndUser()
    {
      // "a=1&b=2" arrives as two cookies; the user is expected to be the name of the account
      // running the tests.
      Assert.Contains("Request succeeded.", Run("/echo.aspx", "out", "a=1&b=2"));
      Assert.Equal("a=1\nb=2\nuser=" + Environment.UserName, File.ReadAllText(In("out/echo.aspx")));
      Run("/echo.aspx", "nul", "a=1");
      Assert.Single(Directory.GetFiles(In("out")));
      // The reusable handler is disposed when the run ends.
      Assert.Contains("Disposed.", Run("/echo.aspx", "none"));
    }

    [Fact]
    public void ARedirectIsReported()
    {
      Assert.Contains("Request redirected to /other.aspx.", Run("/redirect.aspx"));
    }

    [Fact]
    public void AHandlerExceptionIsReportedAndLogged()
    {
      string output = Run("/fail.aspx", "out");
      string report = "The system cannot process this request due to an error in the handler.\n  Messages:\n" +
        "    The report failed.\n    The date is missing.\n  Details:\n    Url: /fail.aspx\n";
      Assert.Contains("Request failed. Internal Server Error", output);
      Assert.Contains(report, output);
      // The Handler entry is checked on its own line, apart from the report text.
      Assert.Contains("Handler: Simpler.Host.Tests.ApplicationHandler, ss.Tests\n", output);
      Assert.Contains(report, File.ReadAllText(Directory.GetFiles(In("log"), "*.log", SearchOption.AllDirectories).Single()));
      // A failed request saves no response file.
      Assert.Empty(Directory.GetFiles(In("out")));
    }

    [Fact]
    public void AHandlerTypeThatIsNotThereStopsTheRequest()
    {
      string output = Run("/missing.ashx", "out");
      Assert.Contains("cannot process this request due to an application that cannot be loaded.", output);
      // A load failure stops the request before any status is reported.
      Assert.DoesNotContain("Request failed", output);
      Assert.Empty(Directory.GetFiles(In("out")));
    }

    [Fact]
    public void HtmlIsSavedWithItsResourcesAsOneArchive()
    {
      byte[] image = { 137, 80, 78, 71, 0, 255 };
      File.WriteAllBytes(In("logo.png"), image);
      File.WriteAllText(In("style.css"), "p{}");
      // Three references resolve to two URLs, because both images name /logo.png. Together with
      // the page that gives three parts.
      File.WriteAllText(In("index.html"), "<link rel='stylesheet' href='/style.css'><img src=\"logo.png\"><img src=logo.png>");
      Run("/index.html", "out");
      string archive = File.ReadAllText(In("out/index.mhtml"));
      Assert.Equal(3, archive.Split(new[] { "Content-Location: " }, 0).Length - 1);
      // 31 is the length of "Content-Location: /logo.png" plus the blank line. The base64 runs up
      // to the next boundary, since base64 has no '-'.
      string part = archive.Substring(archive.IndexOf("Content-Location: /logo.png\r\n\r\n") + 31);
      Assert.Equal(image, Convert.FromBase64String(part.Substring(0, part.IndexOf("--"))));
    }

    [Fact]
    public void AMissingResourceIsReportedAndLeftOut()
    {
      File.WriteAllText(In("style.css"), "p{}");
      File.WriteAllText(In("index.html"), "<link href='style.css'><img src='logo.png'>");
      Assert.Contains("The related resource /logo.png answered 404.", Run("/index.html", "out"));
      // The archive keeps the page and the stylesheet and still ends with the closing boundary.
      Assert.Matches("Content-Location: /index.html\r\n(.|\n)*Content-Location: /style.css\r\n(.|\n)*--\r\n$", File.ReadAllText(In("out/index.mhtml")));
    }

    [Fact]
    public void HtmlWithoutResourcesIsSavedAsItIs()
    {
      // The only link starts with '#', so there is nothing to bundle and the page is saved
      // unchanged.
      File.WriteAllText(In("plain.html"), "<a href='#top'>t</a>");
      Run("/plain.html", "out");
      Assert.Equal("<a href='#top'>t</a>", File.ReadAllText(In("out/plain.html")));
    }
  }
}
